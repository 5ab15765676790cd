/*
 * A stand-in for the Windows kernel32 file API on Linux under Mono.
 *
 * 009's long-path layer (SOLROTIA.IO, 009_SOLROTIAIO/src/Win32.cs), 002's NoOSBufferingFileStream
 * and PriorityIO, and 020's LifeboatDrive call kernel32, which this machine lacks. SOLROTIA.Engine.dll.config maps kernel32.dll
 * to this library, which exports only the entry points the code declares, does the work on this
 * machine's file system and answers as kernel32 does:
 *
 * - Paths come in Windows form and are turned into this machine's form: the "\\?\" prefix goes, a
 *   drive "X:" becomes the root "/" and every "\" becomes "/".
 * - CharSet.Unicode imports find the W exports and pass UTF-16; CharSet.Auto imports find the A
 *   exports and pass UTF-8; the others find the plain names.
 * - With SetLastError, Mono takes errno as the last Win32 error, so every call leaves the Win32 error
 *   code in errno: 0 on success, the code on failure.
 * - A file handle is the one Mono's own System.IO.MonoIO.Open gives (the file descriptor, entered in
 *   Mono's handle table), so that System.IO.FileStream accepts it. The Mono embedding functions used
 *   for that are exported by the mono executable and are left unresolved here.
 *
 * ntdll (NtCreateFile, NtQueryInformationFile) is not stood in for: the code reaches it only for NTFS
 * drives.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <mntent.h>
#include <linux/ioprio.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <time.h>
#include <sys/sysmacros.h>
#include <unistd.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define CURRENT_THREAD ((HANDLE)(intptr_t)-2) /* the pseudo handle GetCurrentThread gives */

/* Win32 error codes (winerror.h). */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_THREAD_MODE_ALREADY_BACKGROUND 402
#define ERROR_THREAD_MODE_NOT_BACKGROUND 403
#define ERROR_IO_DEVICE 1117
#define ERROR_REQUEST_ABORTED 1235

/* Flag and attribute values the code passes or reads. */
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_ATTRIBUTE_READONLY 0x1u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_FLAG_WRITE_THROUGH 0x80000000u
#define FILE_FLAG_NO_BUFFERING 0x20000000u
#define FILE_FLAG_SEQUENTIAL_SCAN 0x08000000u
#define COPY_FILE_FAIL_IF_EXISTS 0x1u
#define COPY_FILE_NO_BUFFERING 0x1000u
#define MOVEFILE_REPLACE_EXISTING 0x1u
#define MOVEFILE_WRITE_THROUGH 0x8u
#define PROGRESS_CONTINUE 0
#define PROGRESS_QUIET 3
#define CALLBACK_CHUNK_FINISHED 0
#define THREAD_MODE_BACKGROUND_BEGIN 0x10000
#define THREAD_MODE_BACKGROUND_END 0x20000
#define THREAD_PRIORITY_ERROR_RETURN 0x7FFFFFFF

/* The structures as Win32Types.cs lays them out. */
typedef struct { DWORD low, high; } FILETIME;

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD size_high, size_low;
} WIN32_FILE_ATTRIBUTE_DATA;

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD size_high, size_low, reserved0, reserved1;
    WCHAR name[260];
    WCHAR alternate_name[14];
} WIN32_FIND_DATAW;

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD volume_serial, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

typedef DWORD (*PROGRESS_ROUTINE)(int64_t total, int64_t done, int64_t stream_size, int64_t stream_done,
                                  DWORD stream, DWORD reason, HANDLE from, HANDLE to, void *data);

/* An open FindFirstFile search: the directory being read and the pattern its names must match. */
struct search {
    DIR *dir;
    char *pattern;
    char *stem; /* the pattern without a trailing ".*", or NULL */
};

/* ---- errors ---- */

/* Leaves the Win32 error where Mono reads it and says whether the call succeeded. */
static BOOL result(DWORD error)
{
    errno = (int)error;
    return error == 0;
}

/* The directory a path is in: "/a/b" gives "/a", "/a" gives "/" and "a" gives ".". Free it after use. */
static char *parent_of(const char *path)
{
    const char *slash = strrchr(path, '/');
    return slash == NULL ? strdup(".") : strndup(path, slash == path ? 1 : (size_t)(slash - path));
}

