/*
 * Lists the navigable views. None is the default zero value.
 */
namespace Common.Enums
{
    public enum ViewsAvailableForNavigation
    {
        None,
        DeviceUpdate,
        FileSynchronization,
        SupportDataSending,
        SDCardOpen,
        Registration,
        DeviceInformations
    }
}
