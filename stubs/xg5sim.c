/*
 * Device stand-in for the tests: a simulated XG5 mouse behind the few calls the program makes
 * into Windows' hid.dll, setupapi.dll and kernel32.dll. Not the mouse's firmware and not a
 * Windows API: a small working model of the device so the program's own HID code runs on a
 * machine without either. The test build compiles this file into one shared library and links
 * it as hid.dll, setupapi.dll and kernel32.dll beside the tests, so the program's DllImports
 * load a single instance and share its state.
 *
 * The device holds 6 profile blocks (0-5), 6 key matrices, 4 macro-info blocks and 100 macros
 * of 128 bytes, the active profile, and per profile the report rate and active DPI stage.
 * Commands arrive as 8-byte feature reports whose bytes sum to 0xFF; the next feature read
 * answers with the command echoed in byte 0. A read start (0x8C-0x8F) streams the addressed
 * block as two 64-byte input reports; a write start (0x0C-0x0F) takes the next two 64-byte
 * output reports into it.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

/* The XG5's ids, as set in src/Devices/XG5Mouse/XG5Driver.cs. */
#define XG5_VID 0x1209
#define XG5_PID 0x0005

#define FEATURE_LEN 9
#define REPORT_LEN 65
#define BLOCK 128
#define HIDP_STATUS_SUCCESS 0x00110000

static uint8_t profiles[6][BLOCK], keymatrices[6][BLOCK], macroinfo[4][BLOCK], macros[100][BLOCK];
static uint8_t active_profile = 1, report_rate[6] = {1, 1, 1, 1, 1, 1}, dpi_stage[6] = {1, 1, 1, 1, 1, 1};
static const uint8_t firmware[2] = {0x01, 0x05}; /* BCD 01.05 */
static int present = 1;

static uint8_t reply[8];     /* what the next feature read returns */
static uint8_t *streaming;   /* block being read out, or NULL */
static int stream_pos;
static uint8_t *receiving;   /* block being written, or NULL */
static int receive_pos;

/* Lets a test unplug the mouse and plug it back; nothing in the program calls it. */
void XG5Sim_SetPresent(int value) { present = value; }

static int fail(int error) { errno = error; return 0; }

static uint8_t *block_for(uint8_t code, uint8_t index)
{
    switch (code & 0x7F) {
    case 0x0C: return index <= 5 ? profiles[index] : NULL;
    case 0x0D: return index <= 5 ? keymatrices[index] : NULL;
    case 0x0E: return index >= 1 && index <= 4 ? macroinfo[index - 1] : NULL;
    case 0x0F: return index >= 1 && index <= 100 ? macros[index - 1] : NULL;
    }
    return NULL;
}

/* Runs one checked command and leaves its answer in reply; a bad checksum or an unknown
 * command or address answers 0x00, which the program reads as "busy". */
static void run_command(const uint8_t *c)
{
    uint8_t sum = 0, *block;
    for (int i = 0; i < 8; i++) sum += c[i];
    memset(reply, 0, sizeof reply);
    if (sum != 0xFF) return;

    uint8_t p = c[1];
    switch (c[0]) {
    case 0x80: reply[1] = firmware[0]; reply[2] = firmware[1]; break;
    case 0x82: reply[1] = active_profile; break;
    case 0x02: if (p < 1 || p > 5) return; active_profile = p; break;
    case 0x83: if (p > 5) return; reply[1] = p; reply[2] = report_rate[p]; break;
    case 0x03: if (p > 5) return; report_rate[p] = c[2]; break;
    case 0x84: if (p > 5) return; reply[1] = p; reply[2] = dpi_stage[p]; break;
    case 0x04: if (p > 5) return; dpi_stage[p] = c[2]; break;
    case 0x8C: case 0x8D: case 0x8E: case 0x8F:
        if (!(block = block_for(c[0], p))) return;
        streaming = block; stream_pos = 0;
        break;
    case 0x0C: case 0x0D: case 0x0E: case 0x0F:
        if (!(block = block_for(c[0], p))) return;
        receiving = block; receive_pos = 0;
        break;
    default: return;
    }
    reply[0] = c[0];
}

/* ---- hid.dll ---- */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID hid_guid = {0x4D1E55B2, 0xF16F, 0x11CF, {0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};

void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
    (void)handle;
    if (!present) return fail(ENODEV);
    attributes->VendorID = XG5_VID;
    attributes->ProductID = XG5_PID;
    attributes->VersionNumber = 0x0105;
    return 1;
}

