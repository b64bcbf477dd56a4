/* Stand-in for the Windows DLL ole32: StgIsStorageFile only, for Mono off Windows. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define S_OK 0
#define S_FALSE 1
#define STG_E_FILENOTFOUND ((int32_t)0x80030002)
#define STG_E_READFAULT ((int32_t)0x8003001E)

/* Mono hands LPWStr over as UTF-16; the file system wants UTF-8. */
static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* S_OK for a file that starts with the compound-file signature, S_FALSE for another file. */
int32_t StgIsStorageFile(const uint16_t *name)
{
    static const unsigned char signature[8] = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    char path[4096];
    unsigned char head[8];
    FILE *file;
    size_t read;

    if (!name)
        return STG_E_FILENOTFOUND;
    utf16_to_utf8(name, path, sizeof path);
    file = fopen(path, "rb");
    if (!file)
        return STG_E_FILENOTFOUND;
    read = fread(head, 1, sizeof head, file);
    if (ferror(file)) {
        fclose(file);
        return STG_E_READFAULT;
    }
    fclose(file);
    return read == sizeof head && memcmp(head, signature, sizeof head) == 0 ? S_OK : S_FALSE;
}
