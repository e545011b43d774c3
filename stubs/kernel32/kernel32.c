/* Stand-in for the two Windows kernel32 functions that QueryPerformanceTimer calls through
   P/Invoke; Mono has neither. Built into libKernel32.so by src/CanOverIpSrv.csproj and mapped
   from Kernel32.dll by src/App.config. The counter is the monotonic clock in nanoseconds. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceFrequency(int64_t *lpFrequency)
{
    *lpFrequency = 1000000000;
    return 1;
}

int QueryPerformanceCounter(int64_t *lpPerformanceCount)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *lpPerformanceCount = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}
