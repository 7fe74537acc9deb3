/*
 * nd_plugin_scan.c - PLAIN STAND-IN of the plug-in scanner helper `nd_plugin_scan`, NOT the real
 * scanner (which loads VST3/CLAP/AU binaries and is not part of this repository). It loads no
 * binary: a plug-in is a bundle folder named *.vst3 or *.clap, described by what the bundle holds.
 * 003_AlsaFenEngine/AlsaFen.Engine.csproj builds it with `cc` and copies it beside the program.
 *
 *   nd_plugin_scan PATH
 *       PATH a bundle: that plug-in; PATH another folder: the bundles directly in it. Prints one
 *       line "NDSCAN [ {format,id,name,vendor,version,path,instrument,typeId,features}, ... ]",
 *       or "NDSCAN {"error": "..."}" for what is not a bundle (Core/Plugins/PluginScanner.cs).
 *   nd_plugin_scan --au
 *       Audio Units are not listed: answers with the error shape.
 *   nd_plugin_scan --probe TYPEID RATE BLOCK TOKEN [STATEFILE]
 *       Checks that TYPEID ("vst3:PATH|ID", "clap:PATH|ID") names a bundle whose scan gives ID, and
 *       reads STATEFILE when given. Prints "NDPROBE TOKEN phase STAGE" lines and one result line
 *       "NDPROBE TOKEN {"protocol":1,"typeId":...,"ok":...,"stage":...}"
 *       (Engine/PluginPreflight.cs); exits 0 when the plug-in would load, 1 when not.
 *
 * Names and ids come from the bundle: Contents/Resources/moduleinfo.json (VST3: Name, Vendor,
 * Version, CID), then Contents/Info.plist (CFBundleIdentifier, CFBundleName,
 * CFBundleShortVersionString), then the bundle's folder name. Every plug-in is an effect.
 */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct {
    char format[8], id[256], name[256], vendor[256], version[64], path[PATH_MAX];
} plugin;

static void json_text(const char *s)
{
    putchar('"');
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') printf("\\%c", c);
        else if (c < 0x20) printf("\\u%04x", c);
        else putchar(c);
    }
    putchar('"');
}

/* The bundle format from a name's extension ("vst3", "clap"), or NULL. */
static const char *format_of(const char *path)
{
    const char *dot = strrchr(path, '.');
    if (dot && strcasecmp(dot, ".vst3") == 0) return "vst3";
    if (dot && strcasecmp(dot, ".clap") == 0) return "clap";
    return NULL;
}

static size_t read_text(const char *path, char *buffer, size_t capacity)
{
    FILE *f = fopen(path, "rb");
    if (!f) { buffer[0] = 0; return 0; }
    size_t n = fread(buffer, 1, capacity - 1, f);
    fclose(f);
    buffer[n] = 0;
    return n;
}

/* The string after `"key":` in JSON text; empty when absent. */
static void json_value(const char *text, const char *key, char *out, size_t capacity)
{
    char quoted[64];
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    const char *p = strstr(text, quoted);
    out[0] = 0;
    if (!p) return;
    p += strlen(quoted);
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (*p++ != ':') return;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (*p++ != '"') return;
    size_t n = 0;
    for (; *p && *p != '"' && n + 1 < capacity; p++) {
        if (*p == '\\' && p[1]) p++;
        out[n++] = *p;
    }
    out[n] = 0;
}

/* The <string> after <key>KEY</key> in a property list; empty when absent. */
static void plist_value(const char *text, const char *key, char *out, size_t capacity)
{
    char tag[96];
    snprintf(tag, sizeof tag, "<key>%s</key>", key);
    const char *p = strstr(text, tag);
    out[0] = 0;
    if (!p) return;
    p += strlen(tag);
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (strncmp(p, "<string>", 8) != 0) return;
    p += 8;
    size_t n = 0;
    for (; *p && *p != '<' && n + 1 < capacity; p++) out[n++] = *p;
    out[n] = 0;
}

/* Describes the bundle at path; 0 when it is one, else 1 with the reason in error. */
static int describe(const char *path, plugin *p, char *error, size_t capacity)
{
    static char text[1 << 16];
    struct stat st;
    const char *format = format_of(path);
    memset(p, 0, sizeof *p);
    if (stat(path, &st) != 0) {
        snprintf(error, capacity, "%s: %s", path, strerror(errno));
        return 1;
    }
    if (!format || !S_ISDIR(st.st_mode)) {
        snprintf(error, capacity, "%s is not a plug-in bundle (a *.vst3 or *.clap folder)", path);
        return 1;
    }
    if (!realpath(path, p->path)) snprintf(p->path, sizeof p->path, "%s", path);
    snprintf(p->format, sizeof p->format, "%s", format);

    char file[PATH_MAX + 64];
    snprintf(file, sizeof file, "%s/Contents/Resources/moduleinfo.json", p->path);
    if (strcmp(format, "vst3") == 0 && read_text(file, text, sizeof text)) {
        json_value(text, "CID", p->id, sizeof p->id);
        json_value(text, "Name", p->name, sizeof p->name);
        json_value(text, "Vendor", p->vendor, sizeof p->vendor);
        json_value(text, "Version", p->version, sizeof p->version);
    }
    snprintf(file, sizeof file, "%s/Contents/Info.plist", p->path);
    if (read_text(file, text, sizeof text)) {
        if (!p->id[0]) plist_value(text, "CFBundleIdentifier", p->id, sizeof p->id);
        if (!p->name[0]) plist_value(text, "CFBundleName", p->name, sizeof p->name);
        if (!p->version[0]) plist_value(text, "CFBundleShortVersionString", p->version, sizeof p->version);
    }
    if (!p->name[0]) {
        const char *slash = strrchr(p->path, '/');
        snprintf(p->name, sizeof p->name, "%.*s", (int)(strrchr(p->path, '.') - (slash ? slash + 1 : p->path)),
                 slash ? slash + 1 : p->path);
    }
    if (!p->id[0]) snprintf(p->id, sizeof p->id, "%s", p->name);
    return 0;
}