static BOOL is_directory(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* The Win32 error for an errno left by a call on path (path may be NULL). As on Windows, a missing
 * file is ERROR_FILE_NOT_FOUND and a missing directory on the way to it ERROR_PATH_NOT_FOUND. */
static DWORD win32_error(int err, const char *path)
{
    switch (err) {
    case 0:
        return 0;
    case ENOENT: {
        if (path == NULL)
            return ERROR_FILE_NOT_FOUND;
        char *parent = parent_of(path);
        BOOL found = is_directory(parent);
        free(parent);
        return found ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
    }
    case ENOTDIR:
    case ELOOP:
        return ERROR_PATH_NOT_FOUND;
    case EACCES:
    case EPERM:
    case EROFS:
    case EISDIR:
        return ERROR_ACCESS_DENIED;
    case EEXIST:
        return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY:
        return ERROR_DIR_NOT_EMPTY;
    case ENOSPC:
    case EDQUOT:
        return ERROR_DISK_FULL;
    case EXDEV:
        return ERROR_NOT_SAME_DEVICE;
    case EBUSY:
    case ETXTBSY:
        return ERROR_SHARING_VIOLATION;
    case ENAMETOOLONG:
        return ERROR_FILENAME_EXCED_RANGE;
    case EMFILE:
    case ENFILE:
        return ERROR_TOO_MANY_OPEN_FILES;
    case EBADF:
        return ERROR_INVALID_HANDLE;
    case EINVAL:
        return ERROR_INVALID_PARAMETER;
    case ENOMEM:
        return ERROR_NOT_ENOUGH_MEMORY;
    case EIO:
        return ERROR_IO_DEVICE;
    default:
        return ERROR_GEN_FAILURE;
    }
}

/* The Win32 error of a libc call that returns 0 on success and -1 with errno on failure. */
static DWORD check(int rc, const char *path)
{
    return rc == 0 ? 0 : win32_error(errno, path);
}

/* ---- strings and paths ---- */

/* UTF-16 (surrogate pairs joined) to a new UTF-8 string. */
static char *utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w != NULL && w[n] != 0)
        n++;
    char *s = malloc(3 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00u);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = '\0';
    return s;
}

/* UTF-8 to UTF-16 in out, cut to fit cap units with the terminating zero; returns the length. */
static size_t utf16(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p != 0 && n + 1 < cap) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more > 0)
            c &= 0x3Fu >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3Fu);
        if (c >= 0x10000) {
            if (n + 2 >= cap)
                break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | c >> 10);
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return n;
}

/* Turns a Windows-form path into this machine's form, in place: "\\?\C:\a\b" becomes "/a/b". */
static char *unix_form(char *path)
{
    char *p = path;
    if (strncmp(p, "\\\\?\\", 4) == 0)
        p += 4;
    BOOL drive = isalpha((unsigned char)p[0]) && p[1] == ':';
    if (drive)
        p += 2;
    memmove(path, p, strlen(p) + 1);
    for (p = path; *p != '\0'; p++) {
        if (*p == '\\')
            *p = '/';
    }
    if (drive && path[0] == '\0')
        strcpy(path, "/");
    return path;
}

/* This machine's form of a path passed by a CharSet.Unicode import; free it after use. */
static char *path_w(const WCHAR *path)
{
    return unix_form(utf8(path));
}

/* This machine's form of a path passed by a CharSet.Auto import (UTF-8 under Mono on Linux). */
static char *path_a(const char *path)
{
    return unix_form(strdup(path != NULL ? path : ""));
}

/* ---- file information ---- */

static FILETIME filetime(struct statx_timestamp t)
{
    /* 100-nanosecond intervals since 1601-01-01, which is 11644473600 s before 1970-01-01. */
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600u) * 10000000u + t.tv_nsec / 100;
    FILETIME ft = { (DWORD)ticks, (DWORD)(ticks >> 32) };
    return ft;
}

/* Attributes, times and size of a file as Windows reports them; st also gets the identity.
 * Windows keeps a read-only attribute, this machine the owner's write permission: a file the owner
 * may not write is read-only (directories never are, as Windows does not honour it on them). The
 * creation time is the birth time where the file system keeps one, else the status change time. */
