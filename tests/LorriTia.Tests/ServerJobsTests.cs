/*
 * Runs the update, activation, file synchronization, upload, registration, server message and log
 * jobs against ServerStandIn, with a fresh temporary folder as the device's drive. The constructor
 * resets the static device state and fills in the drive, free space, serial numbers and language
 * before making the two services with ServerStandIn's HttpClientFactory, so every job finds a
 * connected device. WithDataFile swaps a file the server serves for one test, and
 * WithRegistrationServerAnswering points WebRequest's default proxy at a one-shot listener; both
 * undo their change in finally, so a failing test leaves the shared server data and proxy as they
 * were. Dispose removes the folder and the files written beside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Exceptions;
using Common.Models;
using Common.Services;
using LorriTia.Services.DeviceUpdate;
using LorriTia.Services.FileSynchronization;
using LorriTia.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace LorriTia.Tests
{
    /// <summary>
    /// The jobs that talk to the vendor's servers, against the server stand-in, with the SD card in a
    /// folder of the test's own (the program's Windows paths become file names with backslashes there).
    /// </summary>
    public class ServerJobsTests : IDisposable
    {
        private readonly string card;
        private readonly DeviceUpdateService deviceUpdate;
        private readonly FileSynchronizationService fileSynchronization;

        public ServerJobsTests()
        {
            // CreateTempSubdirectory adds a random suffix to card-, so every test instance gets a
            // folder of its own.
            card = Directory.CreateTempSubdirectory("card-").FullName;
            Diagprog4Device.InitializePlatformDiagprog4Device();
            Diagprog4Device.IsInitialized = true;
            // The whole folder path serves as the drive, so paths the program builds as drive plus
            // a backslash name start here.
            Diagprog4Device.DriveLetter = card;
            // Ten million bytes leave room for the update; one test lowers it to just under 160
            // KiB.
            Diagprog4Device.FreeDiskSpace = 10_000_000;
            Diagprog4Device.SerialNumber = "01E240";
            Diagprog4Device.UserSerialNumber = 0x0001E240;
            Diagprog4Device.Language = 1;
            deviceUpdate = new DeviceUpdateService(ServerStandIn.HttpClientFactory, new ProductionUrlsResolvingService(), null);
            fileSynchronization = new FileSynchronizationService(ServerStandIn.HttpClientFactory, new ProductionUrlsResolvingService(), null);
        }

        public void Dispose()
        {
            // Where the separator is not a backslash, card + "\\name" is a file in the parent
            // folder whose name begins with the folder's name, so such files are deleted here
            // before the folder itself.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(card), Path.GetFileName(card) + "*"))
            {
                File.Delete(file);
            }
            Directory.Delete(card, true);
        }

        private static async Task WithDataFile(string relativePath, byte[] content, Func<Task> test)
        {
            string path = ServerStandIn.DataFile(relativePath);
            // The served content is kept and written back in finally, so the swapped file is
            // served only during this test, even when it fails.
            byte[] original = File.ReadAllBytes(path);
            File.WriteAllBytes(path, content);
            try
            {
                await test();
            }
            finally
            {
                File.WriteAllBytes(path, original);
            }
        }

        [Fact]
        public async Task ServerTellsWhetherTheDeviceCanBeUpdated()
        {
            Assert.True(await deviceUpdate.DeviceCanBeUpdated("01E240", new VersionUpdateModel { Major = 0, Minor = 14, Release = 2 }));
            Assert.False(await deviceUpdate.DeviceCanBeUpdated("01E240", new VersionUpdateModel { Major = 0, Minor = 14, Release = 3 }));
        }

        [Fact]
        public async Task UpdateFileIsWrittenToTheCardAndItsSizeTakenFromTheFreeSpace()
        {
            byte[] update = File.ReadAllBytes(ServerStandIn.DataFile("files.example/diagprog/update.dpu"));

            await deviceUpdate.DownloadUpdateToDevice();

            Assert.Equal(update, File.ReadAllBytes(card + "\\update.dpu"));
            // The length of the file written is taken off FreeDiskSpace, so 10,000,000 drops by
            // exactly update.Length.
            Assert.Equal(10_000_000 - update.Length, Diagprog4Device.FreeDiskSpace);
        }

        [Fact]
        public async Task UpdateDownloadRefusesAnEmptyFileAndAFullCard()
        {
            // The lambda returns ThrowsAsync's task, so WithDataFile awaits the check before it
            // restores the real file.
            await WithDataFile("files.example/diagprog/update.dpu", new byte[0],
                () => Assert.ThrowsAsync<EmptyResponseException>(() => deviceUpdate.DownloadUpdateToDevice()));

            // One byte under 160 KiB (163,839 bytes) is refused, and nothing may be written before
            // the refusal.
            Diagprog4Device.FreeDiskSpace = 160 * 1024 - 1;
            await Assert.ThrowsAsync<InsufficientDiskSpaceException>(() => deviceUpdate.DownloadUpdateToDevice());
            Assert.False(File.Exists(card + "\\update.dpu"));
        }

        [Fact]
        public async Task ActivationFileComesOverHttpsWithItsCounterAndAMissingOneIsReported()
        {
            await deviceUpdate.DownloadDeviceActivationFile();

            Assert.Equal(7u, deviceUpdate.GetActivationCounterFromActivationFile());
            // This path is built with Path.Combine, unlike the update file, so the activation file
            // lands inside the folder.
            Assert.Equal(File.ReadAllBytes(ServerStandIn.DataFile("portal.example/_AKTYWACJE/ALL/01E240.dpp")), File.ReadAllBytes(Path.Combine(card, "01E240.dpp")));

            // The server has no activation file for this serial, so the download reports it
            // missing.
            Diagprog4Device.SerialNumber = "0A0B0C";
            await Assert.ThrowsAsync<ActivationFileNotFoundException>(() => deviceUpdate.DownloadDeviceActivationFile());
        }

        [Fact]
        public void SynchronizationNeedsASoftwareVersionAbove3329()
        {
            // Read as Minor × 256 + Release, 0.13.1 is 3329 and refused, while 0.13.2 is 3330, the
            // lowest version accepted.
            Diagprog4Device.SoftwareVersion = new VersionUpdateModel { Minor = 13, Release = 1 };
            Assert.False(fileSynchronization.IsDeviceSoftwareVersionSupported());

            Diagprog4Device.SoftwareVersion = new VersionUpdateModel { Minor = 13, Release = 2 };
            Assert.True(fileSynchronization.IsDeviceSoftwareVersionSupported());
        }

        [Fact]
        public async Task ActivationMasksAreKeptForProgramsWhoseLimitIsZero()
        {
            // Ten programs, where programs 1 and 7 have limit 0 and every other program 5.
            Diagprog4Device.ProgramLimits = Enumerable.Range(0, 10).Select(program => (byte)(program is 1 or 7 ? 0 : 5)).ToArray();

            List<ActivationMaskModel> masks = await fileSynchronization.FillActivationMasksDetailsFromServerData();

            // Only the masks of the two zero-limit programs remain, in program order.
            Assert.Equal(new[] { "1:P001*.FLA", "7:P007*.FLA" }, masks.Select(mask => $"{mask.ProgramNumber}:{mask.Mask}"));
        }

        [Fact]
        public async Task DeleteListAndAliasesComeFromTheServer()
        {
            // The delete list is written to the card before the aliases are read.
            await fileSynchronization.GetDeleteListFileFromTheServer();
            List<FlashFileDetailsModel> aliases = await fileSynchronization.FillAliasesDetails();

            Assert.Equal(File.ReadAllBytes(ServerStandIn.DataFile("files.example/diagprog/delete.dat")), File.ReadAllBytes(card + "\\delete.dat"));
            Assert.Equal(new[] { "P001_ALIAS", "P002_VIRTUAL" }, aliases.Select(alias => alias.Filename));
        }

        [Fact]
        public void BackupFilesAreRestoredWhereTheyWere()
        {
            // Two of the paths name a subfolder with a backslash; off Windows these are plain file
            // names beside the card folder.
            string[] files = { card + "\\delete.dat", card + "\\SW_Files\\activations.dat", card + "\\SW_Files\\filelist.dat" };
            foreach (string file in files)
            {
                // Each file holds its own path, so after the round trip its content shows it came
                // back to the right place.
                File.WriteAllText(file, file);
            }

            fileSynchronization.CreateBackupFiles();
            // Backing up moves each file away to its own path plus .bck.
            Assert.All(files, file => Assert.False(File.Exists(file)));
            Assert.All(files, file => Assert.Equal(file, File.ReadAllText(file + ".bck")));

            fileSynchronization.RestoreFilesFromBackup();
            Assert.All(files, file => Assert.Equal(file, File.ReadAllText(file)));
        }

        [Fact]
        public async Task FileListWithoutItsEndMarkerIsCorrupted()
        {
            // The served file list with its <EOF> marker taken out.
            string fileList = File.ReadAllText(ServerStandIn.DataFile("files.example/diagprog/FlashFiles/filelist.dat")).Replace("<EOF>", "");

            await WithDataFile("files.example/diagprog/FlashFiles/filelist.dat", Encoding.ASCII.GetBytes(fileList),
                () => Assert.ThrowsAsync<FileCorruptedException>(() => fileSynchronization.FillFlashFilesDetailsFromServerData()));
        }

        [Fact]
        public void FlashFileMasksUseStarAndQuestionMarkAndKeepDotsLiteral()
        {
            // Only the private mask matcher is used, so all seven arguments are null.
            var synchronization = new FileSynchronizationViewModel(null, null, null, null, null, null, null);

            Assert.Equal(true, Reflect.Call(synchronization, "IsFlashFileFittingMask", "P001_ECU_A.FLA", "P001*.FLA"));
            Assert.Equal(true, Reflect.Call(synchronization, "IsFlashFileFittingMask", "P002_DASH.FLA", "P00?_DASH.FLA"));
            Assert.Equal(false, Reflect.Call(synchronization, "IsFlashFileFittingMask", "P001_ECU_A.FLA", "P002*.FLA"));
            // If a dot in the mask matched any character, * could match nothing and .FLA would
            // match XFLA; the refusal shows the dot must be literal.
            Assert.Equal(false, Reflect.Call(synchronization, "IsFlashFileFittingMask", "P001XFLA", "P001*.FLA"));
        }

        [Fact]
        public async Task CardsOwnFlashFilesAreUploaded()
        {
            string flashFile = Path.Combine(card, "P900_OWN.FLA");
            File.WriteAllBytes(flashFile, Encoding.ASCII.GetBytes("OWN FLASH DATA"));

            // The file is kept under dp4m_upload_bsi in a folder named by the device serial
            // 01E240, with its own file name.
            await FenvabexServerUploader.UploadBSIAndFlashFiles(new List<string> { flashFile }, "2.24.01.23");

            Assert.Equal("OWN FLASH DATA", File.ReadAllText(ServerStandIn.ReceivedFile("dp4m_upload_bsi/01E240/P900_OWN.FLA")));
        }

        [Fact]
        public void LogFilesAreUploadedAsSentAndTheServerAnswersDone()
        {
            // The second log holds a zero byte and 255, so the check shows binary content arrives
            // byte for byte.
            var logs = new[]
            {
                new DataUploadModel { Name = "ufile1", Filename = "a.log", ContentType = "application/octet-stream", Stream = new MemoryStream(Encoding.ASCII.GetBytes("log A")) },
                new DataUploadModel { Name = "ufile2", Filename = "b.log", ContentType = "application/octet-stream", Stream = new MemoryStream(new byte[] { 0, 1, 2, 255 }) },
            };

            byte[] reply = FenvabexServerUploader.UploadLogFiles(logs, new NameValueCollection { { "dp4sn", "01E240" }, { "AppVer", "2.24.01.23" } });

            Assert.Contains("Done", Encoding.UTF8.GetString(reply));
            Assert.Equal("log A", File.ReadAllText(ServerStandIn.ReceivedFile("dp4m_upload_log/01E240/a.log")));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(ServerStandIn.ReceivedFile("dp4m_upload_log/01E240/b.log")));
        }

        [Fact]
        public void DeviceLimitsAreUploadedBehindTheirSixteenByteHeader()
        {
            Diagprog4Device.DeviceTimestamp = 0x5A0B1C2D;
            Diagprog4Device.ActivationCounter = 258;
            Diagprog4Device.RegistrationDataCounter = 300;
            Diagprog4Device.ProgramLimits = new byte[] { 10, 0, 0, 3 };

            var limits = (MemoryStream)Reflect.Call(new SupportDataSendingViewModel(null, null, null, null), "GetActivationData");
            // Bytes 1 to 3 are the low three bytes of the user serial 0x0001E240; timestamp
            // 0x5A0B1C2D and activation counter 258 (00 00 01 02) follow high byte first;
            // registration counter 300 fits only as its low byte 44 (300 − 256); three zero bytes
            // end the header and the program limits follow.
            byte[] header = { 1, 0x01, 0xE2, 0x40, 0x5A, 0x0B, 0x1C, 0x2D, 0, 0, 1, 2, 44, 0, 0, 0 };
            Assert.Equal(header.Concat(Diagprog4Device.ProgramLimits), limits.ToArray());

            FenvabexServerUploader.UploadActivationFiles(
                new[] { new DataUploadModel { Name = "ufile1", Filename = "01E240_DeviceLimits.dpl", ContentType = "application/octet-stream ", Stream = limits } },
                new NameValueCollection { { "dp4sn", "01E240" } });

            Assert.Equal(limits.ToArray(), File.ReadAllBytes(ServerStandIn.ReceivedFile("dp4m_upload_limity/01E240/01E240_DeviceLimits.dpl")));
        }

        private static Task SendRegistration(RegistrationDataModel registration)
        {
            // Each call makes a new view model with null dependencies and returns the task of its
            // private sender.
            return (Task)Reflect.Call(new RegistrationViewModel(null, null, null), "SendRegistrationDataToServer", registration);
        }

        private static RegistrationDataModel Registration() => new() { Name = "Jan", LastName = "Nowak", Company = "Garage", Email = "jan@example.com", Country = "Poland" };

        [Fact]
        public async Task RegistrationServerAcceptsTheEncryptedForm()
        {
            await SendRegistration(Registration());

            string received = File.ReadAllText(ServerStandIn.ReceivedFile("registrations/01E240.txt"));
            // The form carries the language set in the constructor as plain text, while the last
            // name does not appear in the clear.
            Assert.Contains("language=1", received);
            Assert.DoesNotContain("Nowak", received);
        }

        [Fact]
        public async Task RegistrationAnswerWithAnotherChecksumOrWithoutDoneIsRefused()
        {
            // Done followed by a checksum that does not match is refused as invalid, and an answer
            // without Done counts as the server refusing the registration.
            await WithRegistrationServerAnswering("Done 12345", () => Assert.ThrowsAsync<InvalidChecksumException>(() => SendRegistration(Registration())));
            await WithRegistrationServerAnswering("Device blocked", () => Assert.ThrowsAsync<ServerRefusedToRegisterDeviceException>(() => SendRegistration(Registration())));
        }

        /// <summary>
        /// Points WebClient for one test at a listener of the test's own that gives one fixed answer.
        /// </summary>
        private static async Task WithRegistrationServerAnswering(string answer, Func<Task> test)
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint for the
            // proxy.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves exactly one connection: it reads the request head up to the blank line,
            // ignores any body, and sends the fixed answer with Connection: close.
            Task answering = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                NetworkStream stream = client.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    head.Append((char)stream.ReadByte());
                }
                // Content-Length takes answer.Length, which equals the byte count only for ASCII
                // answers such as the two used here.
                byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n{answer}");
                await stream.WriteAsync(reply);
            });

            // As the default proxy, the listener receives every WebRequest-based request, whatever
            // host it names.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                await test();
                // Awaited after the test, so an error in the answering task fails the test too.
                await answering;
            }
            finally
            {
                // Puts back ServerStandIn's proxy, so later tests reach the server again.
                WebRequest.DefaultWebProxy = ServerStandIn.Proxy;
                listener.Stop();
            }
        }

        [Fact]
        public async Task OnlyTheMessagesAfterTheDevicesCounterAreSent()
        {
            var all = JsonConvert.DeserializeObject<List<ServerMessageModel>>(File.ReadAllText(ServerStandIn.DataFile("server-messages.json")));

            // With these arguments the first message is left out, so the reply must equal all
            // messages but the first, compared by header, body and footer.
            string response = await FenvabexServerDownloader.DownloadServerMessages(0x0001E240, 1, 1, "0.14.2", "2.24.01.23");

            var messages = JsonConvert.DeserializeObject<ServerMessagesResponseModel>(response).Messages;
            Assert.Equal(all.Skip(1).Select(message => message.Header + message.Body + message.Footer),
                         messages.Select(message => message.Header + message.Body + message.Footer));
        }

        [Fact]
        public async Task LoggedExceptionReachesTheLogServiceWithTheSerialNumber()
        {
            Diagprog4Device.SerialNumber = "0C0FFE";

            // The call returns without waiting for the upload, so the loop below polls for the
            // log.
            new LogglyLogStorageService(ServerStandIn.HttpClientFactory).StoreExceptionDetails(new InvalidOperationException("card vanished"), "2.24.01.23");

            string logFolder = ServerStandIn.ReceivedFile("logs");
            string logged = null;
            // Up to 100 checks 100 ms apart, about ten seconds, for a received log file that holds
            // the exception message.
            for (int attempt = 0; attempt < 100 && logged == null; attempt++)
            {
                await Task.Delay(100);
                logged = Directory.Exists(logFolder)
                    ? Directory.GetFiles(logFolder).Select(File.ReadAllText).FirstOrDefault(text => text.Contains("card vanished"))
                    : null;
            }

            Assert.NotNull(logged);
            // The serial number set above must appear in the JSON of the logged entry.
            Assert.Contains("\"SerialNumber\":\"0C0FFE\"", logged);
        }
    }
}
