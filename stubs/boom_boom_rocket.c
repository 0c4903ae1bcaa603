/* Stand-in for the game runtime resources/boom_boom_rocket.exe, a host program that is not
 * rebuilt here. It is native, so Mono sees its real path as MainModule.FileName, and it keeps
 * running until it is closed (Process.CloseMainWindow ends it), at most five minutes.
 * Build: gcc -o boom_boom_rocket.exe boom_boom_rocket.c */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    printf("boom_boom_rocket stand-in running in the game's resources folder\n");
    fflush(stdout);
    for (int second = 0; second < 300; second++) sleep(1);
    return 0;
}
