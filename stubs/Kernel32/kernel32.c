/* Stand-in for the one kernel32.dll entry point the project calls, SetThreadExecutionState.
   Built as kernel32.dll.so, which .NET loads for [DllImport("kernel32.dll")] on Linux.
   It keeps each thread's execution state as Windows does: flags with ES_CONTINUOUS stay in force until
   changed, flags without it only reset the idle timers; the previous state is returned, 0 on bad flags. */
#include <stdint.h>

#define ES_SYSTEM_REQUIRED   0x00000001u
#define ES_DISPLAY_REQUIRED  0x00000002u
#define ES_USER_PRESENT      0x00000004u
#define ES_AWAYMODE_REQUIRED 0x00000040u
#define ES_CONTINUOUS        0x80000000u

static __thread uint32_t thread_state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = thread_state;

    if (flags & ~(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED | ES_USER_PRESENT | ES_AWAYMODE_REQUIRED | ES_CONTINUOUS))
        return 0;
    /* Away mode is only valid as a continuous state together with ES_SYSTEM_REQUIRED. */
    if ((flags & ES_AWAYMODE_REQUIRED) && !((flags & ES_CONTINUOUS) && (flags & ES_SYSTEM_REQUIRED)))
        return 0;

    if (flags & ES_CONTINUOUS)
        thread_state = flags;
    return previous;
}
