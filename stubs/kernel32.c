/*
 * Stand-in for the kernel32.dll calls of VisiQuickBridge on Linux under Mono: LoadLibrary,
 * GetProcAddress, FreeLibrary and SetDllDirectory on top of dlopen and dlsym. Mono maps
 * kernel32.dll to this library through the config that the Makefile writes.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>

/* Win32 ERROR_MOD_NOT_FOUND and ERROR_PROC_NOT_FOUND, read back by Marshal.GetLastWin32Error. */
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

void *LoadLibrary(const char *path)
{
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (handle == NULL) {
        fprintf(stderr, "LoadLibrary(%s): %s\n", path, dlerror());
        errno = ERROR_MOD_NOT_FOUND;
    }
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    void *address = dlsym(module, name);
    if (address == NULL) {
        errno = ERROR_PROC_NOT_FOUND;
    }
    return address;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

/* The libraries here are opened by full path, so the search folder is only accepted. */
int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