static int file_data(int dirfd, const char *path, int flags, WIN32_FILE_ATTRIBUTE_DATA *data, struct statx *st)
{
    if (statx(dirfd, path, flags, STATX_BASIC_STATS | STATX_BTIME, st) != 0)
        return -1;
    BOOL dir = S_ISDIR(st->stx_mode);
    uint64_t size = dir ? 0 : st->stx_size;
    data->attributes = dir ? FILE_ATTRIBUTE_DIRECTORY : (st->stx_mode & S_IWUSR) ? 0 : FILE_ATTRIBUTE_READONLY;
    if (data->attributes == 0)
        data->attributes = FILE_ATTRIBUTE_NORMAL;
    data->created = filetime((st->stx_mask & STATX_BTIME) ? st->stx_btime : st->stx_ctime);
    data->accessed = filetime(st->stx_atime);
    data->written = filetime(st->stx_mtime);
    data->size_high = (DWORD)(size >> 32);
    data->size_low = (DWORD)size;
    return 0;
}

/* The descriptor behind a handle from CreateFileW. */
static int handle_fd(HANDLE handle)
{
    return (int)(intptr_t)handle;
}

BOOL GetFileAttributesExW(const WCHAR *name, int level, WIN32_FILE_ATTRIBUTE_DATA *data)
{
    if (level != 0) /* GetFileExInfoStandard is the only level */
        return result(ERROR_INVALID_PARAMETER);
    struct statx st;
    char *path = path_w(name);
    DWORD error = check(file_data(AT_FDCWD, path, 0, data, &st), path);
    free(path);
    return result(error);
}

DWORD GetFileAttributesW(const WCHAR *name)
{
    WIN32_FILE_ATTRIBUTE_DATA data;
    return GetFileAttributesExW(name, 0, &data) ? data.attributes : INVALID_FILE_ATTRIBUTES;
}

/* Sets or clears the read-only attribute (the owner's write permission) of a file; the other
 * attributes have no counterpart here and are left as they are, as is a directory. */
BOOL SetFileAttributesW(const WCHAR *name, DWORD attributes)
{
    struct stat st;
    char *path = path_w(name);
    DWORD error = check(stat(path, &st), path);
    if (error == 0 && !S_ISDIR(st.st_mode)) {
        mode_t mode = (attributes & FILE_ATTRIBUTE_READONLY) ? st.st_mode & ~(mode_t)(S_IWUSR | S_IWGRP | S_IWOTH)
                                                             : st.st_mode | S_IWUSR;
        error = check(chmod(path, mode & 07777), path);
    }
    free(path);
    return result(error);
}

BOOL GetFileTime(HANDLE file, FILETIME *created, FILETIME *accessed, FILETIME *written)
{
    WIN32_FILE_ATTRIBUTE_DATA data;
    struct statx st;
    DWORD error = check(file_data(handle_fd(file), "", AT_EMPTY_PATH, &data, &st), NULL);
    if (error == 0) {
        if (created != NULL)
            *created = data.created;
        if (accessed != NULL)
            *accessed = data.accessed;
        if (written != NULL)
            *written = data.written;
    }
    return result(error);
}

/* The volume serial number is the device number and the file index the inode number. */
BOOL GetFileInformationByHandle(HANDLE file, BY_HANDLE_FILE_INFORMATION *info)
{
    WIN32_FILE_ATTRIBUTE_DATA data;
    struct statx st;
    DWORD error = check(file_data(handle_fd(file), "", AT_EMPTY_PATH, &data, &st), NULL);
    if (error == 0) {
        info->attributes = data.attributes;
        info->created = data.created;
        info->accessed = data.accessed;
        info->written = data.written;
        info->volume_serial = (DWORD)makedev(st.stx_dev_major, st.stx_dev_minor);
        info->size_high = data.size_high;
        info->size_low = data.size_low;
        info->links = st.stx_nlink;
        info->index_high = (DWORD)(st.stx_ino >> 32);
        info->index_low = (DWORD)st.stx_ino;
    }
    return result(error);
}

/* ---- files: open and close through Mono ---- */

static MonoMethod *monoio_open, *monoio_close;
static pthread_once_t monoio_once = PTHREAD_ONCE_INIT;

static void find_monoio(void)
{
    MonoClass *monoio = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    if (monoio == NULL)
        return;
    MonoMethodDesc *open = mono_method_desc_new(
        ":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)",
        1);
    monoio_open = mono_method_desc_search_in_class(open, monoio);
    mono_method_desc_free(open);
    monoio_close = mono_class_get_method_from_name(monoio, "Close", 2);
}

