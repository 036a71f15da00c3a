/* Stand-in for the Windows kernel32.dll calls the launcher makes: INI files (GetPrivateProfile*,
   WritePrivateProfileString) and the process lookup (OpenProcess, QueryFullProcessImageNameW,
   CloseHandle). Built as stubs/out/libkernel32.so and loaded with LD_PRELOAD, since Mono maps
   kernel32.dll into its own process. A process handle is the pid itself. */
#include <ctype.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* The whole file as one string, or NULL when it can't be read. */
static char *slurp(const char *file, size_t *len)
{
    FILE *f = fopen(file, "rb");
    char *buf;
    long n;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    if (buf) { n = fread(buf, 1, n, f); buf[n] = 0; *len = n; }
    fclose(f);
    return buf;
}

/* Walks the lines of buf. A key=value line of the wanted section whose name is key gives 1, with
   the trimmed value in val and the line's span; otherwise *section_end is left at the end of the
   section's last line (unchanged when there is no such section). */
static int find(const char *buf, const char *section, const char *key, char *val, size_t n,
                size_t *line_start, size_t *line_end, size_t *section_end)
{
    const char *p = buf;
    int in = 0;
    while (*p)
    {
        const char *end = strchr(p, '\n');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        char line[1024], *t;
        snprintf(line, sizeof line, "%.*s", (int)(len < sizeof line ? len : sizeof line - 1), p);
        t = trim(line);
        if (*t == '[')
        {
            char *close = strchr(t, ']');
            if (close) *close = 0;
            in = strcasecmp(trim(t + 1), section) == 0;
        }
        else if (in && strchr(t, '='))
        {
            char *eq = strchr(t, '=');
            *eq = 0;
            if (strcasecmp(trim(t), key) == 0)
            {
                if (val) snprintf(val, n, "%s", trim(eq + 1));
                if (line_start) *line_start = p - buf;
                if (line_end) *line_end = (p - buf) + len + (end ? 1 : 0);
                return 1;
            }
        }
        if (in && *t && section_end) *section_end = (p - buf) + len + (end ? 1 : 0);
        p += len + (end ? 1 : 0);
    }
    return 0;
}

/* The trimmed value of key in section of file; 0 when the file can't be read or has no such key. */
static int lookup(const char *section, const char *key, char *val, size_t n, const char *file)
{
    size_t len;
    char *buf = slurp(file, &len);
    int found = buf && find(buf, section, key, val, n, NULL, NULL, NULL);
    free(buf);
    return found;
}

unsigned GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                                  char *out, unsigned size, const char *file)
{
    char val[1024];
    if (size == 0) return 0;
    if (!lookup(section, key, val, sizeof val, file))
        snprintf(val, sizeof val, "%s", def ? def : "");
    snprintf(out, size, "%s", val);   /* cut to the buffer, as Windows does */
    return strlen(out);
}

unsigned GetPrivateProfileIntA(const char *section, const char *key, int def, const char *file)
{
    char val[1024];
    return lookup(section, key, val, sizeof val, file) ? (unsigned)strtol(val, NULL, 10) : (unsigned)def;
}

int WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file)
{
    size_t len = 0, start = 0, end = 0, sect_end = (size_t)-1;
    char *buf = slurp(file, &len), entry[1200];
    FILE *f;
    if (!buf) { buf = calloc(1, 1); len = 0; }
    snprintf(entry, sizeof entry, "%s=%s\r\n", key, value ? value : "");
    f = fopen(file, "wb");
    if (!f) { free(buf); return 0; }
    if (find(buf, section, key, NULL, 0, &start, &end, &sect_end))
    {
        /* The key's line is replaced. */
        fwrite(buf, 1, start, f);
        fputs(entry, f);
        fputs(buf + end, f);
    }
    else if (sect_end != (size_t)-1)
    {
        /* Added after the section's last line. */
        fwrite(buf, 1, sect_end, f);
        if (sect_end > 0 && buf[sect_end - 1] != '\n') fputs("\r\n", f);
        fputs(entry, f);
        fputs(buf + sect_end, f);
    }
    else
    {
        /* A new section at the end of the file. */
        fputs(buf, f);
        if (len > 0 && buf[len - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s", section, entry);
    }
    free(buf);
    return fclose(f) == 0;
}

void *OpenProcess(unsigned access, int inherit, unsigned pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)(intptr_t)pid;
}

int CloseHandle(void *h)
{
    (void)h;
    return 1;
}

/* The path of the process's executable, as UTF-16; *size is the buffer's length in characters on
   entry and the path's length, without the terminator, on success. */
int QueryFullProcessImageNameW(void *h, unsigned flags, uint16_t *name, unsigned *size)
{
    char link[64], path[4096];
    ssize_t n;
    unsigned i = 0, k = 0;
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    n = readlink(link, path, sizeof path - 1);
    if (n < 0) return 0;
    path[n] = 0;
    while (k < (unsigned)n)
    {
        unsigned char c = path[k];
        uint32_t cp;
        int more = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        cp = more == 0 ? c : more == 1 ? c & 0x1F : more == 2 ? c & 0x0F : c & 0x07;
        for (k++; more > 0 && k < (unsigned)n; more--, k++) cp = (cp << 6) | (path[k] & 0x3F);
        if (cp >= 0x10000)
        {
            if (i + 2 >= *size) return 0;
            cp -= 0x10000;
            name[i++] = 0xD800 | (cp >> 10);
            name[i++] = 0xDC00 | (cp & 0x3FF);
        }
        else
        {
            if (i + 1 >= *size) return 0;
            name[i++] = (uint16_t)cp;
        }
    }
    name[i] = 0;
    *size = i;
    return 1;
}
