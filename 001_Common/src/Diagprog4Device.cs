using System.Collections.Generic;
using System.IO;
using Common.Exceptions;
using Common.Models;

namespace Common
{
    /// <summary>
    /// What the program knows of the connected DiagProg4 and its SD card. Filled step by step by the
    /// device initialization and read by every view model and service.
    /// </summary>
    public static class Diagprog4Device
    {
        static Diagprog4Device()
        {
            InitializePlatformDiagprog4Device();
        }

        public static bool IsInitialized { get; set; }
        public static bool IsConnected { get; set; }
        public static bool IsRegistered { get; set; }
        public static string DriveLetter { get; set; }
        public static bool DriveLetterSelectedByUser { get; set; }
        public static string SerialNumber { get; set; }
        public static uint UserSerialNumber { get; set; }
        public static string UniqueSerialNumber { get; set; }
        public static long FreeDiskSpace { get; set; }
        public static uint ActivationCounter { get; set; }
        public static uint DeviceTimestamp { get; set; }
        public static VersionUpdateModel SoftwareVersion { get; set; }
        public static string HardwareVersion { get; set; }
        public static string FirmwareVersion { get; set; }
        /// <summary>One byte a program number; 0 marks an active program.</summary>
        public static byte[] ProgramLimits { get; set; }
        public static ushort RegistrationDataCounter { get; set; }
        public static byte Language { get; set; }
        public static RegistrationDataModel RegistrationInformations { get; set; }
        public static ushort ServerMessagesCounter { get; set; }
        public static ServerMessagesResponseModel ServerMessage { get; set; }
        public static bool SupportDataIsBeingCreatedByDevice { get; set; }
        public static List<ActivationMaskModel> ActivationMasksForActivePrograms { get; set; }
        public static string LastHidWriteReport { get; set; }
        public static string LastHidReadReport { get; set; }

        /// <summary>
        /// The start state of a new initialization: nothing is kept from an earlier device.
        /// </summary>
        public static void InitializePlatformDiagprog4Device()
        {
            IsInitialized = false;
            IsConnected = false;
            IsRegistered = false;
            DriveLetter = string.Empty;
            DriveLetterSelectedByUser = false;
            SerialNumber = string.Empty;
            UserSerialNumber = 0;
            UniqueSerialNumber = string.Empty;
            FreeDiskSpace = 0;
            ActivationCounter = 0;
            DeviceTimestamp = 0;
            SoftwareVersion = new VersionUpdateModel();
            HardwareVersion = string.Empty;
            FirmwareVersion = string.Empty;
            ProgramLimits = new byte[0];
            RegistrationDataCounter = 0;
            Language = 0;
            RegistrationInformations = new RegistrationDataModel();
            ServerMessagesCounter = 0;
            ServerMessage = new ServerMessagesResponseModel();
            SupportDataIsBeingCreatedByDevice = false;
            ActivationMasksForActivePrograms = new List<ActivationMaskModel>();
            LastHidWriteReport = string.Empty;
            LastHidReadReport = string.Empty;
        }

        /// <summary>
        /// Reads the free bytes of the drive that holds DriveLetter.
        /// </summary>
        public static void RecalculateFreeDiskSpace()
        {
            FreeDiskSpace = new DriveInfo(DriveLetter).AvailableFreeSpace;
        }

        /// <summary>
        /// The device reports a failed command with a reply that carries no data.
        /// </summary>
        public static void CheckResponseValidity(HidCommandModel response)
        {
            if (response.DataCounter == 0)
            {
                throw new CouldNotGetValidResponseFromTheDeviceException();
            }
        }
    }
}
