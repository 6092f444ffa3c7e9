/* Stand-in for Windows' user32.dll, which Linux lacks. Mono loads it as libuser32.so from the
 * program's folder. There are no other apps, keys or windows here, so each function answers the
 * plainest way that lets the program run: see README.md. */
#include <stdint.h>
#include <unistd.h>

static intptr_t foreground; /* the window last brought forward, 0 before */

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(intptr_t hwnd, int id) { return 1; }
intptr_t GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(intptr_t hwnd) { foreground = hwnd; return 1; }
short GetAsyncKeyState(int vk) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) { }
/* No other app copies anything here, so the clipboard never changes behind the program's back. */
unsigned GetClipboardSequenceNumber(void) { return 1; }
int GetClassName(intptr_t hwnd, uint16_t *buf, int max) { if (max > 0) buf[0] = 0; return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
/* Every window here is one of the program's own. */
unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid) { if (pid) *pid = (unsigned)getpid(); return 1; }
int GetWindowText(intptr_t hwnd, uint16_t *buf, int max) { if (max > 0) buf[0] = 0; return 0; }
