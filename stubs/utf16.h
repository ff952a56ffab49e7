/* Shared by the native stand-ins: Windows' UTF-16 text as UTF-8. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

/* The zero-terminated UTF-16 string as UTF-8, to be freed by the caller. */
static char *utf8(const uint16_t *text)
{
    size_t units = 0;
    while (text != NULL && text[units] != 0) {
        units++;
    }
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *result = calloc(out_left, 1), *in = (char *)text, *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return result;
}
