/* Stand-in for the game client (built as Conquer.exe) and for Magpie (built as Magpie.exe): it
   appends one line, its arguments and its working folder, to <its own path>.log, waits
   STANDIN_SECONDS (5 when unset) and exits. A native file, so Process.GetProcessesByName finds it. */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], log[PATH_MAX + 8], cwd[PATH_MAX];
    const char *wait = getenv("STANDIN_SECONDS");
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    FILE *f;
    int i;
    if (n < 0) return 1;
    self[n] = 0;
    snprintf(log, sizeof log, "%s.log", self);
    if (!getcwd(cwd, sizeof cwd)) cwd[0] = 0;
    f = fopen(log, "a");
    if (f)
    {
        for (i = 1; i < argc; i++) fprintf(f, "%s ", argv[i]);
        fprintf(f, "| %s\n", cwd);
        fclose(f);
    }
    sleep(wait ? (unsigned)atoi(wait) : 5);
    return 0;
}
