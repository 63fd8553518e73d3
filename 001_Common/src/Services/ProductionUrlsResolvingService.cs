/*
 * Maps each kind of resource to a fixed production address taken from AppConsts and returns it as
 * a task that is already complete. No network access happens here.
 */
using System;
using System.Threading.Tasks;
using Common.Enums;

namespace Common.Services
{
    /// <summary>
    /// Gives the production address of each server resource. Callers keep their own fallback address
    /// for when this throws.
    /// </summary>
    public class ProductionUrlsResolvingService
    {
        public Task<string> GetAddressFromResolver(AddressesResolverTypes addressType)
        {
            // An unlisted enum value throws during the call itself, not when the task is awaited,
            // because the method is not async; a caller's try block has to cover the call as well
            // as the await.
            string address = addressType switch
            {
                AddressesResolverTypes.Activations => AppConsts.ActivationFileServerLocation,
                AddressesResolverTypes.UpdateDpu => AppConsts.DP4UpdateFilePrimaryURL,
                AddressesResolverTypes.FileListDat => AppConsts.DP4FlashFilesFileListURL,
                AddressesResolverTypes.ActivationsDat => AppConsts.DP4ActivationMaskFileDownloadURL,
                AddressesResolverTypes.DeleteDat => AppConsts.DP4DeleteListFileDownloadURL,
                AddressesResolverTypes.FlashFiles => AppConsts.DP4FlashFilesDownloadBaseURL,
                _ => throw new ArgumentOutOfRangeException(nameof(addressType), addressType, "No production address is known for this resource.")
            };

            return Task.FromResult(address);
        }
    }
}
