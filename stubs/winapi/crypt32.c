/* Stands in for crypt32.dll's DPAPI, the two functions the desktop app imports.
 * NOTHING IS PROTECTED HERE: both calls hand back a copy of the input bytes as they are;
 * entropy, description and flags are ignored. Mono loads libcrypt32.so for "crypt32.dll".
 * The output buffer is malloc'd and released by LocalFree in libkernel32.so (free). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

static int32_t copy_blob(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->pbData = malloc(in->cbData ? in->cbData : 1);
    if (!out->pbData) return 0;
    memcpy(out->pbData, in->pbData, in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int32_t CryptProtectData(DATA_BLOB *in, const uint16_t *descr, DATA_BLOB *entropy, void *reserved,
                         void *prompt, int32_t flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}

int32_t CryptUnprotectData(DATA_BLOB *in, uint16_t **descr, DATA_BLOB *entropy, void *reserved,
                           void *prompt, int32_t flags, DATA_BLOB *out)
{
    return copy_blob(in, out);
}
