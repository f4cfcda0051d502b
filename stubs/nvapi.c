/*
 * Stand-in for the NVIDIA driver that PotatoDriver reaches, built as libkernel32.so so that Mono
 * finds it for PotatoDriver's kernel32 DllImports. It is neither kernel32 nor NVAPI: LoadLibraryEx
 * knows only "nvapi64.dll", GetProcAddress gives only nvapi_QueryInterface, and that answers the
 * interface ids Change fetches, with the signatures of its delegates; any other id answers zero, as
 * a driver that lacks it. It keeps a small profile store (profiles, their applications and the
 * settings written to them) in the file named by NVAPI_STORE, default nvapi-store.txt: the session
 * loads it, save writes it, save-to-file writes a copy as the backup, and each setting written or
 * restored is also reported on standard error.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PROFILES 64
#define MAX_ITEMS 64
#define NAME 256

typedef struct { char name[NAME]; char apps[MAX_ITEMS][NAME]; int app_count; uint32_t ids[MAX_ITEMS], values[MAX_ITEMS]; int setting_count; } Profile;
static Profile profiles[MAX_PROFILES];
static int profile_count, session_open;
static const char *library_token = "nvapi64";

/* UTF-16 text from the program, narrowed to the ASCII subset the names and paths here use. */
static void narrow(const uint16_t *text, char *out)
{
    int i = 0;
    for (; text[i] && i < NAME - 1; i++) out[i] = text[i] < 128 ? (char)text[i] : '?';
    out[i] = 0;
}

static const char *store_path(void) { return getenv("NVAPI_STORE") ? getenv("NVAPI_STORE") : "nvapi-store.txt"; }

static int write_store(const char *path)
{
    FILE *file = fopen(path, "w");
    if (!file) return -1;
    for (int p = 0; p < profile_count; p++)
    {
        fprintf(file, "profile\t%s\n", profiles[p].name);
        for (int a = 0; a < profiles[p].app_count; a++) fprintf(file, "app\t%s\n", profiles[p].apps[a]);
        for (int s = 0; s < profiles[p].setting_count; s++) fprintf(file, "setting\t0x%08X\t%u\n", profiles[p].ids[s], profiles[p].values[s]);
    }
    fclose(file);
    return 0;
}

static int Initialize(void) { return 0; }
static int Unload(void) { return 0; }
static int ErrorMessage(int status, char *text) { snprintf(text, 64, "NVAPI stand-in status %d", status); return 0; }
static int CreateSession(void **session) { session_open = 1; *session = &session_open; return 0; }
static int DestroySession(void *session) { (void)session; session_open = 0; return 0; }
static int SaveSession(void *session) { (void)session; return write_store(store_path()); }
static int SaveFile(void *session, const uint16_t *path) { char narrow_path[NAME]; (void)session; narrow(path, narrow_path); return write_store(narrow_path); }

static int LoadSession(void *session)
{
    char line[NAME * 2], value[NAME];
    FILE *file = fopen(store_path(), "r");
    (void)session;
    profile_count = 0;
    if (!file) return 0;
    while (fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\n")] = 0;
        Profile *last = profile_count ? &profiles[profile_count - 1] : NULL;
        unsigned id, setting;
        if (sscanf(line, "profile\t%255[^\n]", value) == 1 && profile_count < MAX_PROFILES)
        { memset(&profiles[profile_count], 0, sizeof(Profile)); strcpy(profiles[profile_count++].name, value); }
        else if (last && sscanf(line, "app\t%255[^\n]", value) == 1 && last->app_count < MAX_ITEMS) strcpy(last->apps[last->app_count++], value);
        else if (last && sscanf(line, "setting\t%x\t%u", &id, &setting) == 2 && last->setting_count < MAX_ITEMS)
        { last->ids[last->setting_count] = id; last->values[last->setting_count++] = setting; }
    }
    fclose(file);
    return 0;
}

