/* Stand-in for the two Win32 calls that Mono on Linux lacks: kernel32 GetDiskFreeSpaceEx (from statvfs)
   and user32 GetWindowRect (from X11). */
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

int GetDiskFreeSpaceEx(const char *dir, unsigned long long *userFree, unsigned long long *total, unsigned long long *allFree) {
  char *path = strdup(dir), *c;
  struct statvfs s;
  for (c = path; *c; c++) { if (*c == '\\') { *c = '/'; } }
  int ok = statvfs(path, &s) == 0;
  free(path);
  if (!ok) { return 0; }
  *userFree = (unsigned long long)s.f_bavail * s.f_frsize;
  *total = (unsigned long long)s.f_blocks * s.f_frsize;
  *allFree = (unsigned long long)s.f_bfree * s.f_frsize;
  return 1;
}

int GetWindowRect(Window window, RECT *rect) {
  Display *display = XOpenDisplay(NULL);
  XWindowAttributes a;
  Window child;
  int x, y, ok = 0;
  if (!display) { return 0; }
  if (XGetWindowAttributes(display, window, &a) && XTranslateCoordinates(display, window, a.root, 0, 0, &x, &y, &child)) {
    rect->left = x;
    rect->top = y;
    rect->right = x + a.width;
    rect->bottom = y + a.height;
    ok = 1;
  }
  XCloseDisplay(display);
  return ok;
}
