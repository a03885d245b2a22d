/* Stand-in for the console TorbetraAdminConsole.exe: logs its start (time, arguments) to
   TorbetraAdminConsole.log in its own folder, then stays running until killed. */
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char dir[4096], *slash;
    ssize_t n = readlink("/proc/self/exe", dir, sizeof dir - 1);
    dir[n > 0 ? n : 0] = 0;
    slash = strrchr(dir, '/');
    if (slash) *slash = 0; else strcpy(dir, ".");
    strcat(dir, "/TorbetraAdminConsole.log");
    FILE *f = fopen(dir, "a");
    if (f) {
        time_t t = time(NULL);
        char ts[32];
        strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", localtime(&t));
        fprintf(f, "%s started pid %d:", ts, (int)getpid());
        for (int i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
        fprintf(f, "\n");
        fclose(f);
    }
    for (;;) pause();
}
