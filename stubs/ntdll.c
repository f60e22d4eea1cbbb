/* Stand-in for the Windows host's ntdll.dll, so the installer runs under Mono off Windows.
   It holds only the one call the installer makes: RtlGetVersion reports Windows 10 build 19045.
   The struct matches OsVersion in src/Downloader.cs (five uint fields, then a 128-character
   UTF-16 service pack string, left as the caller passed it). */
#include <stdint.h>

struct os_version {
    uint32_t size, major, minor, build, platform;
    uint16_t service_pack[128];
};

int RtlGetVersion(struct os_version *info)
{
    info->major = 10;
    info->minor = 0;
    info->build = 19045;
    return 0;
}
