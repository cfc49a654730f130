/* Заменяет user32.dll, kernel32.dll и shell32.dll Windows: только функции, которые вызывает программа. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <dirent.h>
#include <ftw.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>

/* ---------- user32.dll ---------- */
int SetProcessDPIAware(void) { return 1; }
intptr_t SendMessage(void *h, int m, void *w, void *l) { return 0; }   /* подсказка в поле ввода — ничего не делает */
intptr_t SendMessageW(void *h, int m, void *w, void *l) { return 0; }
int ReleaseCapture(void) { return 1; }

/* ---------- kernel32.dll ---------- */
int AttachConsole(int pid) { return 1; }   /* вывод и так идёт в терминал */

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* значение строки /proc/meminfo в байтах, -1 если нет */
static long long meminfo(const char *key)
{
    char line[256]; long long v = -1; size_t n = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == ':') { v = atoll(line + n + 1) * 1024; break; }
    fclose(f);
    return v;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0) return 0;
    uint64_t u = si.mem_unit;
    uint64_t total = si.totalram * u, avail = si.freeram * u;
    long long a = meminfo("MemAvailable");
    if (a >= 0) avail = a;
    m->dwMemoryLoad = total ? (uint32_t)((total - avail) * 100 / total) : 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + si.totalswap * u;   /* как на Windows: память + файл подкачки */
    m->ullAvailPageFile = avail + si.freeswap * u;
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;           /* адресное пространство 64-битного процесса */
    m->ullAvailVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

/* из /proc/stat, в единицах по 100 нс; kernel включает idle, как на Windows */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n < 4) return 0;
    int64_t k = 10000000 / sysconf(_SC_CLK_TCK);
    if (idle) *idle = (int64_t)(id + io) * k;
    if (kernel) *kernel = (int64_t)(sy + irq + sirq + id + io) * k;
    if (user) *user = (int64_t)(us + ni) * k;
    return 1;
}

/* ---------- shell32.dll: корзина = корзина пользователя Linux ---------- */

static void trash(char *buf, size_t len, const char *sub)
{
    const char *x = getenv("XDG_DATA_HOME"), *h = getenv("HOME");
    if (x && *x) snprintf(buf, len, "%s/Trash/%s", x, sub);
    else snprintf(buf, len, "%s/.local/share/Trash/%s", h ? h : "", sub);
}

static int64_t bytes;
static int add(const char *p, const struct stat *st, int type, struct FTW *ftw)
{
    if (type == FTW_F) bytes += st->st_size;
    return 0;
}
static int del(const char *p, const struct stat *st, int type, struct FTW *ftw)
{
    if (ftw->level > 0) remove(p);
    return 0;
}

/* SHQUERYRBINFO { int cbSize; long long i64Size, i64NumItems; }: cbSize 20 (Pack = 4) или 24 (выравнивание 8, как в 64-битной Windows) */
int SHQueryRecycleBinW(const void *root, char *info)
{
    char dir[4096]; int64_t items = 0; struct dirent *e; DIR *d;
    trash(dir, sizeof dir, "files");
    bytes = 0;
    if ((d = opendir(dir))) {
        while ((e = readdir(d)))
            if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) items++;
        closedir(d);
        nftw(dir, add, 16, FTW_PHYS);
    }
    int32_t cb; memcpy(&cb, info, 4);
    if (cb != 20 && cb != 24) return (int)0x80070057;   /* E_INVALIDARG */
    memcpy(info + cb - 16, &bytes, 8);
    memcpy(info + cb - 8, &items, 8);
    return 0;
}

int SHEmptyRecycleBinW(void *hwnd, const void *root, unsigned flags)
{
    char dir[4096];
    trash(dir, sizeof dir, "files");
    nftw(dir, del, 16, FTW_DEPTH | FTW_PHYS);
    trash(dir, sizeof dir, "info");
    nftw(dir, del, 16, FTW_DEPTH | FTW_PHYS);
    return 0;
}
