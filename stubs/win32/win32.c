/* Stand-in, not Windows: shell32.dll CommandLineToArgvW and kernel32.dll LocalFree, as MapAtelier's
   Mode 1 wrapper (cmd.exe) calls them. The wrapper's build compiles this file outside Windows and
   cmd.exe.config maps both DLL names to it. Rules: white space separates arguments, double quotes
   group; 2n backslashes before a quote give n backslashes and the quote toggles grouping, 2n+1 give
   n backslashes and a literal quote; other backslashes are literal. The result is one block (the
   pointers, then the UTF-16 strings) that LocalFree frees. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

static int space(wchar16 c) { return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\v' || c == '\f'; }

/* One pass over the line: counts the arguments and characters; with out, also writes them and their starts. */
static size_t parse(const wchar16 *s, wchar16 *out, wchar16 **starts, int *argc)
{
    size_t n = 0; int count = 0;
    for (;;) {
        while (space(*s)) s++;
        if (!*s) break;
        if (starts) starts[count] = out + n;
        count++;
        int quoted = 0;
        while (*s && (quoted || !space(*s))) {
            if (*s == '\\') {
                size_t slashes = 0;
                while (*s == '\\') { slashes++; s++; }
                size_t keep = *s == '"' ? slashes / 2 : slashes;
                for (size_t i = 0; i < keep; i++) { if (out) out[n] = '\\'; n++; }
                if (*s == '"' && slashes % 2) { if (out) out[n] = '"'; n++; s++; }
            } else if (*s == '"') { quoted = !quoted; s++; }
            else { if (out) out[n] = *s; n++; s++; }
        }
        if (out) out[n] = 0;
        n++;
    }
    *argc = count;
    return n;
}

wchar16 **CommandLineToArgvW(const wchar16 *line, int *argc)
{
    int count;
    if (!line || !argc) return NULL;
    size_t chars = parse(line, NULL, NULL, &count);
    wchar16 **block = malloc((count + 1) * sizeof(wchar16 *) + chars * sizeof(wchar16));
    if (!block) return NULL;
    parse(line, (wchar16 *)(block + count + 1), block, &count);
    block[count] = NULL;
    *argc = count;
    return block;
}

void *LocalFree(void *memory) { free(memory); return NULL; }
