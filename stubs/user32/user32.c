/*
 * Stand-in for the display device behind user32's display calls, for machines that are not
 * Windows. It is not user32: it exports only the three calls that NativeMethods makes, for one
 * landscape panel of PANEL_WIDTH x PANEL_HEIGHT. The panel's mode (width, height, orientation)
 * and its auto-rotation flag are kept across runs in the text file TorviDex/Display.txt of the
 * local application-data folder ($XDG_DATA_HOME, else ~/.local/share), and each change that is
 * applied is told on stderr. The build compiles it into libuser32.dll.so, the name under which
 * .NET on Linux finds user32.dll.
 */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define PANEL_WIDTH 1024
#define PANEL_HEIGHT 768

#define ENUM_CURRENT_SETTINGS -1
#define CDS_TEST 0x02
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE -2

/* Win32's display DEVMODE in its ANSI layout. */
typedef struct {
    char dmDeviceName[32];
    short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int dmFields;
    int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    short dmLogPixels;
    int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    int dmPanningWidth, dmPanningHeight;
} DEVMODE;

typedef struct {
    int width, height, orientation, autoRotation;
} Display;

static void state_path(char *path)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data != NULL && data[0] == '/')
        snprintf(path, PATH_MAX, "%s/TorviDex/Display.txt", data);
    else
        snprintf(path, PATH_MAX, "%s/.local/share/TorviDex/Display.txt", getenv("HOME") ? getenv("HOME") : "");
}

static Display load(void)
{
    Display d = { PANEL_WIDTH, PANEL_HEIGHT, 0, 1 };
    char path[PATH_MAX];
    state_path(path);
    FILE *f = fopen(path, "r");
    if (f != NULL) {
        fscanf(f, "%d %d %d %d", &d.width, &d.height, &d.orientation, &d.autoRotation);
        fclose(f);
    }
    return d;
}

static void save(const Display *d)
{
    char path[PATH_MAX];
    state_path(path);
    for (char *p = strchr(path + 1, '/'); p != NULL; p = strchr(p + 1, '/')) {
        *p = '\0';
        mkdir(path, 0755);
        *p = '/';
    }
    FILE *f = fopen(path, "w");
    if (f != NULL) {
        fprintf(f, "%d %d %d %d\n", d->width, d->height, d->orientation, d->autoRotation);
        fclose(f);
    }
}

int EnumDisplaySettings(const char *deviceName, int modeNum, DEVMODE *dm)
{
    if (deviceName != NULL || modeNum != ENUM_CURRENT_SETTINGS)
        return 0;
    Display d = load();
    dm->dmPelsWidth = d.width;
    dm->dmPelsHeight = d.height;
    dm->dmDisplayOrientation = d.orientation;
    return 1;
}

int ChangeDisplaySettings(DEVMODE *dm, int flags)
{
    int o = dm->dmDisplayOrientation;
    if (dm->dmSize != (short)sizeof(DEVMODE) || o < 0 || o > 3)
        return DISP_CHANGE_BADMODE;
    /* The landscape panel takes W x H at 0 and 180 degrees, and H x W at 90 and 270. */
    int w = o % 2 == 0 ? PANEL_WIDTH : PANEL_HEIGHT, h = o % 2 == 0 ? PANEL_HEIGHT : PANEL_WIDTH;
    if (dm->dmPelsWidth != w || dm->dmPelsHeight != h)
        return DISP_CHANGE_BADMODE;
    if (flags & CDS_TEST)
        return DISP_CHANGE_SUCCESSFUL;
    Display d = load();
    d.width = w;
    d.height = h;
    d.orientation = o;
    save(&d);
    fprintf(stderr, "display: %d x %d, orientation %d\n", w, h, o * 90);
    return DISP_CHANGE_SUCCESSFUL;
}

/* SetAutoRotation, which user32 exports by ordinal 2507 alone. */
int SetAutoRotationStandIn(int enable) __asm__("\"#2507\"");
int SetAutoRotationStandIn(int enable)
{
    Display d = load();
    d.autoRotation = enable != 0;
    save(&d);
    fprintf(stderr, "display: auto-rotation %s\n", enable ? "on" : "off");
    return 1;
}
