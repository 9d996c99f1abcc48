/* Stand-in for the two Windows kernel32 calls of the plug-in's OpenModelTask (GetCurrentThread,
   SetThreadDescription), mapped to this library by a dllmap in the plug-in's .dll.config.
   Build: gcc -shared -fPIC -o libgfkernel32.so kernel32.c */
#include <stdint.h>

/* The pseudo handle of the calling thread, as the Windows call returns it. */
void *GetCurrentThread(void)
{
    return (void *)(intptr_t)-2;
}

/* Thread descriptions are only shown by debuggers; accepted and dropped (S_OK). */
int SetThreadDescription(void *thread, const uint16_t *description)
{
    (void)thread;
    (void)description;
    return 0;
}