/* Calls MonoIO.Open or MonoIO.Close with args, whose last one is the MonoIOError (a Win32 code);
 * returns the boxed result, or NULL with *error set. */
static MonoObject *call_monoio(MonoMethod **method, void **args, int32_t *error)
{
    pthread_once(&monoio_once, find_monoio);
    if (*method == NULL) {
        *error = ERROR_CALL_NOT_IMPLEMENTED;
        return NULL;
    }
    MonoObject *exception = NULL;
    MonoObject *answer = mono_runtime_invoke(*method, NULL, args, &exception);
    if (exception != NULL) {
        *error = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return answer;
}

BOOL CloseHandle(HANDLE handle)
{
    int32_t error = 0;
    void *args[] = { &handle, &error };
    MonoObject *answer = call_monoio(&monoio_close, args, &error);
    return result(answer != NULL && *(MonoBoolean *)mono_object_unbox(answer) ? 0 : (DWORD)error);
}

/* Windows writes an unbuffered (FILE_FLAG_NO_BUFFERING) or write-through file straight to the disk.
 * O_DIRECT would ask for sector-aligned memory, which managed buffers are not, so such a file gets
 * O_DSYNC instead: every write reaches the disk before it returns; reads still go through the page
 * cache. Mono's open has no such flag, so the descriptor Mono opened is replaced, under the same
 * number, by one opened on the same file with it. */
static int write_synchronously(int fd)
{
    char self[32];
    snprintf(self, sizeof self, "/proc/self/fd/%d", fd);
    int sync = open(self, (fcntl(fd, F_GETFL) & (O_ACCMODE | O_APPEND)) | O_DSYNC);
    if (sync < 0)
        return -1;
    int rc = dup2(sync, fd) == fd ? 0 : -1;
    close(sync);
    return rc;
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags,
                   HANDLE template_file)
{
    (void)share;
    (void)security;
    (void)template_file;
    /* CREATE_NEW .. TRUNCATE_EXISTING have the values of System.IO.FileMode; GENERIC_READ/WRITE become
     * FileAccess.Read (1) and Write (2). Mono creates and truncates, and reports errors as Win32 codes.
     * Mono refuses an open that the share mode of the file's first open handle forbids, which holds
     * for this open too (ERROR_SHARING_VIOLATION). But Mono's FileStream does not close a handle it is
     * given (only the handle's finalizer does), where the code closes a stream and opens the file
     * again at once (NoOSBufferingFileStream.Flush); so this handle is entered as sharing everything,
     * and the share mode asked for is not kept (Linux has no share modes between processes either). */
    char *path = path_w(name);
    int32_t mode = (int32_t)disposition, file_share = 7; /* FileShare.ReadWrite | Delete */
    int32_t file_access = ((access & GENERIC_READ) ? 1 : 0) | ((access & GENERIC_WRITE) ? 2 : 0);
    int32_t options = (int32_t)(flags & FILE_FLAG_SEQUENTIAL_SCAN), error = 0;
    void *args[] = { mono_string_new(mono_domain_get(), path), &mode, &file_access, &file_share, &options, &error };
    MonoObject *answer = call_monoio(&monoio_open, args, &error);
    HANDLE handle = answer != NULL ? *(HANDLE *)mono_object_unbox(answer) : INVALID_HANDLE_VALUE;
    if (handle != INVALID_HANDLE_VALUE && (flags & (FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH)) &&
        (access & GENERIC_WRITE) && write_synchronously(handle_fd(handle)) != 0) {
        error = (int32_t)win32_error(errno, path);
        CloseHandle(handle);
        handle = INVALID_HANDLE_VALUE;
    }
    free(path);
    result(handle != INVALID_HANDLE_VALUE ? 0 : error != 0 ? (DWORD)error : ERROR_GEN_FAILURE);
    return handle;
}

/* ---- files: copy, move, delete ---- */

/* Copies the data of from to to in 1 MiB chunks, calling progress (unless NULL) after each chunk and
 * stopping when *cancel turns nonzero or progress answers neither PROGRESS_CONTINUE nor
 * PROGRESS_QUIET. */
static DWORD copy_data(int from, int to, int64_t total, PROGRESS_ROUTINE progress, void *data, int *cancel)
{
    enum { CHUNK = 1 << 20 };
    char *buffer = malloc(CHUNK);
    int64_t done = 0;
    DWORD error = 0;
    for (;;) {
        ssize_t got = read(from, buffer, CHUNK);
        if (got <= 0) {
            error = got == 0 ? 0 : win32_error(errno, NULL);
            break;
        }
        for (ssize_t put = 0, n; put < got; put += n) {
            if ((n = write(to, buffer + put, (size_t)(got - put))) < 0) {
                error = win32_error(errno, NULL);
                break;
            }
        }
        done += got;
        if (error == 0 && cancel != NULL && *cancel != 0)
            error = ERROR_REQUEST_ABORTED;
        if (error == 0 && progress != NULL) {
            DWORD answer = progress(total, done, total, done, 1, CALLBACK_CHUNK_FINISHED, NULL, NULL, data);
            if (answer == PROGRESS_QUIET)
                progress = NULL;
            else if (answer != PROGRESS_CONTINUE)
                error = ERROR_REQUEST_ABORTED;
        }
        if (error != 0)
            break;
    }
    free(buffer);
    return error;
}

/* As on Windows the copy keeps the read-only attribute and the last write time, and a destination left
 * half written is deleted. COPY_FILE_NO_BUFFERING: the data is on the disk before the call returns. */
BOOL CopyFileExW(const WCHAR *existing, const WCHAR *new_name, PROGRESS_ROUTINE progress, void *data, int *cancel,
                 DWORD flags)
{
    char *from_path = path_w(existing), *to_path = path_w(new_name);
    struct stat st, old;
    int from = open(from_path, O_RDONLY | O_CLOEXEC), to = -1;
    DWORD error = from < 0 ? win32_error(errno, from_path) : check(fstat(from, &st), from_path);
    if (error == 0 && stat(to_path, &old) == 0 && old.st_dev == st.st_dev && old.st_ino == st.st_ino)
        error = ERROR_SHARING_VIOLATION; /* a copy onto itself, which the source's open share forbids */
    if (error == 0) {
        int excl = (flags & COPY_FILE_FAIL_IF_EXISTS) ? O_EXCL : 0;
        to = open(to_path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC | excl, st.st_mode & 0777);
        error = to >= 0 ? 0 : errno == EEXIST ? ERROR_FILE_EXISTS : win32_error(errno, to_path);
    }
    if (error == 0)
        error = copy_data(from, to, st.st_size, progress, data, cancel);
    if (error == 0) {
        struct timespec times[2] = { { 0, UTIME_OMIT }, st.st_mtim };
        error = check(fchmod(to, st.st_mode & 07777) != 0 || futimens(to, times) != 0 ? -1 : 0, to_path);
    }
    if (error == 0 && (flags & COPY_FILE_NO_BUFFERING))
        error = check(fdatasync(to), to_path);
    if (to >= 0 && close(to) != 0 && error == 0)
        error = win32_error(errno, to_path);
    if (to >= 0 && error != 0)
        unlink(to_path);
    if (from >= 0)
        close(from);
    free(from_path);
    free(to_path);
    return result(error);
}

/* Makes a rename in the directory of path durable. */
static int sync_directory_of(const char *path)
{
    char *dir = parent_of(path);
    int fd = open(dir, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    int rc = fd >= 0 && fsync(fd) == 0 ? 0 : -1;
    if (fd >= 0)
        close(fd);
    free(dir);
    return rc;
}

/* A rename. The code never passes MOVEFILE_COPY_ALLOWED, so, as on Windows, a move to another volume
 * fails with ERROR_NOT_SAME_DEVICE and the progress routine is never called. Without
 * MOVEFILE_REPLACE_EXISTING an existing destination is ERROR_ALREADY_EXISTS; MOVEFILE_WRITE_THROUGH
 * returns once the rename is on the disk. */
BOOL MoveFileWithProgressA(const char *existing, const char *new_name, PROGRESS_ROUTINE progress, void *data,
                           DWORD flags)
{
    (void)progress;
    (void)data;
    char *from = path_a(existing), *to = path_a(new_name);
    struct stat st;
    DWORD error = 0;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &st) == 0)
        error = ERROR_ALREADY_EXISTS;
    if (error == 0 && rename(from, to) != 0) {
        int err = errno; /* a missing directory on the way to the destination is the destination's */
        error = win32_error(err, err == ENOENT && lstat(from, &st) == 0 ? to : from);
    }
    if (error == 0 && (flags & MOVEFILE_WRITE_THROUGH))
        error = check(sync_directory_of(to) != 0 || sync_directory_of(from) != 0 ? -1 : 0, to);
    free(from);
    free(to);
    return result(error);
}

