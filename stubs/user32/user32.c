/*
 * Stand-in for the Windows desktop (user32.dll), built as user32.dll.so beside the assemblies that
 * load it on Linux: MessageBoxW prints its caption and text to standard output and returns IDOK,
 * FindWindowW finds no window, PostMessageW and SetWindowPos report success.
 */
#include <stdint.h>
#include <stdio.h>

/* Prints a UTF-16 string as UTF-8. */
static void print_utf16(const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    putchar('\n');
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    print_utf16(caption);
    print_utf16(text);
    fflush(stdout);
    return 1; /* IDOK */
}

void *FindWindowW(const uint16_t *class_name, const uint16_t *window_name)
{
    return NULL;
}

int PostMessageW(void *window, unsigned message, intptr_t wparam, intptr_t lparam)
{
    return 1;
}

int SetWindowPos(void *window, void *insert_after, int x, int y, int cx, int cy, unsigned flags)
{
    return 1;
}
