/*
 * Stand-in for Windows' ole32 and the shell's link object, for Mono on Linux, where neither
 * exists. Mono creates a [ComImport] class through ole32's CoCreateInstance and then calls the
 * object through its vtables. This library hands out one object for the shell link CLSID that
 * answers IUnknown, IShellLinkW and IPersistFile. The Set* methods keep the values, Save writes
 * them to the named file as UTF-8 "name=value" lines, Load reads them back and the Get* methods
 * copy them out. Methods the setup never calls return E_NOTIMPL. Built with gcc as libole32.so.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

/* The text fields a shortcut keeps, in the order Save writes them. */
enum { PATH, ARGUMENTS, DIRECTORY, DESCRIPTION, ICON, FIELDS };
static const char *names[FIELDS] = {"path", "arguments", "directory", "description", "icon"};

typedef struct Link {
    void **link_vtable;    /* IShellLinkW, also IUnknown */
    void **persist_vtable; /* IPersistFile */
    long references;
    char *text[FIELDS];    /* UTF-8, NULL when unset */
    int icon_index, show, hotkey;
} Link;

static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persist_vtable)); }

/* UTF-16 to a new UTF-8 string, surrogate pairs joined. */
static char *to_utf8(const WCHAR *text) {
    size_t length = 0, used = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[used++] = c;
        else if (c < 0x800) { out[used++] = 0xC0 | c >> 6; out[used++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[used++] = 0xE0 | c >> 12; out[used++] = 0x80 | (c >> 6 & 0x3F); out[used++] = 0x80 | (c & 0x3F); }
        else { out[used++] = 0xF0 | c >> 18; out[used++] = 0x80 | (c >> 12 & 0x3F); out[used++] = 0x80 | (c >> 6 & 0x3F); out[used++] = 0x80 | (c & 0x3F); }
    }
    out[used] = 0;
    return out;
}

/* UTF-8 into a caller's UTF-16 buffer of count characters, truncated and always terminated. */
static HRESULT copy_out(const char *text, WCHAR *buffer, int count) {
    if (!buffer || count <= 0) return E_POINTER;
    const unsigned char *s = (const unsigned char *)(text ? text : "");
    int used = 0;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
        if (c >= 0x10000) {
            if (used + 2 >= count) break;
            buffer[used++] = 0xD800 + ((c - 0x10000) >> 10);
            buffer[used++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (used + 1 >= count) break;
            buffer[used++] = c;
        }
    }
    buffer[used] = 0;
    return S_OK;
}

static HRESULT set_text(Link *link, int field, const WCHAR *text) {
    static const WCHAR empty[1] = {0};
    char *value = to_utf8(text ? text : empty);
    if (!value) return E_OUTOFMEMORY;
    free(link->text[field]);
    link->text[field] = value;
    return S_OK;
}

static HRESULT query(Link *link, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &link->link_vtable;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &link->persist_vtable;
    else { *out = NULL; return E_NOINTERFACE; }
    link->references++;
    return S_OK;
}

static uint32_t release(Link *link) {
    long left = --link->references;
    if (left == 0) {
        for (int i = 0; i < FIELDS; i++) free(link->text[i]);
        free(link);
    }
    return (uint32_t)left;
}

/* IUnknown, on both vtables. */
static HRESULT LinkQueryInterface(Link *self, const GUID *iid, void **out) { return query(self, iid, out); }
static uint32_t LinkAddRef(Link *self) { return ++self->references; }
static uint32_t LinkRelease(Link *self) { return release(self); }
static HRESULT PersistQueryInterface(void *self, const GUID *iid, void **out) { return query(from_persist(self), iid, out); }
static uint32_t PersistAddRef(void *self) { return ++from_persist(self)->references; }
static uint32_t PersistRelease(void *self) { return release(from_persist(self)); }

