/* Stand-in for the Windows DLL shlwapi: PathFindOnPath only, for Mono off Windows. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_PATH 260

/* Looks for the name in the extra folders, then in the PATH folders; on success the full path
   replaces the name in the buffer (MAX_PATH characters) and the result is nonzero. */
int PathFindOnPath(char *file, const char **other_dirs)
{
    char candidate[MAX_PATH];
    const char *path, *start, *end;

    if (!file || !*file)
        return 0;
    if (strchr(file, '/'))
        return access(file, F_OK) == 0;
    for (; other_dirs && *other_dirs; other_dirs++) {
        if ((size_t)snprintf(candidate, sizeof candidate, "%s/%s", *other_dirs, file) < sizeof candidate &&
            access(candidate, F_OK) == 0) {
            strcpy(file, candidate);
            return 1;
        }
    }
    path = getenv("PATH");
    for (start = path; start && *start; start = *end ? end + 1 : end) {
        end = strchr(start, ':');
        if (!end)
            end = start + strlen(start);
        if (end > start &&
            (size_t)snprintf(candidate, sizeof candidate, "%.*s/%s", (int)(end - start), start, file) < sizeof candidate &&
            access(candidate, F_OK) == 0) {
            strcpy(file, candidate);
            return 1;
        }
    }
    return 0;
}
