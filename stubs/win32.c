/* Stand-in do Windows para os testes no Linux: NÃO faz parte do produto.
 * Exporta as funções Win32 que src/NativeMethods.cs importa (kernel32, advapi32, powrprof), com as
 * assinaturas e estruturas do Windows, e responde a partir do Linux (/proc, setpriority/getpriority).
 * O erro do Windows vai em errno, que o Mono lê para SetLastError = true.
 * Compilado pelo alvo WindowsStandIn de tests/ElveLia.Tests em libwin32.so. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/time.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

enum {
    ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_GEN_FAILURE = 31,
    ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_MORE_DATA = 234,
    ERROR_NO_MORE_ITEMS = 259, ERROR_INVALID_SID = 1337, STILL_ACTIVE = 259,
    PROCESS_SET_INFORMATION = 0x0200, PROCESS_QUERY_ANY = 0x0400 | 0x1000 /* QUERY_(LIMITED_)INFORMATION */
};
#define EPOCH_1601 116444736000000000ULL /* 1970-01-01 em FILETIME (100 ns desde 1601-01-01 UTC) */

static BOOL fail(int code) { errno = code; return 0; }

/* ---- /proc ---- */

typedef struct { char state; unsigned long long faults, utime, stime, starttime, exit_code; } pstat;

static int read_stat(int pid, pstat *s)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
    buf[fread(buf, 1, sizeof buf - 1, f)] = 0;
    fclose(f);
    char *p = strrchr(buf, ')'); /* o nome pode conter espaços e parênteses */
    if (!p || p[1] != ' ') return ERROR_INVALID_PARAMETER;
    unsigned long long v[64] = {0};
    s->state = p[2];
    p += 3;
    for (int field = 4; field < 64 && *p; field++) /* numerados como em proc(5) */
        v[field] = strtoull(p, &p, 10);
    *s = (pstat){ s->state, v[10] + v[12], v[14], v[15], v[22], v[52] };
    return 0;
}

/* O nth número da linha que começa por key ("VmRSS:", "Uid:", "MemTotal:"...). */
static int file_num(const char *path, const char *key, int nth, unsigned long long *out)
{
    char line[256];
    int found = 0;
    FILE *f = fopen(path, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, strlen(key)) != 0) continue;
        char *p = line + strlen(key);
        for (int i = 0; i <= nth; i++) *out = strtoull(p, &p, 10);
        found = 1;
    }
    if (f) fclose(f);
    return found;
}

static int status_num(int pid, const char *key, int nth, unsigned long long *out)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    return file_num(path, key, nth, out);
}

static unsigned long long ticks_to_100ns(unsigned long long ticks)
{
    return ticks * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
}

static unsigned long long boot_filetime(void)
{
    static unsigned long long btime; /* lido uma vez: o btime do kernel oscila com ajustes do relógio */
    if (!btime) file_num("/proc/stat", "btime", 0, &btime);
    return btime * 10000000ULL + EPOCH_1601;
}

/* ---- handles de processo e de token ---- */

enum { PROCESS_MAGIC = 0x50524f43, TOKEN_MAGIC = 0x544f4b4e };
enum { ALIVE, ZOMBIE, GONE };

typedef struct {
    uint32_t magic, access;
    int pid;
    unsigned uid;                 /* dono visto na abertura */
    unsigned long long starttime; /* identifica o processo visto na abertura */
    DWORD priority;               /* última classe conhecida, para quando ele já encerrou */
} handle_t;

static handle_t *as_handle(HANDLE h, uint32_t magic)
{
    handle_t *p = h;
    if (!p || p == (HANDLE)(intptr_t)-1 || p->magic != magic) return fail(ERROR_INVALID_HANDLE), NULL;
    return p;
}

/* GONE também quando o PID foi reutilizado por outro processo (outro início). */
static int process_state(handle_t *h, pstat *s)
{
    if (read_stat(h->pid, s) != 0 || s->starttime != h->starttime) return GONE;
    return s->state == 'Z' || s->state == 'X' ? ZOMBIE : ALIVE;
}

/* Idle 0x40 ↔ 19, BelowNormal 0x4000 ↔ 10, Normal 0x20 ↔ 0, AboveNormal 0x8000 ↔ -5,
 * High 0x80 ↔ -10, RealTime 0x100 ↔ -20; a leitura aceita faixas em torno desses valores. */
static const struct { DWORD cls; int nice; } classes[] = {
    { 0x100, -20 }, { 0x80, -10 }, { 0x8000, -5 }, { 0x20, 0 }, { 0x4000, 10 }, { 0x40, 19 } };

