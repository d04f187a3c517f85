/* Stand-in for Windows' user32.dll: one window, of class Unity.BatchModeWindow, visible until
   ShowWindow(h, 0) hides it. Strings arrive as UTF-16. */
#include <stddef.h>
#include <stdint.h>

static int visible = 1;
static char window;

void *FindWindow(const uint16_t *cls, const uint16_t *title)
{
    const char *name = "Unity.BatchModeWindow";
    if (!cls || (title && *title)) return NULL;
    while (*name && *cls == (uint16_t)*name) { cls++; name++; }
    return *name || *cls ? NULL : &window;
}

int IsWindowVisible(void *h)
{
    return h == &window && visible;
}

int ShowWindow(void *h, int cmd)
{
    int was = visible;
    if (h != &window) return 0;
    visible = cmd != 0;
    return was;
}
