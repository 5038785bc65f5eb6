/* Stand-in for the Windows user32 functions that src/GymDesktop.cs P/Invokes, so they resolve
 * under Mono on Linux. Build: gcc -shared -fPIC -o libuser32.so user32.c
 * There are no native windows here: FindWindow finds nothing, and the other calls act on the
 * handle they are given without touching any real window. Strings are UTF-16 (CharSet.Unicode);
 * BOOL results are 32-bit ints. */
#include <stddef.h>
#include <stdint.h>

void *FindWindow(const uint16_t *cls, const uint16_t *name) { (void)cls; (void)name; return NULL; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid) {
    (void)window;
    if (pid) *pid = 0;
    return 0;
}

int AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }
int SetForegroundWindow(void *window) { return window != NULL; }
int IsIconic(void *window) { (void)window; return 0; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 0; }
void *GetLastActivePopup(void *window) { return window; }
int IsWindowVisible(void *window) { return window != NULL; }
