/* Stand-in helper shared by the two host stand-ins in stubs/: UTF-16 <-> UTF-8 copies, so that
 * LPWStr strings (UTF-16) and the SDK's narrow strings (UTF-8) can be handed between them. */
#ifndef STUBS_UTF_H
#define STUBS_UTF_H
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* A malloc'd UTF-8 copy of a UTF-16 string; NULL stays NULL. */
static inline char *u8dup(const char16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        unsigned long c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* A malloc'd UTF-16 copy of a UTF-8 string; NULL stays NULL. */
static inline char16_t *u16dup(const char *s)
{
    if (!s) return NULL;
    const unsigned char *p = (const unsigned char *)s;
    char16_t *out = malloc((strlen(s) + 1) * sizeof(char16_t)), *o = out;
    while (*p) {
        unsigned long c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = (char16_t)(0xD800 + (c >> 10)); *o++ = (char16_t)(0xDC00 + (c & 0x3FF)); }
        else *o++ = (char16_t)c;
    }
    *o = 0;
    return out;
}

/* A malloc'd copy of a UTF-16 string. */
static inline char16_t *u16copy(const char16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char16_t *out = malloc((n + 1) * sizeof(char16_t));
    memcpy(out, s, (n + 1) * sizeof(char16_t));
    return out;
}
#endif
