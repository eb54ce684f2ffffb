/*
 * Stand-in for the two Windows entry points that Program.Main calls through DllImport, for running
 * under Mono on Linux. Built twice, as libuser32.so and libkernel32.so, and found by Mono on
 * LD_LIBRARY_PATH (see README). Neither call has anything to do here: Linux has no DPI-awareness
 * switch, and Mono finds the managed WebView2 libraries through AssemblyResolve alone.
 */
#include <stdint.h>

/* BOOL SetProcessDPIAware(void) */
int SetProcessDPIAware(void) { return 1; }

/* BOOL SetDllDirectoryW(LPCWSTR): Main passes a UTF-16 path (CharSet.Unicode). */
int SetDllDirectory(const uint16_t *path) { return path != 0; }
