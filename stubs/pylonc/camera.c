/* Stand-in for the native camera runtime (PylonC_v5_2.dll): the simulated cameras. (skeleton) */
#include "pylonc.h"

cam_t g_cams[3];

void cams_reset_all(void) {}
void devs_free_all(void) {}
int32_t dev_get_format(void *hdev, int32_t *pixtype, uint32_t *w, uint32_t *h)
{
    return py_fail(PYE_INVALID_HANDLE, "Invalid device handle %p", hdev);
}

API PylonEnumerateDevices(size_t *n)
{
    ENTER_INIT();
    *n = 0;
    RETURN(0);
}
