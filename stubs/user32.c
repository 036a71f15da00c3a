/* Stand-in for the Windows user32.dll display calls: one display adapter, named by the environment
   variable STUB_GPU, and a screen whose modes live in the file named by STUB_DISPLAY (two lines
   "WIDTH HEIGHT BITS HZ": the current mode, then the saved one). Built as stubs/out/libuser32.so
   and found through LD_LIBRARY_PATH. The structs have the Windows SDK layouts. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint32_t cb;
    uint16_t DeviceName[32];
    uint16_t DeviceString[128];
    uint32_t StateFlags;
    uint16_t DeviceID[128];
    uint16_t DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct
{
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    uint32_t dmPanningWidth, dmPanningHeight;
} DEVMODEW;

#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000

static void wide(uint16_t *to, const char *from, int n)
{
    int i;
    for (i = 0; i < n - 1 && from[i]; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

int EnumDisplayDevicesW(const uint16_t *device, uint32_t num, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    const char *gpu = getenv("STUB_GPU");
    (void)flags;
    if (device || num != 0) return 0;
    wide(dd->DeviceName, "\\\\.\\DISPLAY1", 32);
    wide(dd->DeviceString, gpu && *gpu ? gpu : "Standard Display Adapter", 128);
    dd->StateFlags = 5; /* attached to the desktop, primary */
    wide(dd->DeviceID, "", 128);
    wide(dd->DeviceKey, "", 128);
    return 1;
}

/* modes[0] is the current mode, modes[1] the saved one. */
static void read_modes(unsigned m[2][4])
{
    const char *file = getenv("STUB_DISPLAY");
    FILE *f = file ? fopen(file, "r") : NULL;
    int i;
    for (i = 0; i < 2; i++)
    {
        if (!f || fscanf(f, "%u %u %u %u", &m[i][0], &m[i][1], &m[i][2], &m[i][3]) != 4)
        {
            m[i][0] = 1920; m[i][1] = 1080; m[i][2] = 32; m[i][3] = 60;
        }
    }
    if (f) fclose(f);
}

int EnumDisplaySettingsW(const uint16_t *device, int32_t mode, DEVMODEW *dm)
{
    unsigned m[2][4];
    (void)device;
    if (mode != -1 && mode != -2) return 0; /* ENUM_CURRENT_SETTINGS, ENUM_REGISTRY_SETTINGS */
    read_modes(m);
    dm->dmSize = sizeof(DEVMODEW);
    dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmPelsWidth = m[mode == -1 ? 0 : 1][0];
    dm->dmPelsHeight = m[mode == -1 ? 0 : 1][1];
    dm->dmBitsPerPel = m[mode == -1 ? 0 : 1][2];
    dm->dmDisplayFrequency = m[mode == -1 ? 0 : 1][3];
    return 1;
}

/* Only the call that puts the saved mode back (a null mode, no flags) is served. */
int ChangeDisplaySettingsW(DEVMODEW *dm, uint32_t flags)
{
    const char *file = getenv("STUB_DISPLAY");
    unsigned m[2][4];
    FILE *f;
    if (dm || flags) return -1; /* DISP_CHANGE_FAILED */
    if (!file) return 0;
    read_modes(m);
    f = fopen(file, "w");
    if (!f) return -1;
    fprintf(f, "%u %u %u %u\n%u %u %u %u\n", m[1][0], m[1][1], m[1][2], m[1][3], m[1][0], m[1][1], m[1][2], m[1][3]);
    fclose(f);
    return 0; /* DISP_CHANGE_SUCCESSFUL */
}