/* unlink does not look at the file's own permissions; Windows refuses to delete a read-only file. */
BOOL DeleteFileW(const WCHAR *name)
{
    struct stat st;
    char *path = path_w(name);
    DWORD error = check(lstat(path, &st), path);
    if (error == 0 && S_ISREG(st.st_mode) && !(st.st_mode & S_IWUSR))
        error = ERROR_ACCESS_DENIED;
    if (error == 0)
        error = check(unlink(path), path);
    free(path);
    return result(error);
}

/* ---- directories ---- */

BOOL CreateDirectoryW(const WCHAR *name, void *security)
{
    (void)security;
    char *path = path_w(name);
    DWORD error = check(mkdir(path, 0777), path);
    free(path);
    return result(error);
}

BOOL RemoveDirectoryW(const WCHAR *name)
{
    char *path = path_w(name);
    DWORD error = check(rmdir(path), path);
    free(path);
    return result(error == ERROR_ALREADY_EXISTS ? ERROR_DIR_NOT_EMPTY : error);
}

/* The current directory, in this machine's form. */
DWORD GetCurrentDirectoryW(DWORD length, WCHAR *buffer)
{
    char *cwd = getcwd(NULL, 0);
    if (cwd == NULL) {
        result(win32_error(errno, NULL));
        return 0;
    }
    WCHAR *whole = malloc((strlen(cwd) + 1) * sizeof(WCHAR));
    DWORD n = (DWORD)utf16(cwd, whole, strlen(cwd) + 1);
    if (n < length)
        memcpy(buffer, whole, (n + 1) * sizeof(WCHAR));
    free(whole);
    free(cwd);
    result(0);
    return n < length ? n : n + 1; /* when it does not fit, the size wanted with the terminating zero */
}

