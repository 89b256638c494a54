/* Stand-in for the parts of kernel32.dll and shell32.dll that the plug-in and the library call.
   stubs/mono32 maps both DLL names to this library. The game stand-in (stubs/Host) fills a table of
   exports with StubExport; the module and export lookups find names in it exactly. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

typedef struct { char module[64]; char name[128]; void *fn; } Export;
static Export table[64];
static int count;

/* Mono turns a pointer that it made for a managed delegate back into that same delegate, whatever
   delegate type the caller asks for, so on i386 each export is reached through a jump of its own:
   mov eax, fn; jmp eax. */
#if defined(__i386__)
static unsigned char *code;
static void *Thunk(int slot, void *fn) {
  if (!code && (code = mmap(NULL, 4096, PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0)) == MAP_FAILED) code = NULL;
  if (!code) return NULL;
  unsigned char *t = code + 8 * slot;
  t[0] = 0xB8; memcpy(t + 1, &fn, 4); t[5] = 0xFF; t[6] = 0xE0;
  return t;
}
#else
static void *Thunk(int slot, void *fn) { (void)slot; return fn; }
#endif

static void Narrow(const uint16_t *wide, char *out, size_t cap) {
  size_t i = 0;
  for (; wide && wide[i] && i + 1 < cap; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
  out[i] = 0;
}

int StubExport(const char *module, const char *name, void *fn) {
  for (int i = 0; i < count; i++)
    if (!strcmp(table[i].module, module) && !strcmp(table[i].name, name)) return (table[i].fn = Thunk(i, fn)) != NULL;
  if (count == 64 || strlen(module) >= 64 || strlen(name) >= 128) return 0;
  strcpy(table[count].module, module); strcpy(table[count].name, name);
  return (table[count].fn = Thunk(count, fn)) != NULL && ++count;
}

/* A module's handle is its first table entry's module name. */
static void *Module(const char *name) {
  for (int i = 0; i < count; i++) if (!strcmp(table[i].module, name)) return table[i].module;
  return NULL;
}

void *GetModuleHandleW(const uint16_t *name) { char n[64]; Narrow(name, n, sizeof n); return Module(n); }

int GetModuleHandleExW(uint32_t flags, const uint16_t *name, void **module) {
  (void)flags; *module = GetModuleHandleW(name); return *module != NULL;
}

void *GetProcAddress(void *module, const char *name) {
  for (int i = 0; module && i < count; i++)
    if (!strcmp(table[i].module, (const char *)module) && !strcmp(table[i].name, name)) return table[i].fn;
  return NULL;
}

/* Every known folder is the Documents folder: $HOME/Documents, UTF-16, freed by the caller. */
int32_t SHGetKnownFolderPath(const void *folder, uint32_t flags, void *token, uint16_t **path) {
  (void)folder; (void)flags; (void)token;
  const char *home = getenv("HOME"); if (!home) home = "/";
  size_t n = strlen(home) + strlen("/Documents");
  uint16_t *out = malloc((n + 1) * sizeof(uint16_t));
  if (!out) return -1;
  char *text = malloc(n + 1); if (!text) { free(out); return -1; }
  strcpy(text, home); strcat(text, "/Documents");
  for (size_t i = 0; i <= n; i++) out[i] = (unsigned char)text[i];
  free(text); *path = out; return 0;
}
