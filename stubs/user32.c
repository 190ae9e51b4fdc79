/* Stand-in for Windows' user32.dll (built as libuser32.so): the two calls DarkWindow's title bar
   makes to hand a drag to the system. There is no such system here, so both do nothing. */
#include <stdint.h>

int ReleaseCapture(void) { return 0; }

intptr_t SendMessage(void *window, int message, intptr_t w, intptr_t l) { return 0; }
