/* Stand-in for Windows' dwmapi.dll, which Linux lacks; Mono loads it as libdwmapi.so. There is no
 * desktop window manager to style the frame, so the call succeeds and changes nothing. */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t hwnd, unsigned attr, const void *value, unsigned size) { return 0; }
