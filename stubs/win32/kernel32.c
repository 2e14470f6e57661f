/* Stand-in for Windows' kernel32.dll on Linux: the process snapshot that GameBrowser reads, taken from
   /proc into its PROCESSENTRY32W layout (568 bytes: id at 8, parent id at 32, UTF-16 name at 44).
   Built as libkernel32.so and LD_PRELOADed by stubs/ecos, since Mono maps kernel32.dll to __Internal. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t id, parent; char name[64]; } Process;
typedef struct { Process *processes; int count, next; } Snapshot;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t id) {
    Snapshot *snapshot = calloc(1, sizeof *snapshot);
    DIR *proc = opendir("/proc");
    struct dirent *item;
    if (!snapshot || !proc) {
        free(snapshot);
        if (proc) closedir(proc);
        return (void *)-1;
    }
    while ((item = readdir(proc))) {
        char path[300], line[512], *end, *name;
        FILE *file;
        Process process = { (uint32_t)strtoul(item->d_name, &end, 10) };
        if (*end || !process.id) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", item->d_name);
        if (!(file = fopen(path, "r"))) continue;
        /* "pid (name) state ppid …": the name may hold spaces and parentheses. */
        if (fgets(line, sizeof line, file) && (name = strchr(line, '(')) && (end = strrchr(line, ')'))) {
            *end = 0;
            snprintf(process.name, sizeof process.name, "%s", name + 1);
            process.parent = (uint32_t)strtoul(end + 4, NULL, 10);
            Process *grown = realloc(snapshot->processes, (snapshot->count + 1) * sizeof *grown);
            if (grown) {
                snapshot->processes = grown;
                snapshot->processes[snapshot->count++] = process;
            }
        }
        fclose(file);
    }
    closedir(proc);
    return snapshot;
}

int Process32Next(Snapshot *snapshot, unsigned char *entry) {
    if (snapshot->next >= snapshot->count) return 0;
    Process *process = &snapshot->processes[snapshot->next++];
    uint16_t *exe = (uint16_t *)(entry + 44);
    memcpy(entry + 8, &process->id, 4);
    memcpy(entry + 32, &process->parent, 4);
    memset(exe, 0, 520);
    for (int i = 0; process->name[i]; i++) exe[i] = (unsigned char)process->name[i];
    return 1;
}

int Process32First(Snapshot *snapshot, unsigned char *entry) {
    snapshot->next = 0;
    return Process32Next(snapshot, entry);
}

int CloseHandle(Snapshot *snapshot) {
    free(snapshot->processes);
    free(snapshot);
    return 1;
}
