/*
 * Status codes where Ready is zero; the last two members are negative, because unchecked casts
 * wrap their high-bit hex values.
 */
using Microsoft.Win32;

namespace DorviZa
{
    internal enum RuntimeProbeStatus
    {
        Ready = 0,
        WebViewMissing = 31,
        WebViewFailed = 32,
        UnsupportedWindows = 33,
        DesktopHostMissing = unchecked((int)0x80008083),
        DesktopFrameworkMissing = unchecked((int)0x80008096)
    }
}
