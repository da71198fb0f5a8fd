/*
 * Detects package identity by calling GetCurrentPackageFullName with zero length and no buffer.
 * Only the return code is compared against AppModelErrorNoPackage.
 */
using System.Runtime.InteropServices;

namespace CamSaveStore;

// True only when running from the Microsoft Store package (MSIX, WindowsApps).
internal static class StoreBuild
{
    const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);

    public static bool IsPackaged
    {
        get
        {
            try
            {
                var length = 0;
                return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
            }
            catch
            {
                // If calling the kernel32 function throws, the process is treated as unpackaged.
                return false;
            }
        }
    }
}