static const char preparsed_marker = 0;

int HidD_GetPreparsedData(intptr_t handle, const void **preparsed)
{
    (void)handle;
    if (!present) return fail(ENODEV);
    *preparsed = &preparsed_marker;
    return 1;
}

int HidD_FreePreparsedData(const void *preparsed) { (void)preparsed; return 1; }

int HidP_GetCaps(const void *preparsed, uint16_t *caps)
{
    (void)preparsed;
    memset(caps, 0, 32 * sizeof(uint16_t));
    caps[0] = 0x01;          /* usage */
    caps[1] = 0xFF00;        /* vendor usage page */
    caps[2] = REPORT_LEN;    /* input */
    caps[3] = REPORT_LEN;    /* output */
    caps[4] = FEATURE_LEN;   /* feature */
    return HIDP_STATUS_SUCCESS;
}

int HidD_SetFeature(intptr_t handle, const uint8_t *buffer, int length)
{
    (void)handle;
    if (!present) return fail(ENODEV);
    if (length != FEATURE_LEN) return fail(EINVAL);
    run_command(buffer + 1);
    return 1;
}

int HidD_GetFeature(intptr_t handle, uint8_t *buffer, int length)
{
    (void)handle;
    if (!present) return fail(ENODEV);
    if (length != FEATURE_LEN) return fail(EINVAL);
    buffer[0] = 0;
    memcpy(buffer + 1, reply, 8);
    return 1;
}

/* ---- kernel32.dll ---- */

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)name; (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    if (!present) { errno = ENODEV; return -1; }
    /* .NET closes the handle it is given as a file descriptor, so it gets a real one. */
    return open("/dev/null", O_RDWR);
}

int ReadFile(intptr_t handle, uint8_t *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    (void)handle; (void)overlapped;
    *read = 0;
    if (!present) return fail(ENODEV);
    /* The mouse only sends vendor input reports after a read start; nothing else would come. */
    if (!streaming || length < REPORT_LEN) return fail(EIO);
    buffer[0] = 0;
    memcpy(buffer + 1, streaming + stream_pos, 64);
    stream_pos += 64;
    if (stream_pos == BLOCK) streaming = NULL;
    *read = REPORT_LEN;
    return 1;
}

int WriteFile(intptr_t handle, const uint8_t *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    (void)handle; (void)overlapped;
    *written = 0;
    if (!present) return fail(ENODEV);
    if (length != REPORT_LEN) return fail(EINVAL);
    /* Output reports outside a write start are vendor reports the model does not act on. */
    if (receiving) {
        memcpy(receiving + receive_pos, buffer + 1, 64);
        receive_pos += 64;
        if (receive_pos == BLOCK) receiving = NULL;
    }
    *written = length;
    return 1;
}

int FlushFileBuffers(intptr_t handle) { (void)handle; return present ? 1 : fail(ENODEV); }

/* ---- setupapi.dll: one present HID interface, the XG5's ---- */

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

static const char device_path[] = "\\\\?\\hid#vid_1209&pid_0005&mi_01#xg5sim#{4d1e55b2-f16f-11cf-88cb-001111000030}";
static const char device_set = 0;

intptr_t SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    (void)guid; (void)enumerator; (void)parent; (void)flags;
    return (intptr_t)&device_set;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)set; (void)info;
    if (!present || index > 0 || memcmp(guid, &hid_guid, sizeof hid_guid) != 0) return fail(ENOENT);
    data->InterfaceClassGuid = hid_guid;
    data->Flags = 1;
    return 1;
}

/* The detail is a DWORD cbSize followed by the path in UTF-16. */
int SetupDiGetDeviceInterfaceDetailW(intptr_t set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail,
                                     uint32_t size, uint32_t *required, void *info)
{
    (void)set; (void)data; (void)info;
    uint32_t need = 4 + sizeof device_path * 2;
    if (required) *required = need;
    if (!detail || size < need) return fail(ENOBUFS);
    uint16_t *path = (uint16_t *)(detail + 4);
    for (size_t i = 0; i < sizeof device_path; i++) path[i] = (uint8_t)device_path[i];
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set) { (void)set; return 1; }
