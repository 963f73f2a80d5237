/* Stand-in for the native camera runtime (PylonC_v5_2.dll): pixel types and images. (skeleton) */
#include "pylonc.h"

int32_t pix_from_name(const char *name) { return -1; }
void img_free_all(void) {}
