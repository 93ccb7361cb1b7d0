/*
 * Stand-in for shlwapi.dll's StrCmpLogicalW on Linux, built by the test project with cc so that
 * MediaLibrary.List and Playlist.Siblings can sort names. Runs of digits compare by their value
 * ("Episode 2" before "Episode 10"); other characters compare without regard to case.
 */
#include <stdint.h>

static uint16_t fold(uint16_t c)
{
    if (c >= 'A' && c <= 'Z') return c + 32;
    if (c >= 0x410 && c <= 0x42F) return c + 32; /* Cyrillic capitals */
    return c;
}

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

/* UTF-16 strings, as the runtime marshals CharSet.Unicode. */
int StrCmpLogicalW(const uint16_t *x, const uint16_t *y)
{
    while (*x && *y)
    {
        if (digit(*x) && digit(*y))
        {
            /* Leading zeros do not count; the longer run of significant digits is the larger. */
            while (*x == '0') x++;
            while (*y == '0') y++;
            const uint16_t *a = x, *b = y;
            while (digit(*a)) a++;
            while (digit(*b)) b++;
            if (a - x != b - y) return a - x < b - y ? -1 : 1;
            for (; x < a; x++, y++)
                if (*x != *y) return *x < *y ? -1 : 1;
            continue;
        }
        uint16_t p = fold(*x), q = fold(*y);
        if (p != q) return p < q ? -1 : 1;
        x++;
        y++;
    }
    return *x ? 1 : *y ? -1 : 0;
}
