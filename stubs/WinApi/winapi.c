/*
 * Windows API stand-in for the CodexTab code under Mono on Linux: the kernel32 and ntdll entry
 * points that Native calls, doing their work over /proc (processes, parents, open files) and
 * rename(2), with errno as the last error. Built as libcodexwinapi.so beside each program and
 * mapped onto kernel32.dll and ntdll.dll by the program's own .config (stubs/WinApi/mono.config).
 * Strings cross as UTF-16.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* UTF-16 to a new UTF-8 string. */
static char *narrow(const wchar16 *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

/* UTF-8 (the names in /proc) to UTF-16, at most capacity - 1 units and a terminator; returns the units written. */
static int widen(const char *text, wchar16 *out, int capacity)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p && n < capacity - 1; p++)
        if (*p < 0x80) out[n++] = *p;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[n++] = (wchar16)((*p & 0x1F) << 6 | (p[1] & 0x3F)); p++; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { out[n++] = (wchar16)((*p & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 2; }
        else out[n++] = '?';
    out[n] = 0;
    return n;
}

/* Reads /proc/<pid>/stat: the state, the parent and the start in clock ticks after boot. */
static int read_stat(int pid, char *state, int *parent, unsigned long long *start)
{
    char path[64], line[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    size_t length = fread(line, 1, sizeof line - 1, file);
    fclose(file);
    line[length] = 0;
    char *rest = strrchr(line, ')');
    if (!rest) return 0;
    /* After the name: state (field 3), parent (4), ... start time (22). */
    char *field = strtok(rest + 2, " ");
    for (int index = 3; field; index++, field = strtok(NULL, " ")) {
        if (index == 3 && state) *state = field[0];
        if (index == 4 && parent) *parent = atoi(field);
        if (index == 22) { if (start) *start = strtoull(field, NULL, 10); return 1; }
    }
    return 0;
}

static int read_comm(int pid, char *name, size_t size)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/comm", pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    if (!fgets(name, (int)size, file)) name[0] = 0;
    fclose(file);
    name[strcspn(name, "\n")] = 0;
    return 1;
}

/* Files: the library keeps paths, not descriptors, since nothing would close them. */
#define FILE_SLOTS 64
#define FILE_BASE 0x10000
static char *files[FILE_SLOTS];
static unsigned next_file;

void *CreateFileW(const wchar16 *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t attributes, void *template_file)
{
    char *name = narrow(path), *real = realpath(name, NULL);
    free(name);
    if (!real) return (void *)(intptr_t)-1;
    unsigned slot = next_file++ % FILE_SLOTS;
    free(files[slot]);
    files[slot] = real;
    return (void *)(intptr_t)(FILE_BASE + slot);
}

typedef struct { intptr_t status; uintptr_t information; } io_status;

/* Class 47 (FileProcessIdsUsingFileInformation): a count, then pointer-sized process ids. */
int32_t NtQueryInformationFile(void *handle, io_status *status, void *buffer, uint32_t length, int32_t kind)
{
    intptr_t slot = (intptr_t)handle - FILE_BASE;
    if (kind != 47) return (int32_t)0xC0000003;
    if (slot < 0 || slot >= FILE_SLOTS || !files[slot]) return (int32_t)0xC0000008;
    uint32_t count = 0, capacity = length < sizeof(uintptr_t) ? 0 : (uint32_t)((length - sizeof(uintptr_t)) / sizeof(uintptr_t));
    uintptr_t *ids = (uintptr_t *)((char *)buffer + sizeof(uintptr_t));
    DIR *proc = opendir("/proc");
    if (!proc) return (int32_t)0xC0000001;
    for (struct dirent *entry; (entry = readdir(proc));) {
        int pid = atoi(entry->d_name);
        if (pid <= 0) continue;
        char path[64], link[PATH_MAX];
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue;
        for (struct dirent *fd; (fd = readdir(fds));) {
            if (fd->d_name[0] == '.') continue;
            char target[PATH_MAX + 64];
            snprintf(target, sizeof target, "%s/%s", path, fd->d_name);
            ssize_t size = readlink(target, link, sizeof link - 1);
            if (size <= 0) continue;
            link[size] = 0;
            if (strcmp(link, files[slot]) != 0) continue;
            if (count >= capacity) { closedir(fds); closedir(proc); return (int32_t)0xC0000004; }
            ids[count++] = (uintptr_t)pid;
            break;
        }
        closedir(fds);
    }
    closedir(proc);
    *(uint32_t *)buffer = count;
    if (status) { status->status = 0; status->information = sizeof(uintptr_t) * (count + 1); }
    return 0;
}

uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

int32_t MoveFileExW(const wchar16 *source, const wchar16 *target, uint32_t flags)
{
    char *from = narrow(source), *to = narrow(target);
    int result = rename(from, to) == 0;
    int error = errno;
    free(from);
    free(to);
    errno = error;
    return result;
}

/*
 * Process handles end up in a SafeProcessHandle, which Mono releases by reading the handle as its
 * own record, so each points at a zeroed block; one block per process id, kept for reuse.
 */
typedef struct process_handle { uint64_t zero[8]; int pid; struct process_handle *next; } process_handle;
static process_handle *handles;

void *OpenProcess(uint32_t access, int32_t inherit, int32_t pid)
{
    if (pid <= 0 || !read_stat(pid, NULL, NULL, NULL)) { errno = ESRCH; return NULL; }
    process_handle *handle = handles;
    while (handle && handle->pid != pid) handle = handle->next;
    if (!handle) {
        handle = calloc(1, sizeof *handle);
        handle->pid = pid;
        handle->next = handles;
        handles = handle;
    }
    return handle;
}

uint32_t WaitForSingleObject(process_handle *handle, uint32_t milliseconds)
{
    char state = 0;
    return read_stat(handle->pid, &state, NULL, NULL) && state != 'Z' && state != 'X' ? 0x102 : 0;
}

int32_t QueryFullProcessImageNameW(process_handle *handle, uint32_t flags, wchar16 *name, int32_t *size)
{
    char comm[64];
    if (!read_comm(handle->pid, comm, sizeof comm)) { errno = ESRCH; return 0; }
    *size = widen(comm, name, *size);
    return 1;
}

/* The creation time as a FILETIME: boot time plus the start ticks, the same in every process. */
int32_t GetProcessTimes(process_handle *handle, int64_t *created, int64_t *exited, int64_t *kernel, int64_t *user)
{
    unsigned long long start, boot = 0;
    if (!read_stat(handle->pid, NULL, NULL, &start)) { errno = ESRCH; return 0; }
    FILE *stat = fopen("/proc/stat", "r");
    char line[256];
    while (stat && fgets(line, sizeof line, stat)) if (sscanf(line, "btime %llu", &boot) == 1) break;
    if (stat) fclose(stat);
    long hertz = sysconf(_SC_CLK_TCK);
    *created = (int64_t)(boot * 10000000ULL + start * 10000000ULL / (unsigned long long)hertz + 116444736000000000ULL);
    *exited = *kernel = *user = 0;
    return 1;
}

typedef struct {
    uint32_t size, usage, id;
    uintptr_t heap;
    uint32_t module, threads, parent;
    int32_t priority;
    uint32_t flags;
    wchar16 exe[260];
} process_entry;

typedef struct { int count, position; struct { int id, parent; char name[64]; } *items; } snapshot;
#define SNAPSHOT_SLOTS 16
#define SNAPSHOT_BASE 0x20000
static snapshot *snapshots[SNAPSHOT_SLOTS];

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    int slot = 0;
    while (slot < SNAPSHOT_SLOTS && snapshots[slot]) slot++;
    DIR *proc = opendir("/proc");
    if (slot == SNAPSHOT_SLOTS || !proc) { if (proc) closedir(proc); return (void *)(intptr_t)-1; }
    snapshot *value = calloc(1, sizeof *value);
    int capacity = 0;
    for (struct dirent *entry; (entry = readdir(proc));) {
        int id = atoi(entry->d_name), parent = 0;
        if (id <= 0 || !read_stat(id, NULL, &parent, NULL)) continue;
        if (value->count == capacity) value->items = realloc(value->items, sizeof *value->items * (capacity = capacity * 2 + 64));
        value->items[value->count].id = id;
        value->items[value->count].parent = parent;
        if (!read_comm(id, value->items[value->count].name, sizeof value->items[0].name)) value->items[value->count].name[0] = 0;
        value->count++;
    }
    closedir(proc);
    snapshots[slot] = value;
    return (void *)(intptr_t)(SNAPSHOT_BASE + slot);
}

