/* Stands in for kernel32.dll, the two functions the desktop app imports (Mono's own dllmap
 * for kernel32 covers only its memory functions). Mono loads libkernel32.so for "kernel32.dll". */
#include <stdint.h>
#include <stdlib.h>
#include <iconv.h>
#include <sys/statvfs.h>

/* Frees what libcrypt32.so handed out; NULL means success. */
void *LocalFree(void *mem)
{
    free(mem);
    return 0;
}

/* The volume holding rootPath (UTF-16, CharSet.Unicode), read with statvfs: the serial is the
 * file system's own id folded to 32 bits, so it names this machine's volume and no other.
 * Label and file-system name come back empty. FALSE with errno when the path is not there. */
int32_t GetVolumeInformationW(const uint16_t *root, uint16_t *name, int32_t name_size, uint32_t *serial,
                              uint32_t *max_component, uint32_t *fs_flags, uint16_t *fs_name, int32_t fs_name_size)
{
    char path[4096], *in = (char *)root, *out = path;
    size_t in_left = 0, out_left = sizeof path - 1;
    while (root[in_left]) in_left++;
    in_left *= 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    if (done == (size_t)-1) return 0;
    *out = 0;
    struct statvfs st;
    if (statvfs(path, &st) != 0) return 0;
    uint64_t id = st.f_fsid;
    if (serial) *serial = (uint32_t)(id ^ (id >> 32));
    if (max_component) *max_component = (uint32_t)st.f_namemax;
    if (fs_flags) *fs_flags = 0;
    if (name && name_size > 0) name[0] = 0;
    if (fs_name && fs_name_size > 0) fs_name[0] = 0;
    return 1;
}
