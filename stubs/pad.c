/* Stand-in for Windows' xinput1_3.dll and for the joystick calls of winmm.dll, so that
   HidTester's game controller code runs under Mono on Linux. It plays the controllers: their
   state is the text file named by the environment variable HIDTESTER_PAD, read again at every
   call. One line a device; the n-th "xinput" line is XInput slot n, the n-th "winmm" line is
   WinMM id n (numbers in decimal or 0x hex, missing ones are 0):
     xinput SUBTYPE BUTTONS LT RT LX LY RX RY BATTERYTYPE BATTERYLEVEL
     winmm X Y Z R U V BUTTONS POV
   No file, or no line for a device, means unplugged. XInputSetState writes the two motor
   speeds to stderr. Built by src/HidTester.csproj off Windows, once as libxinput1_3.so and
   once as libwinmm.so, beside HidTester.exe. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167
#define JOYERR_UNPLUGGED 167

typedef struct { uint16_t wButtons; uint8_t bLeftTrigger, bRightTrigger; int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY; } XINPUT_GAMEPAD;
typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;
typedef struct { uint16_t wLeftMotorSpeed, wRightMotorSpeed; } XINPUT_VIBRATION;
typedef struct { uint8_t Type, SubType; uint16_t Flags; XINPUT_GAMEPAD Gamepad; XINPUT_VIBRATION Vibration; } XINPUT_CAPABILITIES;
typedef struct { uint8_t BatteryType, BatteryLevel; } XINPUT_BATTERY_INFORMATION;
typedef struct {
    uint32_t dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
    uint32_t dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
} JOYINFOEX;
typedef struct {
    uint16_t wMid, wPid, szPname[32];
    uint32_t wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
    uint32_t wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps, wMaxAxes, wNumAxes, wMaxButtons;
    uint16_t szRegKey[32], szOEMVxD[260];
} JOYCAPSW;

/* The numbers of the n-th line of this kind into v; 0 when there is none. */
static int device(const char *kind, unsigned n, long v[11])
{
    const char *path = getenv("HIDTESTER_PAD");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[512];
    size_t len = strlen(kind);
    int found = 0;
    memset(v, 0, 11 * sizeof v[0]);
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, kind, len) != 0 || (line[len] != ' ' && line[len] != '\t')) continue;
        if (n > 0) { n--; continue; }
        char *p = line + len, *end;
        for (int i = 0; i < 11; i++, p = end) {
            v[i] = strtol(p, &end, 0);
            if (end == p) break;
        }
        found = 1;
    }
    fclose(f);
    return found;
}

static long last[4][11];
static uint32_t packet[4];

uint32_t XInputGetState(uint32_t user, XINPUT_STATE *st)
{
    long v[11];
    if (user > 3 || !device("xinput", user, v)) return ERROR_DEVICE_NOT_CONNECTED;
    if (memcmp(v, last[user], sizeof v) != 0) { packet[user]++; memcpy(last[user], v, sizeof v); }
    st->dwPacketNumber = packet[user];
    st->Gamepad.wButtons = (uint16_t)v[1];
    st->Gamepad.bLeftTrigger = (uint8_t)v[2];
    st->Gamepad.bRightTrigger = (uint8_t)v[3];
    st->Gamepad.sThumbLX = (int16_t)v[4];
    st->Gamepad.sThumbLY = (int16_t)v[5];
    st->Gamepad.sThumbRX = (int16_t)v[6];
    st->Gamepad.sThumbRY = (int16_t)v[7];
    return 0;
}

uint32_t XInputGetCapabilities(uint32_t user, uint32_t flags, XINPUT_CAPABILITIES *caps)
{
    long v[11];
    if (!device("xinput", user, v)) return ERROR_DEVICE_NOT_CONNECTED;
    memset(caps, 0, sizeof *caps);
    caps->Type = 1; /* XINPUT_DEVTYPE_GAMEPAD */
    caps->SubType = (uint8_t)v[0];
    return 0;
}

uint32_t XInputGetBatteryInformation(uint32_t user, uint8_t type, XINPUT_BATTERY_INFORMATION *info)
{
    long v[11];
    if (!device("xinput", user, v)) return ERROR_DEVICE_NOT_CONNECTED;
    info->BatteryType = (uint8_t)v[8];
    info->BatteryLevel = (uint8_t)v[9];
    return 0;
}

uint32_t XInputSetState(uint32_t user, XINPUT_VIBRATION *vibration)
{
    long v[11];
    if (!device("xinput", user, v)) return ERROR_DEVICE_NOT_CONNECTED;
    fprintf(stderr, "xinput %u: rumble left %u right %u\n", user, vibration->wLeftMotorSpeed, vibration->wRightMotorSpeed);
    return 0;
}

uint32_t joyGetNumDevs(void)
{
    return 16;
}

uint32_t joyGetPosEx(uint32_t id, JOYINFOEX *info)
{
    long v[11];
    if (!device("winmm", id, v)) return JOYERR_UNPLUGGED;
    info->dwXpos = v[0]; info->dwYpos = v[1]; info->dwZpos = v[2];
    info->dwRpos = v[3]; info->dwUpos = v[4]; info->dwVpos = v[5];
    info->dwButtons = v[6];
    info->dwButtonNumber = __builtin_popcount((uint32_t)v[6]);
    info->dwPOV = v[7];
    return 0;
}

uint32_t joyGetDevCapsW(uintptr_t id, JOYCAPSW *caps, uint32_t size)
{
    long v[11];
    const char *name = "Stand-in pad";
    if (!device("winmm", id, v)) return JOYERR_UNPLUGGED;
    memset(caps, 0, sizeof *caps);
    for (int i = 0; name[i]; i++) caps->szPname[i] = name[i];
    caps->wXmax = caps->wYmax = caps->wZmax = caps->wRmax = caps->wUmax = caps->wVmax = 65535;
    caps->wCaps = 0x0001 | 0x0002 | 0x0010; /* JOYCAPS_HASZ, HASR, HASPOV */
    caps->wNumAxes = caps->wMaxAxes = 4;
    caps->wNumButtons = caps->wMaxButtons = 12;
    return 0;
}
