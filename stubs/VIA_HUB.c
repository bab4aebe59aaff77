/*
 * Stand-in for the hub maker's library VIA_HUB.dll, not the maker's library: neither it nor the hub
 * and monitor that it drives can be had. It stands in for one monitor, read from the environment at
 * each call:
 *   MONITOR_HUB    VIA (the monitor is on product 0x8883) or MTK (on 0x8886); else no monitor
 *   MONITOR_MODEL  the model name it reports
 *   MONITOR_FW     its firmware version, a whole number
 * Flashing reads the firmware file and writes nothing.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT
#endif

typedef struct
{
    int index;
    void *VIA;
    void *MTK;
    int Realtek;
    int Genesys;
} Monitor_Handle;

typedef struct
{
    int CurrentFirmwareVer;
} UI_Value;

/* The address of this byte is the one handle of the monitor. */
static char monitor;
#define OWN_HANDLE ((void *)&monitor)

static const char *env(const char *name)
{
    const char *value = getenv(name);
    return value ? value : "";
}

/* The hub product the monitor is on, 0 for no monitor. */
static unsigned short hub_product(void)
{
    if (strcmp(env("MONITOR_HUB"), "VIA") == 0)
        return 0x8883;
    if (strcmp(env("MONITOR_HUB"), "MTK") == 0)
        return 0x8886;
    return 0;
}

EXPORT void **Check_VIA_USB_Device(unsigned short vid, unsigned short pid)
{
    static void *handles[2];
    handles[0] = (vid == 0x2109 && hub_product() != 0 && pid == hub_product()) ? OWN_HANDLE : NULL;
    handles[1] = NULL;
    return handles;
}

EXPORT int VIA_find_Device(void)
{
    return hub_product() != 0;
}

EXPORT int DLL_init(void)
{
    return 1;
}

EXPORT void SetDASHOFF(Monitor_Handle handle)
{
    (void)handle;
}

static void copy_model(void *handle, char *name)
{
    if (handle == OWN_HANDLE)
        snprintf(name, 50, "%s", env("MONITOR_MODEL"));
}

EXPORT void GetSocModel_MTK(Monitor_Handle handle, char *name)
{
    copy_model(handle.MTK, name);
}

EXPORT void GetSocModel_VIA(Monitor_Handle handle, char *name)
{
    copy_model(handle.VIA, name);
}

EXPORT UI_Value AssignValues5051(Monitor_Handle handle)
{
    UI_Value value = {0};
    if (handle.VIA == OWN_HANDLE || handle.MTK == OWN_HANDLE)
        value.CurrentFirmwareVer = atoi(env("MONITOR_FW"));
    return value;
}

/* size < 0: no size limit. */
static int flash(void *handle, const char *fw, long size)
{
    char buffer[4096];
    long length = 0;
    size_t n;
    FILE *file;

    if (handle != OWN_HANDLE)
        return 1;
    file = fopen(fw, "rb");
    if (!file)
        return 2;
    while ((n = fread(buffer, 1, sizeof buffer, file)) > 0)
        length += (long)n;
    fclose(file);
    return (size >= 0 && length > size) ? 6 : 0;
}

EXPORT int VIA_NovaFlash(void *handle, const char *fw, int ispflash, int flashModel)
{
    (void)ispflash;
    (void)flashModel;
    return flash(handle, fw, -1);
}

EXPORT int MTKFlash(void *handle, const char *fw, int size)
{
    return flash(handle, fw, size);
}
