/* Stand-in for the BOXEE player, built into a native BOXEE.exe: it runs until it is asked to
   close (Process.CloseMainWindow ends it under Mono). */
#include <unistd.h>

int main(void)
{
    for (;;)
    {
        pause();
    }
}
