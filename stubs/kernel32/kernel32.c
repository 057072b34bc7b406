/* Stand-in for Windows' kernel32.dll under Mono (bound by the dllmap in SMFTP.dll.config):
   LoadLibrary loads the library at path so that psftp.dll binds to it by its soname. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
