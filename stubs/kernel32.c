/* Stand-in for the Windows loader (kernel32.dll): the two imports of Bootstrapper.
 * LoadLibrary maps to dlopen and FreeLibrary to dlclose. */
#include <dlfcn.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

__attribute__((visibility("default"))) int FreeLibrary(void *module)
{
    return module != 0 && dlclose(module) == 0;
}
