/* Stand-in for the game (DukeAdvanceRecomp.exe), which can't be had. It says that it runs and
 * from which folder, then stays until it is ended, so the launcher can find it running.
 * Build: gcc -o DukeAdvanceRecomp.exe stubs/game.c */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    char exe[4096], dir[4096];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = '\0';
    if (getcwd(dir, sizeof dir) == NULL)
        dir[0] = '\0';
    printf("The game stand-in %s runs in %s\n", exe, dir);
    fflush(stdout);
    for (;;)
        pause();
}
