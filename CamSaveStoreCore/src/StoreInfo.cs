/*
 * Exposes the library version as a compile-time string constant.
 */
namespace CamSaveStore.Core;

public static class StoreInfo
{
    public const string Version = "1.1.3";
}
