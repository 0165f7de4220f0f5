/* Stand-in for the three shell32.dll calls that src/SyncWindow.cs and src/KnownFolders.cs import,
 * for running OneStopSync.exe under Mono on Linux. SHChangeNotify has no shell to tell and does
 * nothing. Known folder paths are kept in the plain file ~/.onestop-knownfolders, one
 * "<folder id><TAB><path>" line each; an id with no line is at its default, the user profile plus
 * Downloads or Documents. Built by the Makefile as libshell32.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

#define NOT_FOUND ((int32_t)0x80070002)
#define FAILED ((int32_t)0x80004005)

static const struct { const char *id, *name; } folders[] = {
    { "374DE290-123F-4565-9164-39C4925E467B", "Downloads" },
    { "FDD39AD0-238F-46AF-ADB4-6C85480369C7", "Documents" },
};

void SHChangeNotify(uint32_t id, uint32_t flags, void *item1, void *item2) { }

static void format(const uint8_t *g, char *out)
{
    sprintf(out, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", *(uint32_t *)g, *(uint16_t *)(g + 4),
        *(uint16_t *)(g + 6), g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

static void store(char *out, size_t cap)
{
    snprintf(out, cap, "%s/.onestop-knownfolders", getenv("HOME"));
}

int32_t SHGetKnownFolderPath(const uint8_t *guid, uint32_t flags, void *token, uint16_t **path)
{
    char id[40], file[4096], line[8192], found[8192] = "";
    format(guid, id);
    store(file, sizeof file);
    FILE *f = fopen(file, "r");
    while (f && fgets(line, sizeof line, f))
        if (!strncmp(line, id, 36) && line[36] == '\t') { line[strcspn(line, "\n")] = 0; strcpy(found, line + 37); }
    if (f) fclose(f);
    for (size_t i = 0; !*found && i < sizeof folders / sizeof *folders; i++)
        if (!strcmp(id, folders[i].id)) snprintf(found, sizeof found, "%s/%s", getenv("HOME"), folders[i].name);
    if (!*found) return NOT_FOUND;
    // Mono's FreeCoTaskMem is free(), so the caller's free matches this malloc.
    uint16_t *out = malloc((strlen(found) + 1) * 2);
    widen(found, out, strlen(found) + 1);
    *path = out;
    return 0;
}

int32_t SHSetKnownFolderPath(const uint8_t *guid, uint32_t flags, void *token, const uint16_t *path)
{
    char id[40], file[4096], temp[4200], line[8192], value[8192];
    format(guid, id);
    narrow(path, value, sizeof value);
    store(file, sizeof file);
    snprintf(temp, sizeof temp, "%s.tmp", file);
    FILE *in = fopen(file, "r"), *out = fopen(temp, "w");
    if (!out) { if (in) fclose(in); return FAILED; }
    while (in && fgets(line, sizeof line, in)) if (strncmp(line, id, 36)) fputs(line, out);
    if (in) fclose(in);
    fprintf(out, "%s\t%s\n", id, value);
    fclose(out);
    return rename(temp, file) ? FAILED : 0;
}
