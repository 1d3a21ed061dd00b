/*
 * Drives a two-mode onboarding screen that either creates a new cloud salon account or links this
 * device to an existing one, with both paths gated by an SMS code. Every field edit flows through
 * a generated change hook into RefreshChecklist, which recomputes the Has* flags the view binds
 * to. SendOtpAsync must succeed first: it sets IsOtpSent, and in create mode it also stores the
 * challenge id that CreateAccountAsync later needs. Both finishing paths save the salon id to
 * settings and to the API options, attempt a subscription sync, and then call
 * FinishRegistrationAsync. That method updates the local owner employee, optionally installs
 * sample data, signs the owner in and opens the setup guide. Store ids recognised by
 * StoreTesterAccounts skip the network calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Data;
using SalonManagement.Helpers;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class CloudRegisterViewModel : ViewModelBase
{
    private readonly CloudRegistrationApiClient _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly SalonSubscriptionCoordinator _subscription;
    private readonly INavigationService _navigation;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly MainViewModel _main;
    private readonly DeviceIdentityService _devices;
    private readonly CloudSessionStore _session;
    private readonly SampleDataService _sampleData;
    /// <summary>
    /// Once true, salon name edits stop regenerating StoreId. It is set when a stored cloud id is
    /// prefilled or when the user types an id that differs from the generated one, and nothing here
    /// resets it to false.
    /// </summary>
    private bool _storeIdManuallyEdited;

    [ObservableProperty]
    private string _salonName = string.Empty;

    [ObservableProperty]
    private string _storeId = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _passcode = string.Empty;

    [ObservableProperty]
    private string _confirmPasscode = string.Empty;

    [ObservableProperty]
    private string _otpCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isOtpSent;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Returned by the activation code request in create mode and required by CreateAccountAsync
    /// before it verifies the code. ResetOtp clears it when the mode changes.
    /// </summary>
    private string _challengeId = string.Empty;
    /// <summary>
    /// Taken from the device identity loaded or created for the typed store id, and sent with the
    /// activation code request.
    /// </summary>
    private string _deviceId = string.Empty;

    [ObservableProperty]
    private bool _isFirstRun;

    [ObservableProperty]
    private bool _isLinkMode;

    [ObservableProperty]
    private string _title = "Create salon account";

    [ObservableProperty]
    private string _subtitle = "One-time setup for Salon Management";

    [ObservableProperty]
    private bool _hasInternet;

    [ObservableProperty]
    private bool _hasSalonName;

    [ObservableProperty]
    private bool _hasUsername;

    [ObservableProperty]
    private bool _hasPhone;

    [ObservableProperty]
    private bool _hasPasscode;

    [ObservableProperty]
    private bool _hasOtpReady;

    [ObservableProperty]
    private bool _hasLinkSalonId;

    [ObservableProperty]
    private bool _isPasscodeVisible;

    [ObservableProperty]
    private bool _passcodesDoNotMatch;

    /// <summary>
    /// The constructor replaces this default with the first-run store's preference, and
    /// OnIsLinkModeChanged forces it to false whenever link mode turns on.
    /// </summary>
    [ObservableProperty]
    private bool _includeSampleData = true;

    /// <summary>
    /// PageTitle and PageSubtitle have no generated notifications, so OnIsFirstRunChanged and
    /// OnIsLinkModeChanged raise PropertyChanged for them by hand.
    /// </summary>
    public string PageTitle => Title;

    public string PageSubtitle => Subtitle;

    /// <summary>
    /// These computed flags are likewise raised by hand from the IsOtpSent and IsLinkMode hooks;
    /// without that the view would keep stale values.
    /// </summary>
    public bool CanFinishCreate => !IsLinkMode && IsOtpSent;

    public bool CanFinishLink => IsLinkMode && IsOtpSent;

    public CloudRegisterViewModel(
        CloudRegistrationApiClient api,
        ISalonSettingsRepository settings,
        SalonCheckinApiOptions apiOptions,
        SalonSubscriptionCoordinator subscription,
        INavigationService navigation,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        IEmployeeRepository employees,
        IAuthService auth,
        MainViewModel main,
        DeviceIdentityService devices,
        CloudSessionStore session,
        SampleDataService sampleData)
    {
        _api = api;
        _settings = settings;
        _apiOptions = apiOptions;
        _subscription = subscription;
        _navigation = navigation;
        _firstRun = firstRun;
        _toast = toast;
        _employees = employees;
        _auth = auth;
        _main = main;
        _devices = devices;
        _session = session;
        _sampleData = sampleData;

        // If IsFirstRun stays at its default false, the assignment raises no change and
        // OnIsFirstRunChanged never runs, so ApplyTitles is called explicitly below.
        IsFirstRun = _firstRun.IsFirstRunSession;
        IncludeSampleData = _firstRun.IncludeSampleDataPreferred;
        ApplyTitles();
        // PrefillAsync is started without awaiting, so fields may be overwritten after
        // construction. RefreshChecklist runs now to give initial flags before the stored settings
        // arrive, and exceptions from the prefill are not observed here.
        _ = PrefillAsync();
        RefreshChecklist();
    }

    /// <summary>
    /// Link mode takes precedence over first run; the first-run and plain titles apply only in
    /// create mode.
    /// </summary>
    private void ApplyTitles()
    {
        if (IsLinkMode)
        {
            Title = "Link existing account";
            Subtitle = "Verify with Salon ID, username, phone, passcode, and SMS code.";
            return;
        }
            
        if (IsFirstRun)
        {
            Title = "Set up your salon";
            Subtitle = "Create a new account or link one you already have. Registration is required.";
        }
        else
        {
            Title = "Create salon account";
            Subtitle = "Internet + cell phone required. Creates your Salon ID on cymerex.";
        }
    }

    /// <summary>
    /// For a tester store id this switches to link mode, which also clears IncludeSampleData
    /// through its hook. It fills only blank fields, so anything the user already typed is kept.
    /// </summary>
    private void MaybeApplyStoreTesterDefaults(string? storeId)
    {
        if (!StoreTesterAccounts.IsTesterStore(storeId))
        {
            return;
        }

        IsLinkMode = true;
        if (string.IsNullOrWhiteSpace(Username))
        {
            Username = "storetester";
        }
        if (string.IsNullOrWhiteSpace(Phone))
        {
            Phone = "5550001234";
        }
        if (string.IsNullOrWhiteSpace(Passcode))
        {
            Passcode = "2468";
        }
    }

    /// <summary>
    /// Example: Passcode "12-34" reduces to "1234". In create mode, confirm "1234" makes
    /// HasPasscode true, while confirm "123" makes it false and sets PasscodesDoNotMatch. Phone
    /// "(555) 123-4567" has 10 digits, so HasPhone is true.
    /// </summary>
    private void RefreshChecklist()
    {
        // This checks only that a local network connection is available, not that the cloud
        // service can be reached.
        HasInternet = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        // The salon-name step counts as done only when a store id is present too, because that id
        // is normally generated from the name.
        HasSalonName = !string.IsNullOrWhiteSpace(SalonName) &&
                       !string.IsNullOrWhiteSpace(StoreId);
        HasUsername = !string.IsNullOrWhiteSpace(Username);
        HasPhone = PhoneDigits(Phone).Length >= 10;
        var pass = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirm = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        HasPasscode = IsLinkMode
            ? pass.Length >= 4 && pass.Length <= 6
            : pass.Length >= 4 && pass.Length <= 6 && pass == confirm;
        // The mismatch warning waits until something is typed into the confirm field, so an empty
        // confirm box shows no error.
        PasscodesDoNotMatch = !IsLinkMode && confirm.Length > 0 && pass != confirm;
        HasOtpReady = IsOtpSent && !string.IsNullOrWhiteSpace(OtpCode);
        HasLinkSalonId = !string.IsNullOrWhiteSpace(StoreId);
    }

    private static string PhoneDigits(string? phone)
        => new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Assigning SalonName runs OnSalonNameChanged, which already generates an id unless the flag
    /// is set. A stored cloud id then overwrites that id and locks it. The else branch covers a
    /// name that was already present when the generated id is still blank.
    /// </summary>
    private async Task PrefillAsync()
    {
        var s = await _settings.GetAsync();
        if (!string.IsNullOrWhiteSpace(s.SalonName))
        {
            SalonName = s.SalonName;
        }

        if (!string.IsNullOrWhiteSpace(s.CloudSalonId))
        {
            // The flag is set so that later name edits cannot replace the stored cloud id.
            _storeIdManuallyEdited = true;
            StoreId = s.CloudSalonId.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(SalonName) && string.IsNullOrWhiteSpace(StoreId))
        {
            StoreId = SalonIdGenerator.FromSalonName(SalonName);
        }

        RefreshChecklist();
    }

    /// <summary>
    /// While the id has not been edited by hand, it follows the name, and clearing the name clears
    /// the id.
    /// </summary>
    partial void OnSalonNameChanged(string value)
    {
        if (!_storeIdManuallyEdited)
        {
            StoreId = string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : SalonIdGenerator.FromSalonName(value);
        }
        RefreshChecklist();
    }

    /// <summary>
    /// The id counts as edited by hand only when it is non-blank and differs, after trimming and
    /// ignoring case, from what the current name would generate. That keeps the assignment from
    /// OnSalonNameChanged from setting the flag. With a blank name the flag never changes here.
    /// </summary>
    partial void OnStoreIdChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(SalonName))
        {
            var generated = SalonIdGenerator.FromSalonName(SalonName);
            if (!string.Equals(value?.Trim(), generated, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(value))
            {
                _storeIdManuallyEdited = true;
            }
        }
        MaybeApplyStoreTesterDefaults(value);
        RefreshChecklist();
    }

    partial void OnUsernameChanged(string value) => RefreshChecklist();

    partial void OnPhoneChanged(string value) => RefreshChecklist();

    partial void OnPasscodeChanged(string value) => RefreshChecklist();

    partial void OnConfirmPasscodeChanged(string value) => RefreshChecklist();

    partial void OnOtpCodeChanged(string value) => RefreshChecklist();

    /// <summary>
    /// A new code state changes HasOtpReady and both finish flags.
    /// </summary>
    partial void OnIsOtpSentChanged(bool value)
    {
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    partial void OnIsFirstRunChanged(bool value)
    {
        ApplyTitles();
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    /// <summary>
    /// Turning link mode off does not restore IncludeSampleData; the user must re-enable it.
    /// </summary>
    partial void OnIsLinkModeChanged(bool value)
    {
        if (value)
        {
            IncludeSampleData = false;
        }

        ApplyTitles();
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    [RelayCommand]
    private void RefreshInternet() => RefreshChecklist();

    [RelayCommand]
    private void TogglePasscodeVisibility()
    {
        IsPasscodeVisible = !IsPasscodeVisible;
    }

    /// <summary>
    /// Switching modes discards any pending code and challenge, because the two modes request and
    /// verify codes through different endpoints.
    /// </summary>
    [RelayCommand]
    private void ShowCreateMode()
    {
        IsLinkMode = false;
        ResetOtp();
    }

    [RelayCommand]
    private void ShowLinkMode()
    {
        IsLinkMode = true;
        ResetOtp();
    }

    private void ResetOtp()
    {
        _challengeId = string.Empty;
        IsOtpSent = false;
        OtpCode = string.Empty;
        StatusMessage = string.Empty;
        RefreshChecklist();
    }

    /// <summary>
    /// The checks run in order: id, username and phone; then passcode length; then code present.
    /// For non-tester input it verifies the SMS code first, then the username and passcode, and
    /// uses the store id returned with the code over the typed one. Tester input skips all of that,
    /// and TryRegisterDeviceAsync is not called, so no auth token is saved.
    /// </summary>
    [RelayCommand]
    private async Task LinkExistingAsync()
    {
        if (IsBusy) return;

        var id = (StoreId ?? string.Empty).Trim();
        var username = (Username ?? string.Empty).Trim();
        var phone = (Phone ?? string.Empty).Trim();
        // Non-digits are stripped here rather than rejected, unlike the stricter check in
        // SendOtpAsync.
        var pass = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(username) ||
            PhoneDigits(phone).Length < 10)
        {
            StatusMessage = "Enter Salon ID, username, and the phone on the account.";
            return;
        }

        if (pass.Length < 4 || pass.Length > 6)
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as the owner dashboard.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Verifying SMS code…";
        try
        {
            var canonicalId = id;
            if (!StoreTesterAccounts.Matches(id, username, phone, pass))
            {
                var (otpOk, otpStatus, otpBody) =
                    await _api.VerifyPosLoginOtpAsync(id, phone, OtpCode.Trim()).ConfigureAwait(true);
                if (!otpOk)
                {
                    // Status 0 is treated as no connection. Any other failure shows the server's
                    // error or message field when present.
                    StatusMessage = otpStatus switch
                    {
                        0 => "No internet. Check your connection and try again.",
                        _ => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message") ??
                             "Invalid or expired code. Request a new SMS code."
                    };
                    return;
                }

                StatusMessage = "Checking username and passcode…";
                var login = await _api.LoginAsync(id, username, pass).ConfigureAwait(true);
                // A blank login response is treated as wrong credentials, even though the SMS code
                // already passed.
                if (string.IsNullOrWhiteSpace(login))
                {
                    StatusMessage = "SMS matched, but username or passcode is wrong.";
                    return;
                }

                // The id echoed by the server is stored, so different casing or spacing in the
                // typed id does not end up in settings.
                canonicalId = CloudRegistrationApiClient.ReadJsonString(otpBody, "storeId") ?? id;
                await TryRegisterDeviceAsync(
                        canonicalId,
                        CloudRegistrationApiClient.ReadJsonString(login, "token", "accessToken", "verificationToken"))
                    .ConfigureAwait(true);
            }

            // Settings are saved before the API options and before the subscription sync, so the
            // link holds even if the sync throws.
            var settings = await _settings.GetAsync();
            if (!string.IsNullOrWhiteSpace(SalonName))
            {
                settings.SalonName = SalonName.Trim();
            }

            settings.Phone = phone;
            settings.CloudSalonId = canonicalId;
            await _settings.UpdateAsync(settings);
            SalonCheckinApiOptionsStore.SaveSalonId(_apiOptions, canonicalId);
            try
            {
                await _subscription.SyncAsync(canonicalId).ConfigureAwait(true);
            }
            catch
            {
                // Subscription sync is optional.
            }
            // The owner's display name falls back to the username when no salon name was entered.
            await FinishRegistrationAsync(
                passcode: pass,
                phone: phone,
                displayName: string.IsNullOrWhiteSpace(SalonName) ? username : SalonName,
                status: $"Account linked. Salon ID: {canonicalId}.").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        // During first run there is nowhere to go back to, so the command does nothing.
        if (IsFirstRun)
        {
            return;
        }

        _navigation.NavigateTo<SettingsViewModel>();
    }

    /// <summary>
    /// Forces first-run state, which also blocks Back and switches to the first-run titles unless
    /// link mode is on.
    /// </summary>
    public void OnResumed()
    {
        IsFirstRun = true;
        ApplyTitles();
        RefreshChecklist();
    }

    [RelayCommand]
    private async Task SendOtpAsync()
    {
        if (IsBusy) return;

        // Refreshing first makes HasInternet current before it is checked.
        RefreshChecklist();
        if (!HasInternet)
        {
            StatusMessage = "Connect to the internet, then try again.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(StoreId) ||
            string.IsNullOrWhiteSpace(Phone) || string.IsNullOrWhiteSpace(Passcode) ||
            (!IsLinkMode && string.IsNullOrWhiteSpace(ConfirmPasscode)))
        {
            StatusMessage = "Fill Salon ID, username, phone, and passcode.";
            return;
        }

        // The trimmed passcode must be all digits: " 1234 " passes, but "12a4" reduces to "124"
        // and is rejected on both length and equality.
        var passDigits = new string(Passcode.Trim().Where(char.IsDigit).ToArray());
        if (passDigits.Length < 4 || passDigits.Length > 6 ||
            passDigits != Passcode.Trim())
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as the owner dashboard.";
            return;
        }

        if (!IsLinkMode)
        {
            var confirmDigits = new string(ConfirmPasscode.Trim().Where(char.IsDigit).ToArray());
            if (passDigits != confirmDigits)
            {
                StatusMessage = "Passcodes do not match.";
                return;
            }
        }

        IsBusy = true;
        StatusMessage = "Sending SMS code…";
        try
        {
            // The tester path succeeds without any network call; it marks the code as sent and
            // pre-fills the code field.
            if (StoreTesterAccounts.TryHandleOtpRequest(
                    StoreId, Username, Phone, Passcode,
                    out var testerOk, out var testerMessage))
            {
                if (!testerOk)
                {
                    StatusMessage = testerMessage;
                    return;
                }

                IsOtpSent = true;
                OtpCode = "2468";
                StatusMessage = testerMessage;
                return;
            }

            // Link mode stores no challenge id; LinkExistingAsync later verifies the code with the
            // store id and phone instead.
            if (IsLinkMode)
            {
                var (otpOk, otpStatus, otpBody) = await _api.RequestPosLoginOtpAsync(
                    StoreId.Trim(),
                    Phone.Trim(),
                    Username.Trim()).ConfigureAwait(true);

                if (!otpOk)
                {
                    StatusMessage = otpStatus switch
                    {
                        0 => "No internet or SMS unavailable. Check your connection and try again.",
                        404 => "No account matches that Salon ID and phone.",
                        429 => "Too many attempts. Wait a minute and try again.",
                        _ => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message") ??
                             "Could not send the SMS code. Check Salon ID and phone."
                    };
                    return;
                }

                IsOtpSent = true;
                StatusMessage = CloudRegistrationApiClient.ReadJsonString(otpBody, "message") ??
                                "Code sent. Enter the SMS code below.";
                return;
            }

            var device = _devices.LoadOrCreate(StoreId.Trim());
            _deviceId = device.DeviceId;
            var (ok, status, body) = await _api.RequestActivationOtpAsync(
                StoreId.Trim(), _deviceId, Phone.Trim()).ConfigureAwait(true);
            // The challenge id is read even from a failed response. The request counts as failed
            // if either the status is not ok or no challenge id came back.
            _challengeId = CloudRegistrationApiClient.ReadJsonString(body, "challengeId") ?? string.Empty;
            if (!ok || string.IsNullOrWhiteSpace(_challengeId))
            {
                StatusMessage = status switch
                {
                    0 => "No internet or SMS service unavailable. Check your connection and try again.",
                    409 or 404 => CloudRegistrationApiClient.ReadJsonString(body, "error", "message") ??
                                    "This Salon ID already exists. Switch to Link account and use the phone on file.",
                    429 => "Too many attempts. Wait a minute and try again.",
                    _ => CloudRegistrationApiClient.ReadJsonString(body, "error", "message") ??
                         "Could not start phone verification. Check the phone number and try again."
                };
                return;
            }

            IsOtpSent = true;
            StatusMessage = "Code sent. Enter the SMS code below.";
        }
        finally
        {
            // Refreshing here updates HasOtpReady and the other flags after every exit, including
            // early returns.
            IsBusy = false;
            RefreshChecklist();
        }
    }

    [RelayCommand]
    private async Task CreateAccountAsync()
    {
        if (IsBusy) return;

        // Tester credentials are handled as a link. IsBusy is still false at this point, so
        // LinkExistingAsync's own busy check passes.
        if (StoreTesterAccounts.Matches(StoreId, Username, Phone, Passcode))
        {
            await LinkExistingAsync().ConfigureAwait(true);
            return;
        }

        var passDigits = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirm = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        // The match is checked again because the fields may have been edited after the code was
        // sent.
        if (passDigits != confirm)
        {
            StatusMessage = "Passcodes do not match.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_challengeId))
        {
            StatusMessage = "Send the SMS code first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Verifying phone…";
        try
        {
            var otpBody = await _api.VerifyActivationOtpAsync(
                _challengeId,
                OtpCode.Trim()).ConfigureAwait(true);

            var verificationToken = CloudRegistrationApiClient.ReadJsonString(otpBody, "verificationToken", "token");
            if (string.IsNullOrWhiteSpace(verificationToken))
            {
                // A null body is treated as no connection. Any other body without a token means
                // the code was wrong or expired.
                StatusMessage = otpBody == null
                    ? "No internet. Check your connection and try again."
                    : "Invalid or expired code. Request a new SMS code.";
                return;
            }

            StatusMessage = "Creating salon account…";
            var username = Username.Trim();
            var pass = Passcode.Trim();
            var phone = Phone.Trim();
            var storeId = StoreId.Trim();

            var (reg, regStatus, regBody) = await _api.RegisterStoreOwnerAsync(
                storeId,
                username,
                phone,
                pass,
                salonName: SalonName).ConfigureAwait(true);
            // A 409 is let through: the account may already exist, for example from an earlier
            // attempt. The login below then decides whether these credentials own it.
            if (!reg && regStatus != 409)
            {
                StatusMessage = regStatus switch
                {
                    0 => "No internet. Check your connection and try again.",
                    429 => "Too many attempts. Wait a minute and try again.",
                    _ => !string.IsNullOrWhiteSpace(regBody)
                        ? regBody
                        : "Could not create account. Try a different Salon ID or username."
                };
                return;
            }

            var login = await _api.LoginAsync(storeId, username, pass).ConfigureAwait(true);
            // If registration failed with 409 and login also fails, the id belongs to someone
            // else, so the user is directed to link mode.
            if (!reg && string.IsNullOrWhiteSpace(login))
            {
                StatusMessage = "This Salon ID already exists. Switch to Link account and use the phone on file.";
                return;
            }
            // When login returns no token, the verification token from the SMS step is used for
            // device registration instead.
            var authToken = CloudRegistrationApiClient.ReadJsonString(login, "token", "accessToken")
                            ?? verificationToken;

            await TryRegisterDeviceAsync(storeId, authToken).ConfigureAwait(true);

            var settings = await _settings.GetAsync();
            if (!string.IsNullOrWhiteSpace(SalonName))
            {
                settings.SalonName = SalonName.Trim();
            }

            // The stored phone is replaced only when one was entered, so a blank field keeps the
            // existing value.
            if (!string.IsNullOrWhiteSpace(Phone))
            {
                settings.Phone = Phone.Trim();
            }

            settings.CloudSalonId = storeId;
            await _settings.UpdateAsync(settings);
            SalonCheckinApiOptionsStore.SaveSalonId(_apiOptions, storeId);
            try
            {
                await _subscription.SyncAsync(storeId).ConfigureAwait(true);
            }
            catch
            {
                // Subscription sync is optional; account is already created.
            }
            await FinishRegistrationAsync(
                passcode: pass,
                phone: phone,
                displayName: string.IsNullOrWhiteSpace(SalonName) ? username : SalonName,
                status: $"Salon account ready. Salon ID: {storeId}.").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The owner is updated first so its id is known for sign-in. The sample-data preference is
    /// saved and then consumed on both branches. Whether or not sample data installs, its message
    /// is appended to the status, and a successful install also marks the staff and services steps
    /// done.
    /// </summary>
    private async Task FinishRegistrationAsync(
        string passcode,
        string phone,
        string displayName,
        string status)
    {
        var ownerId = await ApplyLocalOwnerAsync(passcode, phone, displayName).ConfigureAwait(true);
        _firstRun.SetIncludeSampleDataPreferred(IncludeSampleData);
        _firstRun.BeginSetupGuide();
        if (IncludeSampleData)
        {
            var sample = await _sampleData.InstallAsync().ConfigureAwait(true);
            _firstRun.ConsumeIncludeSampleDataPreferred();
            if (sample.Success)
            {
                _firstRun.MarkStaffDone();
                _firstRun.MarkServicesDone();
                status = $"{status} {sample.Message}";
            }
            else if (!string.IsNullOrWhiteSpace(sample.Message))
            {
                status = $"{status} {sample.Message}";
            }
        }
        else
        {
            _firstRun.ConsumeIncludeSampleDataPreferred();
        }

        StatusMessage = status;
        // The toast text follows the user's choice, not the install result, so it mentions sample
        // data even when installation failed.
        _toast.Show(IncludeSampleData
            ? "Account ready. Sample staff & menu loaded — review them in Setup."
            : "Account ready. Finish setup: add your staff and services.");
        // Sign-in is skipped when no local employee could be found, but the setup guide still
        // opens.
        if (ownerId.HasValue)
        {
            await _auth.LoginVerifiedEmployeeAsync(ownerId.Value, "Passcode").ConfigureAwait(true);
        }

        _main.OpenSetupGuide();
    }

    /// <summary>
    /// Chooses the first active Owner, or else the active employee with the lowest Id, and returns
    /// null when there are none. The record is reloaded by id before it is edited. The passcode is
    /// stored only as a hash.
    /// </summary>
    private async Task<int?> ApplyLocalOwnerAsync(string passcode, string phone, string displayName)
    {
        var employees = await _employees.GetActiveAsync().ConfigureAwait(true);
        var owner = employees.FirstOrDefault(e => e.Role == Models.EmployeeRole.Owner)
                    ?? employees.OrderBy(e => e.Id).FirstOrDefault();
        if (owner == null) return null;

        var employee = await _employees.GetByIdAsync(owner.Id).ConfigureAwait(true);
        if (employee == null) return null;

        employee.PasscodeHash = SeedData.HashPasscode(passcode);
        if (!string.IsNullOrWhiteSpace(phone))
        {
            employee.Phone = phone.Trim();
        }

        if (!string.IsNullOrWhiteSpace(displayName))
        {
            // A display name replaces the employee's name only when that name is empty or equals
            // "Owner" ignoring case, so a real name already entered is kept.
            if (string.IsNullOrWhiteSpace(employee.FullName) ||
                employee.FullName.Equals("Owner", StringComparison.OrdinalIgnoreCase))
            {
                employee.FullName = displayName.Trim();
            }
        }

        await _employees.UpdateAsync(employee).ConfigureAwait(true);
        return employee.Id;
    }

    private async Task TryRegisterDeviceAsync(string storeId, string? authToken)
    {
        // The token is handed to the session store before any check, so a tester store or a null
        // token is passed along as well.
        _session.SaveAuthToken(authToken);
        if (StoreTesterAccounts.IsTesterStore(storeId) || string.IsNullOrWhiteSpace(authToken))
        {
            return;
        }
        // Registration failures are swallowed so that setup can continue without a registered
        // device.
        try
        {
            var identity = _devices.LoadOrCreate(storeId);
            await _api.RegisterDeviceAsync(authToken, identity).ConfigureAwait(true);
        }
        catch
        {
            // Device registration is optional during setup.
        }
    }
}
