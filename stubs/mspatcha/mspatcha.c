/* Stand-in for the Windows delta-patch DLL (mspatcha.dll, built as libmspatcha.so): its
 * ApplyPatchToFileW hands the patch to Debian's xdelta3 ("xdelta3 -d -f -s OLD PATCH NEW"), so the
 * update's delta files are xdelta3 patches. The apply flags are not used. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

/* A UTF-16 path as UTF-8, with backslashes mapped to slashes; NULL where it can't be converted. */
static char *to_unix_path(const uint16_t *wide)
{
    size_t len = 0, i, o = 0;
    char *out;

    if (wide == NULL)
        return NULL;
    while (wide[len] != 0)
        len++;
    out = malloc(len * 3 + 1);
    if (out == NULL)
        return NULL;

    for (i = 0; i < len; i++)
    {
        uint32_t c = wide[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < len && wide[i + 1] >= 0xDC00 && wide[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (wide[i + 1] - 0xDC00);
            i++;
        }
        else if (c >= 0xD800 && c <= 0xDFFF)
        {
            free(out);
            return NULL;
        }

        if (c == '\\')
            c = '/';
        if (c < 0x80)
        {
            out[o++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = '\0';
    return out;
}

/* Nonzero where xdelta3 wrote newFile from oldFile and patchFile. */
int ApplyPatchToFileW(const uint16_t *patchFile, const uint16_t *oldFile, const uint16_t *newFile, uint32_t flags)
{
    char *patch = to_unix_path(patchFile);
    char *old = to_unix_path(oldFile);
    char *target = to_unix_path(newFile);
    int ok = 0;
    (void)flags;

    if (patch != NULL && old != NULL && target != NULL)
    {
        pid_t pid = fork();
        if (pid == 0)
        {
            char *argv[] = { "xdelta3", "-d", "-f", "-s", old, patch, target, NULL };
            execvp(argv[0], argv);
            _exit(127);
        }
        if (pid > 0)
        {
            int status;
            pid_t r;
            do
            {
                r = waitpid(pid, &status, 0);
            } while (r < 0 && errno == EINTR);
            ok = r == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0;
        }
    }

    free(patch);
    free(old);
    free(target);
    return ok;
}