BOOL SetCurrentDirectoryW(const WCHAR *name)
{
    char *path = path_w(name);
    DWORD error = check(chdir(path), path);
    free(path);
    return result(error);
}

/* Clusters are the file system's fragments, counted in 512-byte sectors; the free clusters are those
 * the caller may use. Counts past 32 bits are cut to the largest. */
BOOL GetDiskFreeSpaceA(const char *root, DWORD *sectors_per_cluster, DWORD *bytes_per_sector, DWORD *free_clusters,
                       DWORD *total_clusters)
{
    struct statvfs vfs;
    char *path = path_a(root != NULL ? root : ".");
    DWORD error = check(statvfs(path, &vfs), path);
    free(path);
    if (error == 0) {
        DWORD sector = vfs.f_frsize < 512 ? (DWORD)vfs.f_frsize : 512;
        *bytes_per_sector = sector;
        *sectors_per_cluster = (DWORD)(vfs.f_frsize / sector);
        *free_clusters = vfs.f_bavail > UINT32_MAX ? UINT32_MAX : (DWORD)vfs.f_bavail;
        *total_clusters = vfs.f_blocks > UINT32_MAX ? UINT32_MAX : (DWORD)vfs.f_blocks;
    }
    return result(error);
}

/* The type of the file system that holds path: that of the longest mount point above it. */
static void mount_type(const char *path, char *type, size_t cap)
{
    char full[PATH_MAX];
    size_t best = 0;
    snprintf(type, cap, "%s", "");
    if (realpath(path, full) == NULL)
        return;
    FILE *mounts = setmntent("/proc/self/mounts", "r");
    if (mounts == NULL)
        return;
    struct mntent *m;
    while ((m = getmntent(mounts)) != NULL) {
        size_t n = strlen(m->mnt_dir);
        BOOL above = strncmp(full, m->mnt_dir, n) == 0 && (full[n] == '/' || full[n] == '\0' || n == 1);
        if (above && n >= best) {
            best = n;
            snprintf(type, cap, "%s", m->mnt_type);
        }
    }
    endmntent(mounts);
}

/* The volume's serial number is the low half of its file system id; its file system name is the
 * type of the mount that holds it. Volumes have no label here. */
BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *label, DWORD label_size, DWORD *serial, DWORD *max_component,
                           DWORD *flags, WCHAR *file_system, DWORD file_system_size)
{
    struct statvfs vfs;
    char *path = path_w(root);
    DWORD error = check(statvfs(path, &vfs), path);
    if (error == 0) {
        char type[64];
        mount_type(path, type, sizeof type);
        if (label != NULL && label_size > 0)
            label[0] = 0;
        *serial = (DWORD)vfs.f_fsid;
        *max_component = (DWORD)vfs.f_namemax;
        *flags = 0;
        if (file_system != NULL && file_system_size > 0)
            utf16(type, file_system, file_system_size);
    }
    free(path);
    return result(error);
}

/* ---- FindFirstFile / FindNextFile ---- */

/* Windows wildcards: '*' any run of characters, '?' one character; letters match either case. */
static BOOL match(const char *pattern, const char *name)
{
    for (; *pattern != '\0'; pattern++, name++) {
        if (*pattern == '*') {
            for (;; name++) {
                if (match(pattern + 1, name))
                    return 1;
                if (*name == '\0')
                    return 0;
            }
        }
        if (*name == '\0')
            return 0;
        if (*pattern == '?') {
            while (((unsigned char)name[1] & 0xC0) == 0x80) /* the rest of a UTF-8 character */
                name++;
        } else if (tolower((unsigned char)*pattern) != tolower((unsigned char)*name)) {
            return 0;
        }
    }
    return *name == '\0';
}

/* Reads on to the next name that matches and fills data for it. As on Windows, a pattern ending in
 * ".*" also matches names without that extension, so "*.*" matches every name. */
static BOOL find_next(struct search *search, WIN32_FIND_DATAW *data)
{
    for (;;) {
        errno = 0;
        struct dirent *entry = readdir(search->dir);
        if (entry == NULL)
            return result(errno != 0 ? win32_error(errno, NULL) : ERROR_NO_MORE_FILES);
        if (!match(search->pattern, entry->d_name) && (search->stem == NULL || !match(search->stem, entry->d_name)))
            continue;
        /* A name gone since it was read is skipped; a link that leads nowhere is listed as itself. */
        WIN32_FILE_ATTRIBUTE_DATA file;
        struct statx st;
        int fd = dirfd(search->dir);
        if (file_data(fd, entry->d_name, 0, &file, &st) != 0 &&
            file_data(fd, entry->d_name, AT_SYMLINK_NOFOLLOW, &file, &st) != 0)
            continue;
        memset(data, 0, sizeof *data);
        data->attributes = file.attributes;
        data->created = file.created;
        data->accessed = file.accessed;
        data->written = file.written;
        data->size_high = file.size_high;
        data->size_low = file.size_low;
        utf16(entry->d_name, data->name, sizeof data->name / sizeof data->name[0]);
        return result(0);
    }
}

static void end_search(struct search *search)
{
    if (search->dir != NULL)
        closedir(search->dir);
    free(search->pattern);
    free(search->stem);
    free(search);
}

BOOL FindClose(HANDLE handle)
{
    if (handle == NULL || handle == INVALID_HANDLE_VALUE)
        return result(ERROR_INVALID_HANDLE);
    end_search(handle);
    return result(0);
}

/* name is a directory and a pattern for the last part, as "\\?\C:\dir\*.txt". */
HANDLE FindFirstFileW(const WCHAR *name, WIN32_FIND_DATAW *data)
{
    char *path = path_w(name), *slash = strrchr(path, '/'), *dir = parent_of(path);
    struct search *search = calloc(1, sizeof *search);
    search->pattern = strdup(slash != NULL ? slash + 1 : path);
    size_t n = strlen(search->pattern);
    if (n >= 2 && strcmp(search->pattern + n - 2, ".*") == 0)
        search->stem = strndup(search->pattern, n - 2);
    search->dir = opendir(dir);
    DWORD error = search->dir != NULL ? 0 : errno == ENOENT ? ERROR_PATH_NOT_FOUND : win32_error(errno, dir);
    if (error == 0 && !find_next(search, data))
        error = errno == ERROR_NO_MORE_FILES ? ERROR_FILE_NOT_FOUND : (DWORD)errno;
    free(dir);
    free(path);
    if (error == 0)
        return search;
    end_search(search);
    result(error);
    return INVALID_HANDLE_VALUE;
}

BOOL FindNextFileW(HANDLE handle, WIN32_FIND_DATAW *data)
{
    if (handle == NULL || handle == INVALID_HANDLE_VALUE)
        return result(ERROR_INVALID_HANDLE);
    return find_next(handle, data);
}