static void print_plugin(const plugin *p)
{
    printf("{\"format\":"); json_text(p->format);
    printf(",\"id\":"); json_text(p->id);
    printf(",\"name\":"); json_text(p->name);
    printf(",\"vendor\":"); json_text(p->vendor);
    printf(",\"version\":"); json_text(p->version);
    printf(",\"path\":"); json_text(p->path);
    char type[sizeof p->path + sizeof p->id + 16];
    snprintf(type, sizeof type, "%s:%s|%s", p->format, p->path, p->id);
    printf(",\"instrument\":false,\"typeId\":"); json_text(type);
    printf(",\"features\":[\"audio-effect\"]}");
}

static int scan_error(const char *message)
{
    printf("NDSCAN {\"error\":");
    json_text(message);
    printf("}\n");
    return 0;
}

static int scan(const char *path)
{
    char error[PATH_MAX + 128];
    plugin p;
    struct stat st;
    if (format_of(path) || stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        if (describe(path, &p, error, sizeof error)) return scan_error(error);
        printf("NDSCAN [");
        print_plugin(&p);
        printf("]\n");
        return 0;
    }
    struct dirent **entries;
    int count = scandir(path, &entries, NULL, alphasort), listed = 0;
    if (count < 0) {
        snprintf(error, sizeof error, "%s: %s", path, strerror(errno));
        return scan_error(error);
    }
    for (int i = 0; i < count; i++) {
        char child[PATH_MAX + 256];
        snprintf(child, sizeof child, "%s/%s", path, entries[i]->d_name);
        if (format_of(entries[i]->d_name) && describe(child, &p, error, sizeof error) == 0) {
            printf(listed++ ? "," : "NDSCAN [");
            print_plugin(&p);
        } else if (format_of(entries[i]->d_name)) {
            fprintf(stderr, "%s\n", error);
        }
        free(entries[i]);
    }
    free(entries);
    if (!listed) {
        snprintf(error, sizeof error, "%s holds no plug-in bundle (a *.vst3 or *.clap folder)", path);
        return scan_error(error);
    }
    printf("]\n");
    return 0;
}

static const char *token;

static int probe_result(const char *typeId, const char *stage, const char *error)
{
    printf("NDPROBE %s {\"protocol\":1,\"typeId\":", token);
    json_text(typeId);
    printf(",\"ok\":%s,\"stage\":", error ? "false" : "true");
    json_text(stage);
    if (error) { printf(",\"error\":"); json_text(error); }
    printf("}\n");
    return error ? 1 : 0;
}

static int probe(const char *typeId, const char *rate, const char *block, const char *stateFile)
{
    char error[2 * PATH_MAX], path[PATH_MAX];
    plugin p;
    const char *colon = strchr(typeId, ':'), *bar = strrchr(typeId, '|');
    printf("NDPROBE %s phase open\n", token);
    if (!colon || !bar || bar < colon + 2 || !bar[1])
        return probe_result(typeId, "open", "The plug-in type id is not format:path|id.");
    if (strncmp(typeId, "vst3:", 5) != 0 && strncmp(typeId, "clap:", 5) != 0)
        return probe_result(typeId, "open", "This scanner checks VST3 and CLAP bundles only.");
    snprintf(path, sizeof path, "%.*s", (int)(bar - colon - 1), colon + 1);
    if (describe(path, &p, error, sizeof error)) return probe_result(typeId, "open", error);
    if (strncmp(typeId, p.format, strlen(p.format)) != 0 || strcmp(bar + 1, p.id) != 0) {
        snprintf(error, sizeof error, "%s holds the %s plug-in %s, not %s", path, p.format, p.id, typeId);
        return probe_result(typeId, "open", error);
    }
    printf("NDPROBE %s phase load\n", token);
    char *end;
    long r = strtol(rate, &end, 10), b = *end ? 0 : strtol(block, &end, 10);
    if (*end || r < 8000 || r > 768000 || b < 1 || b > 65536)
        return probe_result(typeId, "load", "The sample rate or block size is out of range.");
    if (stateFile) {
        printf("NDPROBE %s phase state\n", token);
        struct stat st;
        if (stat(stateFile, &st) != 0 || !S_ISREG(st.st_mode) || st.st_size == 0) {
            snprintf(error, sizeof error, "The saved plug-in state %s cannot be read.", stateFile);
            return probe_result(typeId, "state", error);
        }
    }
    return probe_result(typeId, "complete", NULL);
}

int main(int argc, char **argv)
{
    if (argc >= 6 && argc <= 7 && strcmp(argv[1], "--probe") == 0) {
        token = argv[5];
        return probe(argv[2], argv[3], argv[4], argc == 7 ? argv[6] : NULL);
    }
    if (argc == 2 && strcmp(argv[1], "--au") == 0)
        return scan_error("Audio Units are not listed by this scanner.");
    if (argc == 2 && argv[1][0] != '-') return scan(argv[1]);
    fprintf(stderr, "usage: nd_plugin_scan PATH | --au | --probe TYPEID RATE BLOCK TOKEN [STATEFILE]\n");
    return 2;
}
