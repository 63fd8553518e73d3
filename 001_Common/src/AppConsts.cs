/*
 * Shared constants: the name of the HTTP client, the USB HID vendor and product identifiers,
 * timeouts and retry settings, a minimum free disk space, and the server endpoints for updates,
 * flash files, activations, uploads, registration and messages. Every value is a compile-time
 * const, so a change takes effect only after dependent code is rebuilt.
 */
namespace Common
{
    public static class AppConsts
    {
        public const string HttpClientName = "BaseHttpClient";
        public const string SupportDataFileVersion = "1";
        
        public const int HIDVendorId = 0x283F;
        public const int HIDProductId1 = 0x4400;
        public const int HIDProductId2 = 0x4401;

        public const uint SupportedVersionForFilesSynchronization = 3329;

        /// <summary>
        /// String forms of the HID identifiers above, as four hex digits with no prefix. Keep each
        /// one equal to its numeric twin.
        /// </summary>
        public const string HIDVendorIdString = "283F";
        public const string HIDProductId1String = "4400";
        public const string HIDProductId2String = "4401";

        public const int RequestsTimeoutInSeconds = 30;
        public const int ReconnectionTimeInSeconds = 1;
        public const int HIDTimeoutInSeconds = 10;

        /// <summary>
        /// Seconds with a fractional part, so unlike the integer timeouts this one is a double.
        /// 0.25 is a quarter second.
        /// </summary>
        public const double HIDDelayBetweenWriteAndReadInSeconds = 0.25;

        /// <summary>
        /// 40960 * 4 evaluates to 163840 bytes.
        /// </summary>
        public const int MinimumFreeDiskSpaceInBytes = 40960 * 4;

        /// <summary>
        /// A retry count and the wait in seconds before each retry, used together.
        /// </summary>
        public const int MaximumRetries = 3;
        public const int WaitingTimeBeforeRetryInSeconds = 5;

        public const string LogglyAPIPublicKey = "http://logs-01.loggly.com/inputs/YOUR_LOGGLY_TOKEN/tag/http/";

        public const string ActivationFileServerLocation =
            "https://portal.example/_AKTYWACJE/ALL/";

        public const string DP4UpdateComparerBaseURL = "http://203.0.113.10:15001/files/compare/updateDetails";
        
        public const string DP4UpdateFilePrimaryURL = "http://files.example/diagprog/update.dpu";
        public const string DP4UpdateFileSecondaryURL = "http://portal.example/admin/import/update.dpu";
        public const string DP4FlashFilesFileListURL = "http://files.example/diagprog/FlashFiles/filelist.dat";
        public const string DP4ActivationMaskFileDownloadURL = "http://files.example/diagprog/FlashFiles/activations.dat";
        public const string DP4DeleteListFileDownloadURL = "http://files.example/diagprog/delete.dat";
        public const string DP4FlashFilesDownloadBaseURL = "http://files.example/diagprog/FlashFiles/";
        public const string DP4PHPFlashFilesUploadURL = "http://files.example/diagprog/php/dp4m_upload_bsi.php";
        public const string DP4PHPLogFilesUploadURL = "http://files.example/diagprog/php/dp4m_upload_log.php";
        public const string DP4PHPActivationFilesUploadURL = "http://files.example/diagprog/php/dp4m_upload_limity.php";
        public const string DP4PHPRegistrationURL = "http://203.0.113.10/diagprog/php/dp4_registration.php";

        public const string DP4ServerMessagesDownloadURL = "http://203.0.113.10:15001";
        public const string AliasesDownloadURL = "http://files.example/diagprog/AdditionalVirtualFiles.txt";
    }
}