static int FindApplication(void *session, const uint16_t *name, Profile **profile, void *app)
{
    char wanted[NAME];
    (void)session; (void)app;
    narrow(name, wanted);
    for (int p = 0; p < profile_count; p++)
        for (int a = 0; a < profiles[p].app_count; a++)
            if (!strcmp(profiles[p].apps[a], wanted)) { *profile = &profiles[p]; return 0; }
    return -166;
}

static int FindProfile(void *session, const uint16_t *name, Profile **profile)
{
    char wanted[NAME];
    (void)session;
    narrow(name, wanted);
    for (int p = 0; p < profile_count; p++) if (!strcmp(profiles[p].name, wanted)) { *profile = &profiles[p]; return 0; }
    return -163;
}

static int CreateProfile(void *session, const uint8_t *data, Profile **profile)
{
    (void)session;
    if (profile_count == MAX_PROFILES) return -1;
    memset(&profiles[profile_count], 0, sizeof(Profile));
    narrow((const uint16_t *)(data + 4), profiles[profile_count].name);
    *profile = &profiles[profile_count++];
    return 0;
}

static int AddApplication(void *session, Profile *profile, const uint8_t *app)
{
    (void)session;
    if (profile->app_count == MAX_ITEMS) return -1;
    narrow((const uint16_t *)(app + 8), profile->apps[profile->app_count++]);
    return 0;
}

static int SetSetting(void *session, Profile *profile, const uint8_t *setting)
{
    uint32_t id, value;
    int s = 0;
    (void)session;
    memcpy(&id, setting + 4100, 4); memcpy(&value, setting + 8220, 4);
    while (s < profile->setting_count && profile->ids[s] != id) s++;
    if (s == MAX_ITEMS) return -1;
    if (s == profile->setting_count) profile->setting_count++;
    profile->ids[s] = id; profile->values[s] = value;
    fprintf(stderr, "NVAPI stand-in: %s set 0x%08X = %u\n", profile->name, id, value);
    return 0;
}

static int RestoreSetting(void *session, Profile *profile, uint32_t id)
{
    (void)session;
    for (int s = 0; s < profile->setting_count; s++)
        if (profile->ids[s] == id)
        {
            profile->ids[s] = profile->ids[profile->setting_count - 1]; profile->values[s] = profile->values[--profile->setting_count];
            break;
        }
    fprintf(stderr, "NVAPI stand-in: %s restored 0x%08X\n", profile->name, id);
    return 0;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id)
    {
        case 0x0150E828u: return (void *)Initialize;
        case 0xD22BDD7Eu: return (void *)Unload;
        case 0x6C2D048Cu: return (void *)ErrorMessage;
        case 0x0694D52Eu: return (void *)CreateSession;
        case 0x375DBD6Bu: return (void *)LoadSession;
        case 0xFCBC7E14u: return (void *)SaveSession;
        case 0xDAD9CFF8u: return (void *)DestroySession;
        case 0x2BE25DF8u: return (void *)SaveFile;
        case 0xEEE566B2u: return (void *)FindApplication;
        case 0x7E4A9A0Bu: return (void *)FindProfile;
        case 0xCC176068u: return (void *)CreateProfile;
        case 0x4347A9DEu: return (void *)AddApplication;
        case 0x577DD202u: return (void *)SetSetting;
        case 0x53F0381Eu: return (void *)RestoreSetting;
        default: return NULL;
    }
}

void *LoadLibraryEx(const uint16_t *file, void *reserved, uint32_t flags)
{
    char name[NAME];
    (void)reserved; (void)flags;
    narrow(file, name);
    return strcmp(name, "nvapi64.dll") ? NULL : (void *)library_token;
}

void *GetProcAddress(void *module, const char *name)
{
    return module == library_token && !strcmp(name, "nvapi_QueryInterface") ? (void *)nvapi_QueryInterface : NULL;
}

int FreeLibrary(void *module) { return module == library_token; }