static DWORD nice_to_class(int nice)
{
    return nice < -15 ? 0x100 : nice < -7 ? 0x80 : nice < 0 ? 0x8000
         : nice == 0 ? 0x20 : nice < 15 ? 0x4000 : 0x40;
}

/* ---- kernel32 ---- */

DWORD GetCurrentProcessId(void) { return (DWORD)getpid(); }

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)inherit;
    pstat s;
    int error = pid == 0 || pid > INT32_MAX ? ERROR_INVALID_PARAMETER : read_stat((int)pid, &s);
    unsigned long long uid = 0; /* o efetivo, 2º número de "Uid:" */
    if (!error && !status_num((int)pid, "Uid:", 1, &uid)) error = ERROR_INVALID_PARAMETER;
    if (!error && (access & PROCESS_SET_INFORMATION) && uid != geteuid()) error = ERROR_ACCESS_DENIED;
    handle_t *h = error ? NULL : malloc(sizeof *h);
    if (!h) return fail(error ? error : ERROR_NOT_ENOUGH_MEMORY), NULL;
    errno = 0;
    int nice = getpriority(PRIO_PROCESS, (id_t)pid);
    *h = (handle_t){ PROCESS_MAGIC, access, (int)pid, (unsigned)uid, s.starttime,
                     errno ? 0x20 : nice_to_class(nice) };
    return h;
}

BOOL CloseHandle(HANDLE handle)
{
    handle_t *h = handle;
    if (!h || (h->magic != PROCESS_MAGIC && h->magic != TOKEN_MAGIC)) return fail(ERROR_INVALID_HANDLE);
    h->magic = 0;
    free(h);
    return 1;
}

/* UTF-8 do Linux para UTF-16 do Windows (out NULL só conta); devolve as unidades, sem o terminador. */
static size_t utf8_to_utf16(const unsigned char *s, WCHAR *out)
{
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) { /* par substituto */
            if (out) out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (out) out[n] = (WCHAR)c;
        n++;
    }
    return n;
}

/* *size: na entrada o tamanho do buffer, na saída o comprimento, em caracteres sem o terminador. */
BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *name, DWORD *size)
{
    (void)flags;
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    char link[64], target[4096];
    pstat s;
    if (!h) return 0;
    if (!name || !size) return fail(ERROR_INVALID_PARAMETER);
    snprintf(link, sizeof link, "/proc/%d/exe", h->pid);
    ssize_t len = readlink(link, target, sizeof target - 1);
    if (len < 0) return fail(errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE);
    target[len] = 0;
    if (process_state(h, &s) != ALIVE) return fail(ERROR_GEN_FAILURE);
    size_t needed = utf8_to_utf16((unsigned char *)target, NULL);
    if (needed + 1 > *size) return fail(ERROR_INSUFFICIENT_BUFFER);
    utf8_to_utf16((unsigned char *)target, name);
    name[needed] = 0;
    *size = (DWORD)needed;
    return 1;
}

BOOL GetProcessTimes(HANDLE process, uint64_t *creation, uint64_t *exit_time, uint64_t *kernel,
                     uint64_t *user)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    pstat s;
    struct timeval now;
    if (!h) return 0;
    int state = process_state(h, &s);
    gettimeofday(&now, NULL);
    *creation = boot_filetime() + ticks_to_100ns(h->starttime); /* sempre o início visto na abertura */
    *exit_time = state == ALIVE ? 0 : (uint64_t)now.tv_sec * 10000000ULL + now.tv_usec * 10ULL + EPOCH_1601;
    *kernel = state == GONE ? 0 : ticks_to_100ns(s.stime);
    *user = state == GONE ? 0 : ticks_to_100ns(s.utime);
    return 1;
}

BOOL GetExitCodeProcess(HANDLE process, DWORD *code)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    pstat s = {0};
    if (!h) return 0;
    int state = process_state(h, &s), status = (int)s.exit_code;
    if (state == ALIVE) *code = STILL_ACTIVE;
    else if (state == ZOMBIE && WIFEXITED(status)) *code = (DWORD)WEXITSTATUS(status);
    else if (state == ZOMBIE && WIFSIGNALED(status)) *code = 128 + (DWORD)WTERMSIG(status);
    else *code = 0; /* já recolhido: o código não é mais conhecido */
    return 1;
}

typedef struct {
    DWORD cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
        QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage;
} PROCESS_MEMORY_COUNTERS;