/* IShellLinkW, in the order src/Program.cs declares it. */
static HRESULT GetPath(Link *self, WCHAR *file, int count, void *data, uint32_t flags) { return copy_out(self->text[PATH], file, count); }
static HRESULT GetIDList(Link *self, void **id) { return E_NOTIMPL; }
static HRESULT SetIDList(Link *self, void *id) { return E_NOTIMPL; }
static HRESULT GetDescription(Link *self, WCHAR *text, int count) { return copy_out(self->text[DESCRIPTION], text, count); }
static HRESULT SetDescription(Link *self, const WCHAR *text) { return set_text(self, DESCRIPTION, text); }
static HRESULT GetWorkingDirectory(Link *self, WCHAR *text, int count) { return copy_out(self->text[DIRECTORY], text, count); }
static HRESULT SetWorkingDirectory(Link *self, const WCHAR *text) { return set_text(self, DIRECTORY, text); }
static HRESULT GetArguments(Link *self, WCHAR *text, int count) { return copy_out(self->text[ARGUMENTS], text, count); }
static HRESULT SetArguments(Link *self, const WCHAR *text) { return set_text(self, ARGUMENTS, text); }
static HRESULT GetHotkey(Link *self, int16_t *value) { *value = self->hotkey; return S_OK; }
static HRESULT SetHotkey(Link *self, int16_t value) { self->hotkey = value; return S_OK; }
static HRESULT GetShowCmd(Link *self, int *value) { *value = self->show; return S_OK; }
static HRESULT SetShowCmd(Link *self, int value) { self->show = value; return S_OK; }
static HRESULT GetIconLocation(Link *self, WCHAR *text, int count, int *index) { *index = self->icon_index; return copy_out(self->text[ICON], text, count); }
static HRESULT SetIconLocation(Link *self, const WCHAR *text, int index) { self->icon_index = index; return set_text(self, ICON, text); }
static HRESULT SetRelativePath(Link *self, const WCHAR *path, uint32_t reserved) { return E_NOTIMPL; }
static HRESULT Resolve(Link *self, void *window, uint32_t flags) { return S_OK; }
static HRESULT SetPath(Link *self, const WCHAR *path) { return set_text(self, PATH, path); }

/* IPersistFile: IPersist's GetClassID, then its own five methods. */
static HRESULT GetClassID(void *self, GUID *clsid) { *clsid = CLSID_ShellLink; return S_OK; }
static HRESULT IsDirty(void *self) { return S_FALSE; }

static HRESULT Load(void *self, const WCHAR *name, uint32_t mode) {
    Link *link = from_persist(self);
    char *file = to_utf8(name), line[65536];
    FILE *input = file ? fopen(file, "r") : NULL;
    free(file);
    if (!input) return E_FAIL;
    while (fgets(line, sizeof line, input)) {
        line[strcspn(line, "\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "icon-index")) link->icon_index = atoi(value);
        else if (!strcmp(line, "show")) link->show = atoi(value);
        for (int i = 0; i < FIELDS; i++)
            if (!strcmp(line, names[i])) { free(link->text[i]); link->text[i] = strdup(value); }
    }
    fclose(input);
    return S_OK;
}

static HRESULT Save(void *self, const WCHAR *name, int remember) {
    Link *link = from_persist(self);
    char *file = name ? to_utf8(name) : NULL;
    FILE *output = file ? fopen(file, "w") : NULL;
    free(file);
    if (!output) return E_FAIL;
    for (int i = 0; i < FIELDS; i++) fprintf(output, "%s=%s\n", names[i], link->text[i] ? link->text[i] : "");
    fprintf(output, "icon-index=%d\nshow=%d\n", link->icon_index, link->show);
    return fclose(output) == 0 ? S_OK : E_FAIL;
}

static HRESULT SaveCompleted(void *self, const WCHAR *name) { return S_OK; }
static HRESULT GetCurFile(void *self, WCHAR **name) { return E_NOTIMPL; }

static void *link_vtable[] = {LinkQueryInterface, LinkAddRef, LinkRelease, GetPath, GetIDList, SetIDList, GetDescription, SetDescription, GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey, GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation, SetRelativePath, Resolve, SetPath};
static void *persist_vtable[] = {PersistQueryInterface, PersistAddRef, PersistRelease, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Link *link = calloc(1, sizeof(Link));
    if (!link) return E_OUTOFMEMORY;
    link->link_vtable = link_vtable;
    link->persist_vtable = persist_vtable;
    HRESULT result = query(link, iid, out);
    if (result != S_OK) free(link);
    return result;
}
