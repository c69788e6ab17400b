/* Stands in for shcore.dll, the DPI functions the desktop app imports, answering as a plain
 * desktop at 96 DPI would. Mono loads this file's libshcore.so for "shcore.dll". */
#include <stdint.h>

/* 96 x 96 for every monitor and DPI type; S_OK. */
int32_t GetDpiForMonitor(void *monitor, int32_t dpi_type, uint32_t *dpi_x, uint32_t *dpi_y)
{
    *dpi_x = 96;
    *dpi_y = 96;
    return 0;
}

/* PROCESS_DPI_UNAWARE: a process without a DPI manifest, as under Mono; S_OK. */
int32_t GetProcessDpiAwareness(void *process, int32_t *value)
{
    *value = 0;
    return 0;
}
