/* Stand-in for the three kernel32.dll calls that Uninstall.cs makes, for Mono on Linux, where
   a process's image is read from /proc. A handle is the process id. */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* Zero where /proc/<id> does not exist. */
intptr_t OpenProcess(unsigned desired_access, int inherit, int id) {
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", id);
    return id > 0 && access(path, F_OK) == 0 ? id : 0;
}

/* Writes the target of /proc/<id>/exe as UTF-16 into image, which holds *size characters, and
   sets *size to its length; fails where it does not fit with its terminating zero. */
int QueryFullProcessImageName(intptr_t handle, int flags, uint16_t *image, int *size) {
    char path[32], target[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%ld/exe", (long)handle);
    ssize_t length = readlink(path, target, sizeof target);
    if (length < 0 || *size < 1) return 0;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    if (utf16 == (iconv_t)-1) return 0;
    char *in = target, *out = (char *)image;
    size_t in_left = length, out_left = (*size - 1) * sizeof *image;
    size_t result = iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    if (result == (size_t)-1) return 0;
    *size = (uint16_t *)out - image;
    image[*size] = 0;
    return 1;
}

int CloseHandle(intptr_t handle) {
    return 1;
}
