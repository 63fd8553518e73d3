using System.Collections.Generic;
using Common.Models;

namespace Common
{
    /// <summary>
    /// State shared between the views: the cancel request of the running operation, the licence
    /// acceptance, and the lists the file synchronization builds step by step.
    /// </summary>
    public static class SharedResources
    {
        public static bool CancelOperationRequested { get; set; }
        public static bool LicenseWasAccepted { get; set; }
        public static List<FlashFileDetailsModel> FlashFilesDetails { get; set; } = new();
        public static List<FlashFileDetailsModel> AliasesDetails { get; set; } = new();
        public static List<ActivationMaskModel> ActivationMasksDetails { get; set; } = new();
    }
}
