/*
 * STAND-IN for the Steam client's steam_api64.dll: the flat functions the launcher imports, and
 * SetDllDirectoryW, which the launcher imports from kernel32 (the library is preloaded, so that
 * import resolves here). Init succeeds only while a process named steam runs. A Workshop item
 * asked for with DownloadItem downloads one at a time, a step for each RunCallbacks, and lands as
 * <library>/steamapps/workshop/content/221100/<id>/addons/<id>.pbo, where <library> is the Steam
 * library whose steamapps/common/DayZ folder holds this file. GetItemState and
 * GetItemDownloadInfo report the flags and the bytes so far.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_ITEMS 256
#define DOWNLOAD_STEPS 6
#define ITEM_BYTES (48ull * 1024 * 1024)
#define STATE_SUBSCRIBED 1
#define STATE_INSTALLED 4
#define STATE_DOWNLOADING 16
#define STATE_DOWNLOAD_PENDING 32

typedef struct {
    uint64_t id;
    bool subscribed;
    bool queued;
    int steps;
} item_t;

static item_t items[MAX_ITEMS];
static int item_count;
static bool initialized;
static char library[4096];
static int ugc;

static void find_library(void) {
    Dl_info info;
    if (!dladdr((void *)find_library, &info) || !info.dli_fname) return;
    snprintf(library, sizeof library, "%s", info.dli_fname);
    /* <library>/steamapps/common/DayZ/steam_api64.dll: four parts up. */
    for (int i = 0; i < 4; i++) {
        char *slash = strrchr(library, '/');
        if (slash) *slash = 0;
    }
}

static bool steam_running(void) {
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    bool found = false;
    if (!proc) return false;
    while (!found && (entry = readdir(proc)) != NULL) {
        char path[300], name[64] = "";
        snprintf(path, sizeof path, "/proc/%s/comm", entry->d_name);
        FILE *comm = fopen(path, "r");
        if (!comm) continue;
        if (fgets(name, sizeof name, comm)) found = strcmp(name, "steam\n") == 0;
        fclose(comm);
    }
    closedir(proc);
    return found;
}

static void item_folder(uint64_t id, char *path, size_t size) {
    snprintf(path, size, "%s/steamapps/workshop/content/221100/%llu/addons", library, (unsigned long long)id);
}

static bool installed(uint64_t id) {
    char path[4400];
    struct stat st;
    item_folder(id, path, sizeof path);
    size_t length = strlen(path);
    snprintf(path + length, sizeof path - length, "/%llu.pbo", (unsigned long long)id);
    return stat(path, &st) == 0;
}

static void make_dirs(char *path) {
    for (char *p = path + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        mkdir(path, 0755);
        *p = '/';
    }
    mkdir(path, 0755);
}

static void finish(item_t *item) {
    char path[4400];
    item_folder(item->id, path, sizeof path);
    make_dirs(path);
    size_t length = strlen(path);
    snprintf(path + length, sizeof path - length, "/%llu.pbo", (unsigned long long)item->id);
    FILE *pbo = fopen(path, "wb");
    if (pbo) {
        fprintf(pbo, "Workshop item %llu (Steam stand-in)\n", (unsigned long long)item->id);
        fclose(pbo);
    }
    item->queued = false;
}

static item_t *find_item(uint64_t id, bool add) {
    for (int i = 0; i < item_count; i++)
        if (items[i].id == id) return &items[i];
    if (!add || item_count == MAX_ITEMS) return NULL;
    items[item_count].id = id;
    return &items[item_count++];
}

bool SteamAPI_Init(void) {
    find_library();
    initialized = library[0] != 0 && getenv("SteamAppId") != NULL && steam_running();
    return initialized;
}

void SteamAPI_Shutdown(void) { initialized = false; }

/* Moves the first queued download one step on. */
void SteamAPI_RunCallbacks(void) {
    for (int i = 0; i < item_count; i++) {
        if (!items[i].queued) continue;
        if (++items[i].steps >= DOWNLOAD_STEPS) finish(&items[i]);
        return;
    }
}

void *SteamAPI_SteamUGC_v017(void) { return initialized ? &ugc : NULL; }

uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id) {
    item_t *item = find_item(id, true);
    if (!self || !item) return 0;
    item->subscribed = true;
    return id;
}

bool SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, bool high_priority) {
    item_t *item = find_item(id, true);
    (void)high_priority;
    if (!self || !item) return false;
    if (!installed(id) && !item->queued) {
        item->queued = true;
        item->steps = 0;
    }
    return true;
}

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id) {
    item_t *item = find_item(id, false);
    uint32_t state = 0;
    if (!self) return 0;
    if (installed(id)) state |= STATE_INSTALLED | STATE_SUBSCRIBED;
    if (item && item->subscribed) state |= STATE_SUBSCRIBED;
    if (item && item->queued) state |= item->steps > 0 ? STATE_DOWNLOADING : STATE_DOWNLOAD_PENDING;
    return state;
}

bool SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *downloaded, uint64_t *total) {
    item_t *item = find_item(id, false);
    if (!self || !item || !item->queued || item->steps == 0) return false;
    *total = ITEM_BYTES;
    *downloaded = ITEM_BYTES * (uint64_t)item->steps / DOWNLOAD_STEPS;
    return true;
}

/* The library search path is LD_LIBRARY_PATH here, set before the launcher starts. */
int SetDllDirectoryW(const void *path) {
    (void)path;
    return 1;
}
