/*
 * Stand-in for Windows' user32.dll: not the real library, only the calls LorlaRex makes,
 * for the studio stand-in running in the same process. Built into libuser32.so, which Mono
 * loads for DllImport("user32.dll").
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*WindowProc)(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam);

typedef struct Window {
    char *className;
    WindowProc proc;
    struct Window *next;
} Window;

typedef struct Message {
    char *name;
    uint32_t id;
    struct Message *next;
} Message;

static Window *windows;
static Message *messages;
static uint32_t nextMessageId = 0xC000;

uint32_t RegisterWindowMessage(const char *name)
{
    Message *m;
    if (name == NULL)
        return 0;
    for (m = messages; m != NULL; m = m->next)
        if (strcmp(m->name, name) == 0)
            return m->id;
    m = malloc(sizeof(Message));
    m->name = strdup(name);
    m->id = nextMessageId++;
    m->next = messages;
    messages = m;
    return m->id;
}

/* Made by the studio stand-in: the procedure must stay referenced as long as the window lives. */
intptr_t CreateStandInWindow(const char *className, WindowProc proc)
{
    Window *w = malloc(sizeof(Window));
    w->className = strdup(className);
    w->proc = proc;
    w->next = windows;
    windows = w;
    return (intptr_t)w;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    Window *w;
    (void)windowName;
    for (w = windows; w != NULL && className != NULL; w = w->next)
        if (strcmp(w->className, className) == 0)
            return (intptr_t)w;
    return 0;
}

intptr_t SendMessage(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    Window *w;
    for (w = windows; w != NULL; w = w->next)
        if ((intptr_t)w == hWnd)
            return w->proc(hWnd, msg, wParam, lParam);
    return 0;
}
