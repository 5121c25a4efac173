/* Stand-in for the kernel32.dll calls that NativeHelper imports to name a pipe client's
 * program, built as libkernel32.so for Linux. A named pipe here is a Unix socket, so the
 * client's process id comes from SO_PEERCRED; a process handle is the process id itself.
 * For a process that Mono runs, the program is the assembly it runs (the first argument
 * after mono's own options), as Windows would name a .NET program; otherwise the file
 * /proc/<pid>/exe points at. */
#define _GNU_SOURCE
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *process_id)
{
    struct ucred credentials;
    socklen_t length = sizeof credentials;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0 || credentials.pid <= 0)
        return 0;
    *process_id = (uint32_t)credentials.pid;
    return 1;
}

intptr_t OpenProcess(uint32_t desired_access, int inherit_handle, uint32_t process_id)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", process_id);
    return process_id != 0 && access(path, F_OK) == 0 ? (intptr_t)process_id : 0;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}

/* Reads the file that /proc/<pid>/<entry> links to, or holds (cmdline); returns its length. */
static ssize_t read_proc(intptr_t process, const char *entry, char *buffer, size_t size, int is_link)
{
    char path[64];
    ssize_t length;
    FILE *file;
    snprintf(path, sizeof path, "/proc/%ld/%s", (long)process, entry);
    if (is_link) {
        length = readlink(path, buffer, size - 1);
    } else {
        if ((file = fopen(path, "rb")) == NULL)
            return -1;
        length = (ssize_t)fread(buffer, 1, size - 1, file);
        fclose(file);
    }
    if (length >= 0)
        buffer[length] = 0;
    return length;
}

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, uint16_t *name, uint32_t *size)
{
    char exe[PATH_MAX], args[16384], folder[PATH_MAX], joined[2 * PATH_MAX], resolved[PATH_MAX];
    char *program = exe, *arg, *base, *in, *out;
    ssize_t length;
    size_t in_left, out_left, converted;
    iconv_t utf16;

    if (name == NULL || size == NULL || *size == 0 || read_proc(process, "exe", exe, sizeof exe, 1) <= 0)
        return 0;
    base = strrchr(exe, '/');
    if (strncmp(base ? base + 1 : exe, "mono", 4) == 0 && (length = read_proc(process, "cmdline", args, sizeof args, 0)) > 0) {
        for (arg = args + strlen(args) + 1; arg < args + length && *arg == '-'; arg += strlen(arg) + 1)
            ;
        if (arg < args + length) {
            if (*arg != '/' && read_proc(process, "cwd", folder, sizeof folder, 1) > 0) {
                snprintf(joined, sizeof joined, "%s/%s", folder, arg);
                arg = joined;
            }
            program = realpath(arg, resolved) ? resolved : arg;
        }
    }

    utf16 = iconv_open("UTF-16LE", "UTF-8");
    if (utf16 == (iconv_t)-1)
        return 0;
    in = program;
    in_left = strlen(program);
    out = (char *)name;
    out_left = (*size - 1) * sizeof(uint16_t);
    converted = iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    if (converted == (size_t)-1)
        return 0;
    *size = (uint32_t)((out - (char *)name) / sizeof(uint16_t));
    name[*size] = 0;
    return 1;
}
