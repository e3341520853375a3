/*
 * Stands in for the kernel32.dll functions the program reaches: memory copy and fill, and
 * OutputDebugStringW, whose UTF-16 text is written to stderr as UTF-8.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

void RtlCopyMemory(void *destination, const void *source, int length) {
    memcpy(destination, source, length);
}

void FillMemory(void *destination, int length, unsigned char value) {
    memset(destination, value, length);
}

void OutputDebugStringW(const uint16_t *text) {
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80) {
            fputc(c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | c >> 6, stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | c >> 18, stderr);
            fputc(0x80 | (c >> 12 & 0x3F), stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}
