/*
 * Runs the device registration form: it fills a sorted country list on navigation, checks the
 * entered fields, posts encrypted form data to the registration server and then writes the plain
 * data into the connected device over HID reports. HandleRegisterDiagprog4 drives the flow in
 * three guarded phases (validate, send, write), and any phase that fails shows a dialog and stops
 * before the next one. The server step must succeed before the device step runs, and only a
 * completed device write sets the shared static Diagprog4Device registration state. Every way out
 * that finishes or aborts the flow goes through CloseRegistrationView, which removes the view from
 * the content region on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Common;
using Common.Exceptions;
using Common.Extensions;
using Common.Models;
using Common.Services;
using LorriTia.Wrappers;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace LorriTia.ViewModels;
/// <summary>
/// Prism view model bound to the registration view; each property setter raises change notification
/// through SetProperty so the form stays in sync with these fields.
/// </summary>
public class RegistrationViewModel : BindableBase, INavigationAware
{
    private readonly IRegionManager regionManager;
    private readonly DialogServiceWrapper wrappedDialogService;
    private readonly LogglyLogStorageService logService;

    /// <summary>
    /// Bound to the license checkbox; ValidateFormData refuses to continue while it is false.
    /// </summary>
    private bool licenseAgreementAccepted;

    public string Title => "DP4 Registration";

    public DelegateCommand CancelCommand { get; private set; }

    public DelegateCommand RegisterDiagprog4Command { get; private set; }

    /// <summary>
    /// Read once when the view model is created, so the shown text keeps the serial number the
    /// static device held at that moment, prefixed with "SN: ".
    /// </summary>
    private string serialNumber = "SN: " + Diagprog4Device.SerialNumber;
    private string companyName = string.Empty;
    private string name = string.Empty;
    private string lastName = string.Empty;
    private string emailAddress = string.Empty;
    /// <summary>
    /// Starts empty and is replaced as a whole in OnNavigatedTo, so the setter's notification is
    /// what refreshes the bound list.
    /// </summary>
    private ObservableCollection<string> countries = [];
    private string selectedCountry = string.Empty;

    public RegistrationViewModel(IRegionManager regionManager, DialogServiceWrapper wrappedDialogService, LogglyLogStorageService logService)
    {
        this.regionManager = regionManager;
        this.wrappedDialogService = wrappedDialogService;
        this.logService = logService;

        // DelegateCommand takes a plain Action, so both async lambdas run without being awaited by
        // the command; any exception they handle is shown through dialogs inside the handlers.
        CancelCommand = new DelegateCommand(async () => await CloseRegistrationView());
        RegisterDiagprog4Command = new DelegateCommand(async () => await HandleRegisterDiagprog4());
    }

    public bool LicenseAgreementAccepted
    {
        get => licenseAgreementAccepted;
        set => SetProperty(ref licenseAgreementAccepted, value);
    }

    public string SerialNumber
    {
        get => serialNumber;
        set => SetProperty(ref serialNumber, value);
    }

    public string CompanyName
    {
        get => companyName;
        set => SetProperty(ref companyName, value);
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string LastName
    {
        get => lastName;
        set => SetProperty(ref lastName, value);
    }

    public string EmailAddress
    {
        get => emailAddress;
        set => SetProperty(ref emailAddress, value);
    }

    public ObservableCollection<string> Countries
    {
        get => countries;
        set => SetProperty(ref countries, value);
    }

    public string SelectedCountry
    {
        get => selectedCountry;
        set => SetProperty(ref selectedCountry, value);
    }

    /// <summary>
    /// Called by Prism on navigation; an already registered device closes the form at once instead
    /// of building the country list.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Diagprog4Device.IsRegistered)
        {
            await CloseRegistrationView();
            return;
        }

        // Collects one English region name per specific culture; several cultures share a region,
        // so the Contains check keeps each name once.
        IEnumerable<string> countryNames = Enumerable.Empty<string>();

        foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo ri = new RegionInfo(ci.Name);

            if (!countryNames.Contains(ri.EnglishName))
            {
                countryNames = countryNames.Append(ri.EnglishName);
            }
        }

        // Sometimes Ghana is needed but it can't be found with GetCultures().
        if (!countryNames.Contains("Ghana"))
        {
            countryNames = countryNames.Append("Ghana");
        }

        // Sorted with the default string comparer after the extra entry is added, so it lands in
        // alphabetical order rather than at the end.
        countryNames = countryNames.OrderBy(t => t);
        Countries = countryNames.ToObservableCollection();
    }

    /// <summary>
    /// Returning true lets Prism reuse this same instance whenever the registration view is
    /// navigated to again.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// Runs on the application dispatcher because the region's view collection belongs to the UI
    /// thread; the awaited operation completes once the removal has run.
    /// </summary>
    private async Task CloseRegistrationView()
    {
        await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Matches the view by its ToString text; SingleOrDefault yields null when no such view
            // exists and throws if two views match.
            object registrationView = regionManager.Regions[RegionNames.ContentRegion].Views.Where(t => t.ToString().Contains("RegistrationView")).SingleOrDefault();

            if (registrationView is not null)
            {
                regionManager.Regions[RegionNames.ContentRegion].Remove(registrationView);
            }
        }));
    }

    /// <summary>
    /// Builds the data model from the current field values first, so all later phases and error
    /// logs use the same snapshot. Expected failures show a specific message and return with the
    /// form still open for another attempt; unexpected ones also log the form data as JSON and
    /// close the view.
    /// </summary>
    private async Task HandleRegisterDiagprog4()
    {
        RegistrationDataModel registrationData = new RegistrationDataModel()
        {
            Name = Name,
            LastName = LastName,
            Email = EmailAddress,
            Country = SelectedCountry,
            Company = CompanyName,
        };

        try
        {
            ValidateFormData();
        }
        catch (InvalidRegistrationFormDataException invalidFormDataEx)
        {
            await ShowErrorDialog(invalidFormDataEx, invalidFormDataEx.Message);
            return;
        }
        catch (Exception ex)
        {
            string additionalInfo = JsonConvert.SerializeObject(registrationData);
            await ShowErrorDialog(ex, "Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.", additionalInfo);
            await CloseRegistrationView();
            return;
        }

        try
        {
            // By this point the server has not yet seen the data; a failure here leaves the device
            // unchanged.
            await SendRegistrationDataToServer(registrationData);
        }
        catch (ArgumentException argEx)
        {
            await ShowErrorDialog(argEx, "Encrypting process for provided data failed.\nRegistration was unsuccessful.");
            return;
        }
        catch (ServerRefusedToRegisterDeviceException serverRefusedEx)
        {
            await ShowErrorDialog(serverRefusedEx, serverRefusedEx.Message);
            return;
        }
        catch (InvalidChecksumException crc32Ex)
        {
            await ShowErrorDialog(crc32Ex, crc32Ex.Message);
            return;
        }
        catch (WebException webEx)
        {
            await ShowErrorDialog(webEx, "Failed to establish connection with registration server.\nMake sure that computer is connected to the internet.");
            return;
        }
        catch (Exception ex)
        {
            string additionalInfo = JsonConvert.SerializeObject(registrationData);
            await ShowErrorDialog(ex, "Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.", additionalInfo);
            await CloseRegistrationView();
            return;
        }

        try
        {
            // Runs only after the server accepted the data and returned a matching checksum.
            await WriteRegistrationDataToDevice(registrationData);
        }
        catch (IOException ioEx)
        {
            await ShowErrorDialog(ioEx, "It was not possible to write registration data into device.\nMake sure writing into specified location is allowed.");
            return;
        }
        catch (ArgumentException argEx)
        {
            await ShowErrorDialog(argEx, "Encrypting process for provided data failed.\nRegistration was unsuccessful.");
            return;
        }
        catch (RegistrationDataTooLongException dataTooLongEx)
        {
            await ShowErrorDialog(dataTooLongEx, dataTooLongEx.Message);
            return;
        }
        catch (UnsuccessfulStoringRegistrationInfosException unsuccessfulStoreEx)
        {
            await ShowErrorDialog(unsuccessfulStoreEx, unsuccessfulStoreEx.Message);
            return;
        }
        catch (ObjectDisposedException objectDisposedEx)
        {
            await ShowErrorDialog(objectDisposedEx, "Communication with device lost before saving data!\nRegistration was unsuccessful.");
            return;
        }
        catch (FormatException formatEx)
        {
            await ShowErrorDialog(formatEx, "Can not parse registration data to supported format!\nRegistration was unsuccessful.");
            return;
        }
        catch (OverflowException overflowEx)
        {
            await ShowErrorDialog(overflowEx, "Provided registration data has unsupported characters or is too long!\nRegistration was unsuccessful.");
            return;
        }
        catch (RankException rankEx)
        {
            await ShowErrorDialog(rankEx, "Provided registration data has unsupported size!\nRegistration was unsuccessful.");
            return;
        }
        catch (ArrayTypeMismatchException arrayTypeMismatchEx)
        {
            await ShowErrorDialog(arrayTypeMismatchEx, "Registration data has unsupported length!\nRegistration was unsuccessful.");
            return;
        }
        catch (InvalidCastException invalidCastEx)
        {
            await ShowErrorDialog(invalidCastEx, "Can not parse some of data to supported format!\nRegistration was unsuccessful.");
            return;
        }
        catch (NotSupportedException notSupportedEx)
        {
            await ShowErrorDialog(notSupportedEx, "Unable to write registration data!\nRegistration was unsuccessful.");
            return;
        }
        catch (Exception ex)
        {
            string additionalInfo = JsonConvert.SerializeObject(registrationData);
            await ShowErrorDialog(ex, "Unexpected error occurred!\nOur team has been informed about the problem and will take a look at it.", additionalInfo);
            await CloseRegistrationView();
            return;
        }

        string successMessage = "Registration successfuly completed!";
        // The success message appears only after both the server and the device write succeeded.
        await wrappedDialogService.ShowConfirmDialog(successMessage);

        await CloseRegistrationView();
    }

    /// <summary>
    /// Checks run in this order and the first failure throws, so the user sees one message at a
    /// time; company and email are not checked for emptiness here, and email is checked last
    /// through IsEmailAddressValid.
    /// </summary>
    private void ValidateFormData()
    {
        if (string.IsNullOrEmpty(Name) || string.IsNullOrWhiteSpace(Name))
        {
            throw new InvalidRegistrationFormDataException("Field 'Name' can not be empty!");
        }

        if (string.IsNullOrEmpty(LastName) || string.IsNullOrWhiteSpace(LastName))
        {
            throw new InvalidRegistrationFormDataException("Field 'Last name' can not be empty!");
        }

        if (string.IsNullOrEmpty(SelectedCountry) || string.IsNullOrWhiteSpace(SelectedCountry))
        {
            throw new InvalidRegistrationFormDataException("Field 'Country' can not be empty!");
        }

        if (!LicenseAgreementAccepted)
        {
            throw new InvalidRegistrationFormDataException("License agreement must be accepted!");
        }

        if (!IsEmailAddressValid())
        {
            throw new InvalidRegistrationFormDataException("Address email is invalid!");
        }
    }

    private bool IsEmailAddressValid()
    {
        try
        {
            MailAddress address = new MailAddress(EmailAddress);
            return address.Address == EmailAddress;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Posts the encrypted fields as form values along with the device serial number and language,
    /// then checks that the server echoed a CRC32 equal to one computed locally over the same
    /// values.
    /// </summary>
    private async Task SendRegistrationDataToServer(RegistrationDataModel registrationData)
    {
        RegistrationDataModel encryptedData = DataEncryptingService.EncryptRegData(registrationData);

        using (CustomWebClient client = new CustomWebClient())
        {
            Uri address = new Uri(AppConsts.DP4PHPRegistrationURL);
            NameValueCollection values = new NameValueCollection()
            {
                { "dp4sn", Diagprog4Device.SerialNumber },
                { "name", encryptedData.Name },
                { "lastname", encryptedData.LastName },
                { "company", encryptedData.Company },
                { "email", encryptedData.Email },
                { "country", encryptedData.Country },
                { "language", Diagprog4Device.Language.ToString() },
                { "AppVer", "2.24.01.23" },
            };

            // Response should contain Done followed by checksum number e.g. "Done 1175639477"
            byte[] response = await client.UploadValuesTaskAsync(address, values);
            string responseString = Encoding.UTF8.GetString(response);

            // Any reply without "Done" is treated as a refusal and its full text is put in the
            // message shown to the user.
            if (!responseString.Contains("Done"))
            {
                throw new ServerRefusedToRegisterDeviceException("Invalid response from the server: " + responseString + "!");
            }

            responseString = responseString.Trim();
            // Takes the second space-separated token of the trimmed reply; for "Done 1175639477"
            // that is 1175639477.
            uint serverChecksum = uint.Parse(responseString.Split(' ')[1]);
            uint clientChecksum;
            // Concatenated in the same order as the posted fields, with no separators, using the
            // encrypted values rather than the form text.
            string regDataConcatenated = Diagprog4Device.SerialNumber + encryptedData.Name + encryptedData.LastName + encryptedData.Company + encryptedData.Email + encryptedData.Country + Diagprog4Device.Language;

            // StreamWriter encodes as UTF-8 here, and Flush plus rewinding the stream is needed so
            // ComputeHash reads the written bytes from the start instead of an empty tail.
            using (MemoryStream stream = new MemoryStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                streamWriter.Write(regDataConcatenated);
                streamWriter.Flush();
                stream.Position = 0;
                using (Crc32ChecksumCalculationService crc32 = new Crc32ChecksumCalculationService())
                {
                    byte[] checksum = crc32.ComputeHash(stream);
                    // Reversing the four hash bytes before BitConverter.ToUInt32 makes the first
                    // hash byte the most significant one on a little-endian machine, giving the
                    // decimal number compared with the server's.
                    Array.Reverse(checksum);
                    clientChecksum = BitConverter.ToUInt32(checksum, 0);
                }
            }

            if (serverChecksum != clientChecksum)
            {
                throw new InvalidChecksumException($"Data corruption occured while sending registration data to the server!\nExpected checksum: {clientChecksum} but got {serverChecksum}.");
            }

            // Server registration successful!
        }
    }

    /// <summary>
    /// Writes the plain form data to device memory in 16-byte blocks, then a block holding its byte
    /// length and CRC32, and records the registration in the static device state only after the
    /// device confirms that last write.
    /// </summary>
    private async Task WriteRegistrationDataToDevice(RegistrationDataModel registrationData)
    {
        HidCommandModel hidCommand = new HidCommandModel();

        // The company is optional, so an empty value becomes one space, keeping five non-empty
        // newline-terminated fields; this changes the shared model object after it was already
        // sent to the server.
        if (string.IsNullOrEmpty(registrationData.Company) || string.IsNullOrWhiteSpace(registrationData.Company))
        {
            registrationData.Company = " ";
        }

        string regDataConcatenated = registrationData.Name + "\n" + registrationData.LastName + "\n" + registrationData.Company + "\n" + registrationData.Email + "\n" + registrationData.Country + "\n";
        byte[] registrationBuffer = Encoding.UTF8.GetBytes(regDataConcatenated);

        // The limit is on UTF-8 bytes, not characters, so non-ASCII text reaches it sooner.
        if (registrationBuffer.Length > 160)
        {
            throw new RegistrationDataTooLongException("Registration data is too long!\nMax 160 characters allowed.");
        }

        // If there are a lot of non-ascii characters, we can exceed max buffer length of 160 bytes. Recalculation is necessary.
        regDataConcatenated = Encoding.UTF8.GetString(registrationBuffer);
        // The checksum is computed from the text decoded back from the buffer and re-encoded as
        // UTF-8, so it covers the bytes written in the blocks below.
        byte[] crc = CalculateRegistrationChecksum(regDataConcatenated);

        ushort parameter = 0;

        // Example: a 40-byte buffer gives blocks at offsets 0, 16 and 32 with parameters
        // REGISTRATION_DATA+0, +1 and +2; the last block carries 8 bytes followed by zero padding.
        // The 160-byte limit means at most ten blocks.
        for (int i = 0; i < registrationBuffer.Length; i += 16)
        {
            // A fresh 60-byte array per block means bytes left over from the previous block never
            // carry into this one.
            hidCommand.Data = new byte[60];
            hidCommand.Command = (byte)DiagProdCommand.WRITE_MEMORY_BLOCK;

            ushort counter;

            if ((registrationBuffer.Length - i) > 16)
            {
                counter = 16;
            }
            else
            {
                counter = (ushort)(registrationBuffer.Length - i);
            }

            Array.Copy(registrationBuffer, i, hidCommand.Data, 0, counter);

            // After padding, counter is always 16, so every block reports a data count of 16 even
            // when it carries fewer real bytes.
            if (counter < 16)
            {
                while (counter < 16)
                {
                    hidCommand.Data[counter++] = 0;
                }
            }

            hidCommand.Parameter = (ushort)(DiagProdCommandParameter.REGISTRATION_DATA + parameter++);
            hidCommand.DataCounter = (byte)counter;

            byte[] response = await PlatformDiagprog4Device.ReadHidReport(hidCommand, false);
            // The reply to each data block is cleared without being read; only the final checksum
            // write is tested.
            Array.Clear(response, 0, response.Length);
        }

        hidCommand.Command = (byte)DiagProdCommand.WRITE_MEMORY_BLOCK;
        // Save registration CRC32 and its length in 16 byte buffer.
        hidCommand.Parameter = (ushort)DiagProdCommandParameter.REGISTRATION_CHECKSUM;
        hidCommand.Data = new byte[60];
        // The length fits in one byte because buffers longer than 160 bytes were already rejected;
        // the four CRC bytes follow in hash order, without the reversal used for the server check.
        hidCommand.Data[0] = (byte)registrationBuffer.Length;
        Array.Copy(crc, 0, hidCommand.Data, 1, 4);
        hidCommand.DataCounter = 16;

        byte[] result = await PlatformDiagprog4Device.ReadHidReport(hidCommand, false);

        // The device signals a stored record with 1 in the first reply byte; any other value
        // aborts before the static state is changed.
        if (result[0] != 1)
        {
            throw new UnsuccessfulStoringRegistrationInfosException("Unable to save registration informations into the device!");
        }

        Diagprog4Device.IsRegistered = true;
        Diagprog4Device.RegistrationInformations = registrationData;

        // Value '1' indicates that we have only user regdata. Value '2' indicates we used test instance.
        Diagprog4Device.RegistrationDataCounter = 1;
    }

    /// <summary>
    /// Hashes the UTF-8 form of the text and returns the four CRC32 bytes exactly as the
    /// calculation service produces them.
    /// </summary>
    private static byte[] CalculateRegistrationChecksum(string registrationString)
    {
        byte[] checksum = new byte[4];

        using (MemoryStream stream = new MemoryStream())
        using (StreamWriter streamWriter = new StreamWriter(stream))
        {
            streamWriter.Write(registrationString);
            streamWriter.Flush();
            stream.Position = 0;
            using (Crc32ChecksumCalculationService crc32 = new Crc32ChecksumCalculationService())
            {
                checksum = crc32.ComputeHash(stream);
            }
        }

        return checksum;
    }

    /// <summary>
    /// Logs the exception with any extra context before showing the message, so each failure shown
    /// to the user is also recorded; expected errors pass no extra context.
    /// </summary>
    private async Task ShowErrorDialog(Exception exception, string errorMessage, string additionalInfos = "")
    {
        logService.StoreExceptionDetails(exception, additionalInfos, "");
        await wrappedDialogService.ShowErrorDialog(errorMessage);
    }
}
