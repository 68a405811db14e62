/* Stand-in for the two Windows calls that Helper.InstallFont makes (gdi32's AddFontResource and
   user32's SendMessage), mapped by the library's .dll.config under Mono. */
#include <unistd.h>

int AddFontResource(const char *fileName) { return access(fileName, F_OK) == 0 ? 1 : 0; }

int SendMessage(void *hWnd, int msg, int wParam, int lParam) { return 0; }
