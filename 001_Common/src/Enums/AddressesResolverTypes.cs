/*
 * Lists the kinds of remote resource whose server addresses can be resolved.
 */
namespace Common.Enums
{
    public enum AddressesResolverTypes
    {
        Activations,
        UpdateVersion,
        UpdateDpu,
        FileListDat,
        ActivationsDat,
        DeleteDat,
        FlashFiles,
        ManagerVersion
    }
}