BOOL K32GetProcessMemoryInfo(HANDLE process, PROCESS_MEMORY_COUNTERS *counters, DWORD cb)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    pstat s;
    unsigned long long rss = 0, peak = 0;
    if (!h) return 0;
    if (!counters || cb < sizeof *counters) return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(counters, 0, sizeof *counters);
    counters->cb = sizeof *counters;
    if (process_state(h, &s) == ALIVE) { /* um processo encerrado não tem mais memória */
        status_num(h->pid, "VmRSS:", 0, &rss);
        status_num(h->pid, "VmHWM:", 0, &peak);
        counters->PageFaultCount = (DWORD)s.faults;
        counters->WorkingSetSize = (size_t)rss * 1024;
        counters->PeakWorkingSetSize = (size_t)peak * 1024;
    }
    return 1;
}

DWORD GetPriorityClass(HANDLE process)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    pstat s;
    if (!h) return 0;
    if (!(h->access & PROCESS_QUERY_ANY)) return fail(ERROR_ACCESS_DENIED);
    if (process_state(h, &s) != GONE) {
        errno = 0;
        int nice = getpriority(PRIO_PROCESS, (id_t)h->pid);
        if (errno == 0) h->priority = nice_to_class(nice);
    }
    return h->priority;
}

BOOL SetPriorityClass(HANDLE process, DWORD cls)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC);
    pstat s;
    char path[64];
    int nice = 100; /* nenhuma classe */
    if (!h) return 0;
    for (size_t i = 0; i < sizeof classes / sizeof *classes; i++)
        if (classes[i].cls == cls) nice = classes[i].nice;
    if (nice == 100) return fail(ERROR_INVALID_PARAMETER);
    if (!(h->access & PROCESS_SET_INFORMATION) || process_state(h, &s) != ALIVE)
        return fail(ERROR_ACCESS_DENIED);
    if (setpriority(PRIO_PROCESS, (id_t)h->pid, nice) != 0) return fail(ERROR_ACCESS_DENIED);
    /* A classe do Windows vale para o processo inteiro; no Linux o nice é de cada thread. */
    snprintf(path, sizeof path, "/proc/%d/task", h->pid);
    DIR *dir = opendir(path);
    for (struct dirent *e; dir && (e = readdir(dir));)
        if (atoi(e->d_name) > 0) setpriority(PRIO_PROCESS, (id_t)atoi(e->d_name), nice);
    if (dir) closedir(dir);
    h->priority = cls;
    return 1;
}

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session)
{
    pstat s;
    int error = pid == 0 || pid > INT32_MAX ? ERROR_INVALID_PARAMETER : read_stat((int)pid, &s);
    if (error) return fail(error);
    *session = 0; /* como o Process.SessionId do Mono */
    return 1;
}

BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long v[7] = {0}; /* user nice system idle iowait irq softirq */
    FILE *f = fopen("/proc/stat", "r");
    int n = f ? fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4],
                       &v[5], &v[6]) : 0;
    if (f) fclose(f);
    if (n < 4) return fail(ERROR_GEN_FAILURE);
    if (idle) *idle = ticks_to_100ns(v[3] + v[4]);
    if (kernel) *kernel = ticks_to_100ns(v[2] + v[3] + v[4] + v[5] + v[6]); /* inclui o ocioso */
    if (user) *user = ticks_to_100ns(v[0] + v[1]);
    return 1;
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual,
        ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    unsigned long long total = 0, avail = 0, swap = 0, swapFree = 0, vm = 0;
    if (!m || m->dwLength != sizeof *m) return fail(ERROR_INVALID_PARAMETER);
    file_num("/proc/meminfo", "MemTotal:", 0, &total);
    file_num("/proc/meminfo", "MemAvailable:", 0, &avail);
    if (total == 0) return fail(ERROR_GEN_FAILURE);
    file_num("/proc/meminfo", "SwapTotal:", 0, &swap);
    file_num("/proc/meminfo", "SwapFree:", 0, &swapFree);
    file_num("/proc/self/status", "VmSize:", 0, &vm);
    /* paginação = limite de commit (física + swap); virtual = espaço de usuário de um processo x64 */
    *m = (MEMORYSTATUSEX){ sizeof *m, (DWORD)((total - avail) * 100 / total), total * 1024, avail * 1024,
                           (total + swap) * 1024, (avail + swapFree) * 1024, 0x7FFFFFFE0000ULL,
                           0x7FFFFFFE0000ULL - vm * 1024, 0 };
    return 1;
}

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    DWORD BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *p)
{
    if (!p) return fail(ERROR_INVALID_PARAMETER);
    *p = (SYSTEM_POWER_STATUS){ 1, 128, 255, 0, 0xFFFFFFFF, 0xFFFFFFFF }; /* na tomada, sem bateria */
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* ---- advapi32: o usuário do token é S-1-5-21-<uid> ---- */

typedef struct { void *Sid; DWORD Attributes; } TOKEN_USER;
typedef struct { uint8_t Revision, SubAuthorityCount, Authority[6]; DWORD SubAuthority[2]; } USER_SID;

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    handle_t *h = as_handle(process, PROCESS_MAGIC), *t;
    if (!h) return 0;
    if (!token) return fail(ERROR_INVALID_PARAMETER);
    if (!(t = malloc(sizeof *t))) return fail(ERROR_NOT_ENOUGH_MEMORY);
    *t = (handle_t){ TOKEN_MAGIC, access, h->pid, h->uid, h->starttime, 0 };
    *token = t;
    return 1;
}

BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD length, DWORD *returned)
{
    handle_t *t = as_handle(token, TOKEN_MAGIC);
    if (!t) return 0;
    if (cls != 1 /* TokenUser */ || !returned) return fail(ERROR_INVALID_PARAMETER);
    *returned = sizeof(TOKEN_USER) + sizeof(USER_SID);
    if (!info || length < *returned) return fail(ERROR_INSUFFICIENT_BUFFER);
    USER_SID *sid = (USER_SID *)((char *)info + sizeof(TOKEN_USER)); /* no mesmo buffer, como no Windows */
    *sid = (USER_SID){ 1, 2, { 0, 0, 0, 0, 0, 5 }, { 21, t->uid } };
    *(TOKEN_USER *)info = (TOKEN_USER){ sid, 0 };
    return 1;
}

BOOL ConvertSidToStringSidW(const uint8_t *sid, WCHAR **text)
{
    char buf[256];
    unsigned long long authority = 0;
    if (!sid || !text || sid[0] != 1 || sid[1] > 15) return fail(ERROR_INVALID_SID);
    for (int i = 2; i < 8; i++) authority = (authority << 8) | sid[i];
    int n = snprintf(buf, sizeof buf, authority >> 32 ? "S-1-0x%012llX" : "S-1-%llu", authority);
    for (int i = 0; i < sid[1]; i++) {
        DWORD sub;
        memcpy(&sub, sid + 8 + 4 * i, sizeof sub);
        n += snprintf(buf + n, sizeof buf - n, "-%u", sub);
    }
    WCHAR *out = malloc((size_t)(n + 1) * sizeof(WCHAR));
    if (!out) return fail(ERROR_NOT_ENOUGH_MEMORY);
    for (int i = 0; i <= n; i++) out[i] = (WCHAR)buf[i];
    *text = out;
    return 1;
}

/* ---- powrprof: Equilibrado e Alto desempenho; o plano ativo fica no processo ---- */

static const GUID schemes[2] = {
    { 0x381b4222, 0xf694, 0x41f0, { 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } },
    { 0x8c5e7fda, 0xe8bf, 0x4a96, { 0x9a, 0x85, 0xa6, 0xe2, 0x3a, 0x8c, 0x63, 0x5c } } };
static int active_scheme; /* começa no Equilibrado */

DWORD PowerGetActiveScheme(void *root, GUID **active)
{
    (void)root;
    if (!active) return ERROR_INVALID_PARAMETER;
    if (!(*active = malloc(sizeof(GUID)))) return ERROR_NOT_ENOUGH_MEMORY; /* LocalFree libera */
    **active = schemes[active_scheme];
    return 0;
}

DWORD PowerSetActiveScheme(void *root, const GUID *scheme)
{
    (void)root;
    for (int i = 0; scheme && i < 2; i++)
        if (memcmp(scheme, &schemes[i], sizeof(GUID)) == 0) return active_scheme = i, 0;
    return ERROR_INVALID_PARAMETER;
}

DWORD PowerEnumerate(void *root, const GUID *scheme, const GUID *subgroup, DWORD access, DWORD index,
                     uint8_t *buffer, DWORD *size)
{
    (void)root; (void)scheme; (void)subgroup;
    if (access != 16 /* ACCESS_SCHEME */ || !size) return ERROR_INVALID_PARAMETER;
    if (index >= 2) return ERROR_NO_MORE_ITEMS;
    if (!buffer || *size < sizeof(GUID)) {
        *size = sizeof(GUID);
        return buffer ? ERROR_MORE_DATA : 0;
    }
    memcpy(buffer, &schemes[index], sizeof(GUID));
    *size = sizeof(GUID);
    return 0;
}
