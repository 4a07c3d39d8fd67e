/* Stand-in for kernel32.dll's GetConsoleWindow on Linux: returns a non-zero "window" when standard
 * input is a terminal (isatty(0)), zero when it is not, so a run in a terminal takes the service's
 * interactive set-up and a run without one (stdin redirected) takes the service path.
 * Built by ExportFileGeneratorSvc.csproj with gcc into libkernel32.dll.so, the name .NET probes for
 * [DllImport("kernel32.dll")]. */
#include <stdint.h>
#include <unistd.h>

void *GetConsoleWindow(void)
{
    return isatty(0) ? (void *)(intptr_t)1 : (void *)0;
}