/* ---- thread priority (PriorityIO) ---- */

HANDLE GetCurrentThread(void)
{
    result(0);
    return CURRENT_THREAD;
}

/* The calling thread's priority level from its nice value: 0 (THREAD_PRIORITY_NORMAL) at nice 0, down
 * to -2 and up to 2 in steps of 5. Background mode is not a priority level, as on Windows. */
int GetThreadPriority(HANDLE thread)
{
    if (thread != CURRENT_THREAD) {
        result(ERROR_INVALID_HANDLE);
        return THREAD_PRIORITY_ERROR_RETURN;
    }
    errno = 0;
    int niceness = getpriority(PRIO_PROCESS, 0); /* 0: the calling thread on Linux */
    if (niceness == -1 && errno != 0) {
        result(win32_error(errno, NULL));
        return THREAD_PRIORITY_ERROR_RETURN;
    }
    int level = -niceness / 5;
    result(0);
    return level > 2 ? 2 : level < -2 ? -2 : level;
}

/* Only the background modes the code asks for: THREAD_MODE_BACKGROUND_BEGIN puts the calling thread's
 * disk I/O in the idle class, THREAD_MODE_BACKGROUND_END gives it back its default class. */
BOOL SetThreadPriority(HANDLE thread, int priority)
{
    if (thread != CURRENT_THREAD)
        return result(ERROR_INVALID_HANDLE);
    if (priority != THREAD_MODE_BACKGROUND_BEGIN && priority != THREAD_MODE_BACKGROUND_END)
        return result(ERROR_INVALID_PARAMETER);
    long now = syscall(SYS_ioprio_get, IOPRIO_WHO_PROCESS, 0);
    if (now < 0)
        return result(win32_error(errno, NULL));
    BOOL background = IOPRIO_PRIO_CLASS(now) == IOPRIO_CLASS_IDLE;
    if (priority == THREAD_MODE_BACKGROUND_BEGIN && background)
        return result(ERROR_THREAD_MODE_ALREADY_BACKGROUND);
    if (priority == THREAD_MODE_BACKGROUND_END && !background)
        return result(ERROR_THREAD_MODE_NOT_BACKGROUND);
    int set = priority == THREAD_MODE_BACKGROUND_BEGIN ? IOPRIO_PRIO_VALUE(IOPRIO_CLASS_IDLE, 0)
                                                      : IOPRIO_PRIO_VALUE(IOPRIO_CLASS_NONE, 0);
    return result(check((int)syscall(SYS_ioprio_set, IOPRIO_WHO_PROCESS, 0, set), NULL));
}

/* SYSTEMTIME as SyncTimeWithServer (011) lays it out. */
typedef struct { int16_t year, month, day_of_week, day, hour, minute, second, milliseconds; } SYSTEMTIME;

/* This machine's clock, in UTC. */
void GetSystemTime(SYSTEMTIME *st)
{
    struct timespec now;
    struct tm utc;
    clock_gettime(CLOCK_REALTIME, &now);
    gmtime_r(&now.tv_sec, &utc);
    st->year = (int16_t)(utc.tm_year + 1900);
    st->month = (int16_t)(utc.tm_mon + 1);
    st->day_of_week = (int16_t)utc.tm_wday;
    st->day = (int16_t)utc.tm_mday;
    st->hour = (int16_t)utc.tm_hour;
    st->minute = (int16_t)utc.tm_min;
    st->second = (int16_t)utc.tm_sec;
    st->milliseconds = (int16_t)(now.tv_nsec / 1000000);
}

/* Never changes this machine's clock: answers as Windows does for a process without the right to set
 * the system time (ERROR_PRIVILEGE_NOT_HELD), after checking the time given as Windows would. */
#define ERROR_PRIVILEGE_NOT_HELD 1314
BOOL SetSystemTime(const SYSTEMTIME *st)
{
    if (st == NULL || st->month < 1 || st->month > 12 || st->day < 1 || st->day > 31 || st->hour < 0 ||
        st->hour > 23 || st->minute < 0 || st->minute > 59 || st->second < 0 || st->second > 59 ||
        st->milliseconds < 0 || st->milliseconds > 999)
        return result(ERROR_INVALID_PARAMETER);
    return result(ERROR_PRIVILEGE_NOT_HELD);
}
