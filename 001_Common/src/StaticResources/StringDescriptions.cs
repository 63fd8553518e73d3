/*
 * Holds fixed English texts that describe user-facing actions (update, file download, support data
 * upload, memory card, device registration and details, software info, connect, disconnect) and
 * the full license agreement. Every member is a public const string, so its value is copied into
 * each calling assembly at compile time, and changing a text requires rebuilding those callers
 * too.
 */
namespace Common.StaticResources
{
    /// <summary>
    /// Static class with no instance state; callers read the texts directly as
    /// StringDescriptions.Name.
    /// </summary>
    public static class StringDescriptions
    {
        public const string UpdateButtonDescription = "Use this option to download newest update and activations from Fenvabex server.";
        public const string FileSynchronizationButtonDescription = "Use this option to download necesary data files (BSI, Flash, etc.) from Fenvabex server.";
        /// <summary>
        /// Describes an upload of diagnostic data, such as the log file and activation status, for
        /// support.
        /// </summary>
        public const string SendAllDataButtonDescription = "Use this option to send to Fenvabex all data (like log file, activation status etc.) required to provide you with quick support.";
        public const string MemoryDataButtonDescription = "Use this option to view memory card data.";
        public const string RegisterDeviceButtonDescription = "Use this option to register your device.";
        public const string DeviceDetailsButtonDescription = "Use this option to view device details.";
        public const string SoftwareInfoButtonDescription = "Use this option to view information about this software.";
        /// <summary>
        /// Tells the user that connecting locates the device on its own, with no manual port
        /// choice.
        /// </summary>
        public const string ConnectButtonDescription = "Use this option to automatically find DiagProg4 device and connect to it.";
        public const string DisconnectButtonDescription = "Use this option to close connection with device.";
        /// <summary>
        /// Multi-paragraph text split with \r\n, including one blank line before the closing
        /// declaration, so a control that shows it should keep line breaks.
        /// </summary>
        public const string LicenseAgreementDesciption = "FENVABEX SHALL NOT BE LIABLE FOR UNLAWFUL USE OF THE SOFTWARE AND EQUIPMENT. THE PURCHASED EQUIPMENT AND SOFTWARE MAY ONLY BE USED FOR LAWFUL PURPOSES\r\nIN CASE OF PROGRAMMING OF MILEAGE OR MOTOHOURS, THE SOFTWARE MAY BE USED ONLY FOR REPAIR PURPOSES. HOWEVER, IN CERTAIN COUNTRIES, THE CHANGE OF A VALUE OF AN ODOMETER (COUNTER) OR INTERFERENCE IN CORRECTNESS OF HIS INDICATIONS IS PROHIBITED UNDER THE THREAT OF THE PENALTIES.\r\nIN ACCORDANCE WITH ARTICLE 306a OF THE POLISH PENAL CODE, THAT IS: “Who changes the indication of the odometer of a motor vehicle or interferes in the correctness of its measurement is subject to imprisonment from 3 months to 5 years. The same penalty shall apply to anyone who commits another person to perform an act referred above.”\r\nIN PARTICULARLY, PURCHASED SOFTWARE CANNOT BE USED TO PERFORM ACTIVITY THAT WOULD BE ILLEGAL OR COULD SERVE DIRECTLY OR INDIRECTLY FOR CRIMINAL PURPOSES, IN  A ODOMETER (COUNTER), CARS COMPUTERS, IMMOBILISERS, ETC.\r\nBY PURCHASING THE SOFTWARE, THE CUSTOMER BECOMES LIABLE FOR ITS LAWFUL USE AND FENVABEX BECOMES EXEMPT FROM LIABILITY FOR ITS UNLAWFUL USE.\r\n\r\nTHE USER HEREBY DECLARES TO HAVE READ AND UNDERSTOOD THE CONDITIONS CONTAINED IN THE SOFTWARE USE AGREEMENT, AVAILABLE IN THE DIAGPROG4 DEVICE AND AT HTTPS://WWW.FENVABEX.EXAMPLE/AGREEMENT/. AND ACCEPTED THEM FULLY.";
    }
}
