/*
 * Stand-in for the Windows API on these machines: the kernel32, ole32 and C-runtime
 * functions that the module (src/Camera/Module1.cs) calls, implemented on POSIX with
 * Windows' meaning. Mono reaches it through the dllmap in src/Camera.dll.config.
 *
 * The module was written for 32-bit Windows and keeps pointers and handles in 32-bit
 * fields: the allocators give addresses below 2 GiB and handles are small integers.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef int BOOL;
typedef struct { DWORD low, high; } FILETIME;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_SHARE_READ 0x1u
#define FILE_SHARE_WRITE 0x2u
#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define OPEN_EXISTING 3
#define OPEN_ALWAYS 4
#define TRUNCATE_EXISTING 5

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Memory below 2 GiB: one low mapping per block, its size kept in front of it. */

#define LOW_START 0x10000000u
#define LOW_END 0x80000000u
#define HEADER 16

static uintptr_t next_low = LOW_START;

static void *low_alloc(DWORD size)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t length = ((size_t)size + HEADER + page - 1) / page * page;
    uintptr_t candidate;
    void *block = NULL;

    pthread_mutex_lock(&lock);
    candidate = next_low;
    for (int attempt = 0; attempt < 4096 && NULL == block; attempt++) {
        if (candidate + length > LOW_END)
            candidate = LOW_START;
        void *p = mmap((void *)candidate, length, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == (void *)candidate) {
            block = p;
            next_low = candidate + length;
        } else {
            if (p != MAP_FAILED)
                munmap(p, length);
            candidate += length > 0x100000 ? length : 0x100000;
        }
    }
    pthread_mutex_unlock(&lock);

    if (NULL == block)
        return NULL;
    *(size_t *)block = length;
    return (char *)block + HEADER;
}

static void low_free(void *p)
{
    if (NULL != p) {
        char *block = (char *)p - HEADER;
        munmap(block, *(size_t *)block);
    }
}

void *new(DWORD size) { return low_alloc(size); }
void delete(void *p) { low_free(p); }
void win32_free(void *p) { low_free(p); }
void *CoTaskMemAlloc(DWORD size) { return low_alloc(size); }
void CoTaskMemFree(void *p) { low_free(p); }

/* Handles: small integers, an index into this table plus one. */

enum { FREE, FILE_HANDLE, TIMER_HANDLE };

static struct {
    int kind, fd;
    dev_t dev;
    ino_t ino;
    DWORD access, share;
} handles[256];

static void *add_handle(int kind, int fd, const struct stat *st, DWORD access, DWORD share)
{
    void *handle = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256; i++)
        if (FREE == handles[i].kind) {
            handles[i].kind = kind;
            handles[i].fd = fd;
            handles[i].dev = st ? st->st_dev : 0;
            handles[i].ino = st ? st->st_ino : 0;
            handles[i].access = access;
            handles[i].share = share;
            handle = (void *)(intptr_t)(i + 1);
            break;
        }
    pthread_mutex_unlock(&lock);
    return handle;
}

static int file_of(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    if (i < 0 || i >= 256 || FILE_HANDLE != handles[i].kind) {
        errno = EBADF;
        return -1;
    }
    return handles[i].fd;
}

/* Another open handle of the file that this access or share mode conflicts with. */
static int sharing_violation(const struct stat *st, DWORD access, DWORD share)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256 && !found; i++)
        if (FILE_HANDLE == handles[i].kind && handles[i].dev == st->st_dev && handles[i].ino == st->st_ino)
            found = ((access & GENERIC_READ) && !(handles[i].share & FILE_SHARE_READ))
                 || ((access & GENERIC_WRITE) && !(handles[i].share & FILE_SHARE_WRITE))
                 || ((handles[i].access & GENERIC_READ) && !(share & FILE_SHARE_READ))
                 || ((handles[i].access & GENERIC_WRITE) && !(share & FILE_SHARE_WRITE));
    pthread_mutex_unlock(&lock);
    return found;
}

void *CreateFileA(const char *name, DWORD access, DWORD share, void *security, DWORD creation,
                  DWORD flags, void *template_file)
{
    struct stat st;
    int mode, fd;
    (void)security; (void)flags; (void)template_file;

    if ((access & GENERIC_READ) && (access & GENERIC_WRITE))
        mode = O_RDWR;
    else if (access & GENERIC_WRITE)
        mode = O_WRONLY;
    else
        mode = O_RDONLY;
    switch (creation) {
    case CREATE_NEW: mode |= O_CREAT | O_EXCL; break;
    case CREATE_ALWAYS: mode |= O_CREAT | O_TRUNC; break;
    case OPEN_EXISTING: break;
    case OPEN_ALWAYS: mode |= O_CREAT; break;
    case TRUNCATE_EXISTING: mode |= O_TRUNC; break;
    default: errno = EINVAL; return INVALID_HANDLE_VALUE;
    }
    if (0 == stat(name, &st)) {
        if (S_ISDIR(st.st_mode)) {
            errno = EACCES;
            return INVALID_HANDLE_VALUE;
        }
        if (sharing_violation(&st, access, share)) {
            errno = EBUSY;
            return INVALID_HANDLE_VALUE;
        }
    }
    fd = open(name, mode | O_CLOEXEC, 0666);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    fstat(fd, &st);
    void *handle = add_handle(FILE_HANDLE, fd, &st, access, share);
    if (NULL == handle) {
        close(fd);
        errno = EMFILE;
        return INVALID_HANDLE_VALUE;
    }
    return handle;
}

