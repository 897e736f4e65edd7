/* Stand-in for Windows' user32.dll, with the desktop that desktop.txt in the working directory
 * describes (lines "monitor L T R B RRGGBB", "window L T R B RRGGBB TITLE", "cursor X Y").
 * A window's handle is its line number; each posted message is appended to postmessage.log. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int32_t (*MONITORENUMPROC)(intptr_t, intptr_t, RECT *, intptr_t);

/* Reads line number `want` (from 1) of desktop.txt whose kind is `kind`, or, when want is 0,
 * the first window titled `title` (any case). Returns its line number, 0 when none, and -1 when
 * the file ends before line `want`. */
static int desktop_line(const char *kind, int want, const char *title, RECT *rect, char *name)
{
    FILE *f = fopen("desktop.txt", "r");
    char line[512], k[16], t[400];
    int n = 0, found = 0;
    if (!f) return want ? -1 : 0;
    while (!found && fgets(line, sizeof line, f)) {
        RECT r;
        unsigned colour;
        n++;
        line[strcspn(line, "\r\n")] = 0;
        t[0] = 0;
        if (sscanf(line, "%15s %d %d %d %d %x %399[^\n]", k, &r.left, &r.top, &r.right, &r.bottom, &colour, t) < 5 || strcmp(k, kind)) continue;
        if (want ? n == want : title && !strcasecmp(t, title)) {
            found = n;
            if (rect) *rect = r;
            if (name) strcpy(name, t);
        }
    }
    fclose(f);
    return want && n < want ? -1 : found;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    return desktop_line("window", 0, windowName, NULL, NULL);
}

int32_t GetWindowRect(intptr_t hWnd, RECT *rect)
{
    return hWnd > 0 && desktop_line("window", (int)hWnd, NULL, rect, NULL) > 0;
}

int32_t EnumDisplayMonitors(intptr_t hdc, void *clip, MONITORENUMPROC callback, intptr_t data)
{
    RECT r;
    int found;
    for (int n = 1; (found = desktop_line("monitor", n, NULL, &r, NULL)) >= 0; n++)
        if (found && !callback(n, 0, &r, data)) break;
    return 1;
}

intptr_t PostMessage(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    char title[400];
    FILE *log;
    if (hWnd <= 0 || desktop_line("window", (int)hWnd, NULL, NULL, title) <= 0 || !(log = fopen("postmessage.log", "a"))) return 0;
    fprintf(log, "%s %u %ld %ld\n", title, msg, (long)wParam, (long)lParam);
    fclose(log);
    return 1;
}
