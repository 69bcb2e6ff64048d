/* Stand-in for kernel32.dll: the three calls of AnaProt_Client's NativeMethods (LoadLibrary, GetProcAddress,
   FreeLibrary) over dlopen/dlsym/dlclose, so that the library runs under Mono. Built as libkernel32.so;
   AnaProt_Client.dll.config points kernel32.dll at it. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char here[4096];
    void *handle = NULL;

    /* a bare file name is looked for in the current folder first, as Windows finds a library beside the program */
    if (strchr(name, '/') == NULL && snprintf(here, sizeof here, "./%s", name) < (int)sizeof here)
        handle = dlopen(here, RTLD_NOW);
    return handle != NULL ? handle : dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