BOOL CloseHandle(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    BOOL closed = 0;
    pthread_mutex_lock(&lock);
    if (i >= 0 && i < 256 && FREE != handles[i].kind) {
        if (FILE_HANDLE == handles[i].kind)
            close(handles[i].fd);
        handles[i].kind = FREE;
        closed = 1;
    }
    pthread_mutex_unlock(&lock);
    return closed;
}

BOOL ReadFile(void *handle, void *buffer, DWORD count, DWORD *done, void *overlapped)
{
    int fd = file_of(handle);
    DWORD total = 0;
    (void)overlapped;
    if (done)
        *done = 0;
    if (fd < 0)
        return 0;
    while (total < count) {
        ssize_t n = read(fd, (char *)buffer + total, count - total);
        if (n < 0 && EINTR == errno)
            continue;
        if (n < 0)
            return 0;
        if (0 == n)
            break;
        total += (DWORD)n;
    }
    if (done)
        *done = total;
    return 1;
}

DWORD GetFileSize(void *handle, DWORD *high)
{
    struct stat st;
    int fd = file_of(handle);
    if (fd < 0 || 0 != fstat(fd, &st))
        return 0xFFFFFFFFu;
    if (high)
        *high = (DWORD)((uint64_t)st.st_size >> 32);
    return (DWORD)st.st_size;
}

DWORD SetFilePointer(void *handle, LONG distance, LONG *high, DWORD method)
{
    int fd = file_of(handle);
    int64_t offset = high ? ((int64_t)*high << 32) | (DWORD)distance : distance;
    static const int whence[] = { SEEK_SET, SEEK_CUR, SEEK_END };
    if (fd < 0 || method > 2)
        return 0xFFFFFFFFu;
    off_t position = lseek(fd, (off_t)offset, whence[method]);
    if (position < 0)
        return 0xFFFFFFFFu;
    if (high)
        *high = (LONG)((int64_t)position >> 32);
    return (DWORD)position;
}

static void to_filetime(const struct timespec *t, FILETIME *out)
{
    /* 100 ns intervals since 1601-01-01 */
    uint64_t value = ((uint64_t)t->tv_sec + 11644473600ull) * 10000000ull + (uint64_t)t->tv_nsec / 100;
    out->low = (DWORD)value;
    out->high = (DWORD)(value >> 32);
}

BOOL GetFileTime(void *handle, FILETIME *creation, FILETIME *access, FILETIME *write)
{
    struct stat st;
    int fd = file_of(handle);
    if (fd < 0 || 0 != fstat(fd, &st))
        return 0;
    if (creation)
        to_filetime(&st.st_ctim, creation);
    if (access)
        to_filetime(&st.st_atim, access);
    if (write)
        to_filetime(&st.st_mtim, write);
    return 1;
}

BOOL DeleteFileA(const char *name)
{
    return 0 == unlink(name);
}

DWORD GetFileAttributesA(const char *name)
{
    struct stat st;
    if (0 != stat(name, &st))
        return 0xFFFFFFFFu;
    return S_ISDIR(st.st_mode) ? 0x10 : 0x80;
}

BOOL SetCurrentDirectoryA(const char *name)
{
    return 0 == chdir(name);
}

/* The length written without its terminator, or the size needed with it; 0 on failure. */
DWORD GetCurrentDirectoryA(DWORD size, char *buffer)
{
    char path[4096];
    if (NULL == getcwd(path, sizeof path))
        return 0;
    DWORD length = (DWORD)strlen(path);
    if (NULL == buffer || size <= length)
        return length + 1;
    memcpy(buffer, path, length + 1);
    return length;
}

DWORD GetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (DWORD)((uint64_t)t.tv_sec * 1000u + (uint64_t)t.tv_nsec / 1000000u);
}

void Sleep(DWORD milliseconds)
{
    struct timespec t = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    while (0 != nanosleep(&t, &t) && EINTR == errno)
        ;
}

void *CreateWaitableTimerA(void *security, BOOL manual_reset, const char *name)
{
    (void)security; (void)manual_reset; (void)name;
    return add_handle(TIMER_HANDLE, -1, NULL, 0, 0);
}