static snapshot *find_snapshot(void *handle)
{
    intptr_t slot = (intptr_t)handle - SNAPSHOT_BASE;
    return slot >= 0 && slot < SNAPSHOT_SLOTS ? snapshots[slot] : NULL;
}

int32_t Process32NextW(void *handle, process_entry *entry)
{
    snapshot *value = find_snapshot(handle);
    if (!value || value->position >= value->count) { errno = ENOENT; return 0; }
    uint32_t size = entry->size;
    memset(entry, 0, sizeof *entry);
    entry->size = size;
    entry->id = (uint32_t)value->items[value->position].id;
    entry->parent = (uint32_t)value->items[value->position].parent;
    widen(value->items[value->position].name, entry->exe, 260);
    value->position++;
    return 1;
}

int32_t Process32FirstW(void *handle, process_entry *entry)
{
    snapshot *value = find_snapshot(handle);
    if (value) value->position = 0;
    return Process32NextW(handle, entry);
}

int32_t CloseHandle(void *handle)
{
    intptr_t slot = (intptr_t)handle - SNAPSHOT_BASE;
    if (slot < 0 || slot >= SNAPSHOT_SLOTS || !snapshots[slot]) return 0;
    free(snapshots[slot]->items);
    free(snapshots[slot]);
    snapshots[slot] = NULL;
    return 1;
}
