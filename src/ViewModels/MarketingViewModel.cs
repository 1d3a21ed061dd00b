/*
 * Runs an admin marketing screen where the admin edits review and birthday SMS settings, browses
 * and searches a local client directory, and writes promotional texts with an optional discount
 * offer. The constructor builds the template and discount lists, then starts LoadAsync without
 * waiting for it, which pulls local and cloud settings and the birthday and log lists. The Panel
 * string picks the visible sub-panel, and opening "clients" loads local rows before pulling fresh
 * ones, whose Pulled event reloads the rows on the UI thread. Discount kind, chip and amount are
 * kept in step through ApplyDiscountChip and MarkChipForAmount, while RefreshPromoText rewrites
 * the message around the current offer. Sending checks the message, cloud access, token, wallet
 * credit and recipients, then texts each client a message personalized by RenderPromo.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>Admin Marketing workspace: review SMS, birthday SMS, and the client directory.</summary>
public partial class MarketingViewModel : ViewModelBase
{
    private readonly ILanguageService _loc;
    private readonly ISalonCheckinApiClient _api;
    private readonly ISalonSettingsRepository _settings;
    private readonly IClientDirectoryService _clients;
    private readonly CloudSessionStore _cloudSession;
    private readonly SmsStoreWalletClient _smsWallet;
    private readonly IKioskConfirmService _confirm;

    public string Title { get; }
    public string Subtitle { get; }
    /// <summary>
    /// Computed from Panel, so these four flags only update because OnPanelChanged raises them; any
    /// non-empty Panel counts as a setup panel being open.
    /// </summary>
    public bool IsSetupOpen => !string.IsNullOrEmpty(Panel);
    public bool IsReviewsOpen => Panel == "reviews";
    public bool IsBirthdayOpen => Panel == "birthday";
    public bool IsClientsOpen => Panel == "clients";

    [ObservableProperty] private bool _reviewSmsEnabled;
    [ObservableProperty] private string _googleReviewUrl = string.Empty;
    /// <summary>
    /// Three hours is also the value Apply falls back to when the cloud returns a delay of zero or
    /// less.
    /// </summary>
    [ObservableProperty] private int _reviewDelayHours = 3;
    [ObservableProperty] private string _reviewTemplate = string.Empty;
    [ObservableProperty] private bool _birthdaySmsEnabled;
    [ObservableProperty] private string _birthdayTemplate = string.Empty;
    /// <summary>
    /// Apply replaces this only when the cloud returns a non-blank time zone id, so an empty cloud
    /// value keeps the current choice.
    /// </summary>
    [ObservableProperty] private string _timeZoneId = "Eastern Standard Time";
    [ObservableProperty] private string _addName = string.Empty;
    [ObservableProperty] private string _addPhone = string.Empty;
    [ObservableProperty] private string _addMonth = string.Empty;
    [ObservableProperty] private string _addDay = string.Empty;
    [ObservableProperty] private string? _panel;
    [ObservableProperty] private string _clientSearch = string.Empty;
    [ObservableProperty] private string _promoMessage = string.Empty;
    /// <summary>
    /// Not observable: LoadAsync fills it from local settings and Apply overrides it with a
    /// non-blank cloud name, so anything showing it must be raised by hand, as LoadAsync does for
    /// PromoPreview.
    /// </summary>
    private string _salonName = string.Empty;
    [ObservableProperty] private string _habitSummary = string.Empty;
    [ObservableProperty] private string _aiPrompt = string.Empty;
    [ObservableProperty] private bool _isGenerating;
    /// <summary>
    /// Raised from OnIsGeneratingChanged, because it is computed from IsGenerating.
    /// </summary>
    public bool CanGenerate => !IsGenerating;
    [ObservableProperty] private PromoTemplateItem? _selectedTemplate;
    [ObservableProperty] private DiscountKindItem? _selectedDiscountKind;
    [ObservableProperty] private DiscountChipItem? _selectedDiscountChip;
    [ObservableProperty] private string _discountAmount = string.Empty;
    /// <summary>
    /// False for the "none" kind or when no kind is selected.
    /// </summary>
    public bool HasDiscount => SelectedDiscountKind?.Key is "dollar" or "percent";
    public string DiscountAmountLabel
        => SelectedDiscountKind?.Key == "percent" ? _loc.T("MktDiscAmountPercent") : _loc.T("MktDiscAmountDollar");
    /// <summary>
    /// Rebuilt from DiscountAmount and the kind on every read; RefreshPromoText raises its change
    /// notice.
    /// </summary>
    public string OfferText => BuildOfferText();
    /// <summary>
    /// The offer text RefreshPromoText last placed in the message, kept so the next refresh can
    /// find it and swap it for the new offer.
    /// </summary>
    private string _lastOffer = string.Empty;
    public string PromoCharCount => _loc.T("MktPromoChars", PromoMessage.Trim().Length);
    /// <summary>
    /// Set around code-driven writes to DiscountAmount so OnDiscountAmountChanged skips chip
    /// matching and the promo refresh that the calling method already performs.
    /// </summary>
    private bool _refreshingPromo;
    /// <summary>
    /// The gate lets one LoadClientsAsync run at a time, and the ticket counter lets a load that
    /// has been overtaken by a newer call give up.
    /// </summary>
    private readonly SemaphoreSlim _clientLoadGate = new(1, 1);
    private int _clientLoadTicket;

    public string PromoPreview
    {
        get
        {
            // Previews with the first selected client, or the first listed row if none is
            // selected; with no rows the name is null, so {hi} renders as plain "Hi".
            if (string.IsNullOrWhiteSpace(PromoMessage)) return string.Empty;
            var first = Clients.FirstOrDefault(c => c.IsSelected) ?? Clients.FirstOrDefault();
            return RenderPromo(PromoMessage, first?.Profile.Name, _salonName, OfferText);
        }
    }

    public ObservableCollection<CloudMarketingClientDto> UpcomingBirthdays { get; } = new();
    public ObservableCollection<CloudMarketingLogDto> RecentLogs { get; } = new();
    public ObservableCollection<ClientDirectoryRow> Clients { get; } = new();
    public ObservableCollection<PromoTemplateItem> Templates { get; } = new();
    public ObservableCollection<DiscountKindItem> DiscountKinds { get; } = new();
    public ObservableCollection<DiscountChipItem> DiscountChips { get; } = new();

    public string[] TimeZones { get; } =
        ["Eastern Standard Time", "Central Standard Time", "Mountain Standard Time", "Pacific Standard Time"];

    public MarketingViewModel(
        ILanguageService loc,
        ISalonCheckinApiClient api,
        ISalonSettingsRepository settings,
        IClientDirectoryService clients,
        CloudSessionStore cloudSession,
        SmsStoreWalletClient smsWallet,
        IKioskConfirmService confirm)
    {
        _loc = loc;
        _api = api;
        _settings = settings;
        _clients = clients;
        _cloudSession = cloudSession;
        _smsWallet = smsWallet;
        _confirm = confirm;

        Title = loc.T("Marketing");
        Subtitle = loc.T("MktSetupHint");
        // RebuildDiscountKinds selects "none" through SetDiscountKind, which runs RefreshPromoText
        // while the template and message are still empty, so the message stays empty.
        RebuildTemplates();
        RebuildDiscountKinds();
        _clients.Pulled += OnClientsPulled;
        // Not awaited, so the constructor returns at once and the loaded values arrive later
        // through change notifications.
        _ = LoadAsync();
    }

    private void OnClientsPulled(object? sender, ClientPullResult result)
    {
        // Pulls that changed nothing leave the list and status alone.
        if (!result.Changed) return;
        // Work is posted to the WPF dispatcher so the collection and status updates run on the UI
        // thread whatever thread raised the event; with no running Application nothing happens.
        var app = System.Windows.Application.Current;
        if (app is null) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            // Checked at dispatch time, so a panel closed in the meantime is not reloaded.
            if (!IsClientsOpen) return;
            _ = LoadClientsAsync();
            // LAN is tested before cloud and cloud before kiosk; a result with none of these flags
            // keeps the current message.
            StatusMessage = result switch
            {
                { FromLan: true } => _loc.T("MktClientsPulledLan", result.Count),
                { FromCloud: true } => _loc.T("MktClientsPulled", result.Count),
                { FromKiosk: true } => _loc.T("MktClientsPulledKiosk", result.Count),
                _ => StatusMessage,
            };
        });
    }

    // ------------------------------------------------------------ commands

    [RelayCommand]
    private void OpenReviews() => Panel = "reviews";

    [RelayCommand]
    private void OpenBirthday() => Panel = "birthday";

    [RelayCommand]
    private void OpenClients() => Panel = "clients";

    [RelayCommand]
    private void ClosePanel() => Panel = null;

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var c in Clients) c.IsSelected = true;
        OnPropertyChanged(nameof(PromoPreview));
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var c in Clients) c.IsSelected = false;
        OnPropertyChanged(nameof(PromoPreview));
    }

    [RelayCommand]
    private void ApplyTemplate(PromoTemplateItem? item)
    {
        if (item is null) return;
        SelectedTemplate = item;
        // Selection is by reference, so exactly the applied item is highlighted.
        foreach (var t in Templates) t.IsSelected = ReferenceEquals(t, item);
        // A prompt is only replaced when blank or still equal to some template title, so text the
        // admin typed survives; switching templates carries the title along.
        if (string.IsNullOrWhiteSpace(AiPrompt) || Templates.Any(t => t.Title == AiPrompt))
            AiPrompt = item.Title;
        // With a template selected, RefreshPromoText starts from its body, so the message is
        // replaced by that body plus the current offer.
        RefreshPromoText();
    }

    [RelayCommand]
    private void SetDiscountKind(DiscountKindItem? item)
    {
        if (item is null) return;
        SelectedDiscountKind = item;
        foreach (var k in DiscountKinds) k.IsSelected = ReferenceEquals(k, item);
        // Chips must be rebuilt for the new kind before one can be chosen or matched.
        RebuildDiscountChips();
        switch (item.Key)
        {
            case "dollar":
            case "percent":
                // With no amount or no chip chosen, the first chip is applied, e.g. moving from
                // "none" to percent picks the "10" chip.
                if (string.IsNullOrWhiteSpace(DiscountAmount) || SelectedDiscountChip is null)
                {
                    var first = DiscountChips.FirstOrDefault();
                    if (first is not null) ApplyDiscountChip(first);
                }
                else
                {
                    // A typed amount is kept and only re-matched, e.g. dollar 15 switched to
                    // percent highlights the 15 chip, while dollar 5 switched to percent clears
                    // the chip selection.
                    MarkChipForAmount(DiscountAmount);
                }
                break;
            default:
                // Guarded so clearing the amount does not trigger chip matching and a second
                // refresh.
                _refreshingPromo = true;
                DiscountAmount = string.Empty;
                _refreshingPromo = false;
                SelectedDiscountChip = null;
                break;
        }
        OnPropertyChanged(nameof(HasDiscount));
        OnPropertyChanged(nameof(DiscountAmountLabel));
        RefreshPromoText();
    }

    [RelayCommand]
    private void SetDiscountChip(DiscountChipItem? item)
    {
        if (item is null) return;
        ApplyDiscountChip(item);
        RefreshPromoText();
    }

    partial void OnPanelChanged(string? value)
    {
        OnPropertyChanged(nameof(IsSetupOpen));
        OnPropertyChanged(nameof(IsReviewsOpen));
        OnPropertyChanged(nameof(IsBirthdayOpen));
        OnPropertyChanged(nameof(IsClientsOpen));
        // Opening the clients panel refreshes the rows each time; other panels load nothing.
        if (value == "clients") _ = RefreshClientsPanelAsync();
    }

    /// <summary>
    /// Every keystroke starts a load, and the ticket check lets only the latest one fill the list.
    /// </summary>
    partial void OnClientSearchChanged(string value) => _ = LoadClientsAsync();

    partial void OnPromoMessageChanged(string value)
    {
        OnPropertyChanged(nameof(PromoCharCount));
        OnPropertyChanged(nameof(PromoPreview));
    }

    partial void OnIsGeneratingChanged(bool value) => OnPropertyChanged(nameof(CanGenerate));

    /// <summary>
    /// Only amounts typed by the user get here; code-driven writes are filtered by
    /// _refreshingPromo.
    /// </summary>
    partial void OnDiscountAmountChanged(string value)
    {
        if (_refreshingPromo) return;
        MarkChipForAmount(value);
        RefreshPromoText();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Without cloud access nothing is saved locally either; the admin only gets a status
        // message.
        if (!_api.IsEnabled)
        {
            StatusMessage = _loc.T("MktNeedCloud");
            return;
        }

        // ConfigureAwait(true) keeps the continuations on the UI context, where the bound
        // properties are set.
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        // The salon name comes from local settings here, not from _salonName.
        var dto = new CloudMarketingSettingsDto
        {
            SalonName = settings.SalonName ?? string.Empty,
            TimeZoneId = TimeZoneId,
            ReviewSmsEnabled = ReviewSmsEnabled,
            GoogleReviewUrl = GoogleReviewUrl.Trim(),
            ReviewDelayHours = ReviewDelayHours,
            ReviewTemplate = ReviewTemplate.Trim(),
            BirthdaySmsEnabled = BirthdaySmsEnabled,
            BirthdayTemplate = BirthdayTemplate.Trim(),
        };

        // A null reply means the save failed; on success the returned settings are applied so the
        // defaults and fallbacks in Apply show on screen.
        var saved = await _api.SaveMarketingSettingsAsync(dto).ConfigureAwait(true);
        StatusMessage = saved is null ? _loc.T("MktSaveFailed") : _loc.T("MktSaved");
        if (saved is not null) Apply(saved);
    }

    [RelayCommand]
    private async Task AddBirthdayAsync()
    {
        // Only checks that both parse as integers; month and day ranges are left to the API.
        if (!int.TryParse(AddMonth, out var month) || !int.TryParse(AddDay, out var day))
        {
            StatusMessage = _loc.T("MktBirthdayInvalid");
            return;
        }

        var ok = await _api.UpsertMarketingClientAsync(AddPhone, AddName, month, day).ConfigureAwait(true);
        StatusMessage = ok ? _loc.T("MktBirthdaySaved") : _loc.T("MktBirthdaySaveFailed");
        if (!ok) return;

        // Fields are cleared only after a successful save, so a failed entry can be corrected and
        // resent.
        AddName = string.Empty;
        AddPhone = string.Empty;
        AddMonth = string.Empty;
        AddDay = string.Empty;
        await RefreshListsAsync().ConfigureAwait(true);
    }

    // ------------------------------------------------------------ load

    private async Task LoadAsync()
    {
        // Local settings load first so _salonName is set even when the cloud returns no settings.
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        _salonName = settings.SalonName ?? string.Empty;

        var dto = await _api.GetMarketingSettingsAsync().ConfigureAwait(true);
        if (dto is not null) Apply(dto);

        await RefreshListsAsync().ConfigureAwait(true);
        // Raised by hand because PromoPreview reads _salonName, which has no change notice.
        OnPropertyChanged(nameof(PromoPreview));
    }

    private async Task RefreshListsAsync()
    {
        // Each list is emptied before its await, so it shows empty until the new items arrive.
        UpcomingBirthdays.Clear();
        foreach (var c in await _api.GetUpcomingBirthdaysAsync().ConfigureAwait(true)) UpcomingBirthdays.Add(c);

        RecentLogs.Clear();
        foreach (var l in await _api.GetMarketingLogsAsync().ConfigureAwait(true)) RecentLogs.Add(l);
    }

    private void Apply(CloudMarketingSettingsDto dto)
    {
        ReviewSmsEnabled = dto.ReviewSmsEnabled;
        GoogleReviewUrl = dto.GoogleReviewUrl ?? string.Empty;
        // A delay of zero or less falls back to 3 hours; blank templates below fall back to the
        // text for their default keys.
        ReviewDelayHours = dto.ReviewDelayHours > 0 ? dto.ReviewDelayHours : 3;
        ReviewTemplate = string.IsNullOrWhiteSpace(dto.ReviewTemplate)
            ? _loc.T("MktReviewTemplateDefault") : dto.ReviewTemplate;
        BirthdaySmsEnabled = dto.BirthdaySmsEnabled;
        BirthdayTemplate = string.IsNullOrWhiteSpace(dto.BirthdayTemplate)
            ? _loc.T("MktBirthdayTemplateDefault") : dto.BirthdayTemplate;
        if (!string.IsNullOrWhiteSpace(dto.TimeZoneId)) TimeZoneId = dto.TimeZoneId;
        if (!string.IsNullOrWhiteSpace(dto.SalonName)) _salonName = dto.SalonName;
    }

    /// <summary>
    /// Local rows appear first; the pull that follows reloads them through OnClientsPulled only if
    /// its result is flagged as changed.
    /// </summary>
    private async Task RefreshClientsPanelAsync()
    {
        await LoadClientsAsync().ConfigureAwait(true);
        await _clients.PullAsync(background: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PullClientsAsync()
    {
        // Unlike the panel refresh, this reloads after the pull whatever the result and reports
        // it.
        var result = await _clients.PullAsync(background: false).ConfigureAwait(true);
        await LoadClientsAsync().ConfigureAwait(true);
        // Order matters: the "cloud-miss" error beats the empty case, and combined sources beat
        // single ones, e.g. a result from cloud, LAN and kiosk matches the cloud-and-kiosk case
        // first.
        StatusMessage = result switch
        {
            { Count: 0, Error: "cloud-miss" } => _loc.T("MktClientsPullFailed"),
            { Count: 0 } => _loc.T("MktClientsEmpty"),
            { FromCloud: true, FromKiosk: true } => _loc.T("MktClientsPulledBoth", result.Count),
            { FromLan: true, FromKiosk: true } => _loc.T("MktClientsPulledLanKiosk", result.Count),
            { FromLan: true } => _loc.T("MktClientsPulledLan", result.Count),
            { FromCloud: true } => _loc.T("MktClientsPulled", result.Count),
            { FromKiosk: true } => _loc.T("MktClientsPulledKiosk", result.Count),
            _ => _loc.T("MktClientsLocalOnly", result.Count),
        };
    }

    // ----------------------------------------------------------- promotions

    [RelayCommand]
    private Task SendPromoAsync() => SendToAsync(SelectedTargets());

    /// <summary>
    /// Uses the rows currently listed, so an active search narrows who receives the message.
    /// </summary>
    [RelayCommand]
    private Task SendAllAsync() => SendToAsync(Sendable(Clients));

    /// <summary>
    /// A single row still goes through Sendable, so an opted-out client gives an empty list and the
    /// "no recipients" status.
    /// </summary>
    [RelayCommand]
    private Task SendOneAsync(ClientDirectoryRow? row)
        => row is null ? Task.CompletedTask : SendToAsync(Sendable([row]));

    [RelayCommand]
    private async Task GenerateAiAsync()
    {
        var prompt = AiPrompt.Trim();
        var occasion = SelectedTemplate?.Occasion ?? string.Empty;
        // Needs either a typed prompt or the occasion of a selected template.
        if (prompt.Length == 0 && occasion.Length == 0)
        {
            StatusMessage = _loc.T("MktAiEmpty");
            return;
        }

        var offer = OfferText;
        // The idea is taken before the offer is added, so the offline draft uses the bare prompt
        // or occasion.
        var idea = prompt.Length == 0 ? occasion : prompt;
        // With no typed prompt the offer alone, trimmed of spaces and dashes, becomes the prompt;
        // otherwise it is added after the typed prompt.
        if (offer.Length > 0)
            prompt = string.IsNullOrWhiteSpace(prompt)
                ? offer.Trim(' ', '—', '-')
                : prompt + ". Include this discount:" + offer;

        IsGenerating = true;
        StatusMessage = _loc.T("MktAiWorking");
        try
        {
            var draft = await _api.GeneratePromoTemplateAsync(
                prompt.Length == 0 ? occasion : prompt, occasion, _loc.CurrentCode, _salonName).ConfigureAwait(true);

            // A draft counts as AI output only if flagged FromAi and its text is not empty.
            if (draft is { FromAi: true, Text.Length: > 0 })
            {
                PromoMessage = draft.Text;
                StatusMessage = _loc.T("MktAiDone");
                return;
            }

            // AI is unavailable — keep going with a built-in draft instead of
            // leaving the box empty, and say why.
            PromoMessage = string.IsNullOrWhiteSpace(draft?.Text) ? DraftPromo(idea) : draft.Text;
            // Known error codes get their own message; any other failure, including a null draft,
            // gets the generic one.
            StatusMessage = draft?.Error switch
            {
                "offline" => _loc.T("MktNeedCloud"),
                "ai-config" => _loc.T("MktAiConfig"),
                _ => _loc.T("MktAiFailed"),
            };
        }
        finally
        {
            // Reset in finally so the generate button comes back even when the call throws.
            IsGenerating = false;
        }
    }

    /// <summary>Instant, no-network starter message when the cloud AI is unavailable.</summary>
    private string DraftPromo(string idea)
    {
        // A blank salon name leaves the {salon} placeholder in place for RenderPromo to fill at
        // send time.
        var what = string.IsNullOrWhiteSpace(idea) ? "special offer this week" : idea.Trim();
        var salon = string.IsNullOrWhiteSpace(_salonName) ? "{salon}" : _salonName.Trim();
        var offer = OfferText;
        // The doubled braces give a literal {hi} placeholder, and the opt-out phrases match the
        // ones InsertOffer looks for.
        return _loc.CurrentCode switch
        {
            "vi" => $"{{hi}}, {salon}: {what}{offer} Soạn STOP để tắt.",
            "es" => $"{{hi}}, {salon}: {what}{offer} Responda STOP para salir.",
            _ => $"{{hi}}, {salon}: {what}{offer} Reply STOP to opt out.",
        };
    }

    private async Task LoadClientsAsync()
    {
        // The ticket is taken before waiting on the gate, so the newest caller holds the highest
        // number.
        var ticket = Interlocked.Increment(ref _clientLoadTicket);
        await _clientLoadGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Checked once after entering the gate and again after the two awaits, so an overtaken
            // load returns without touching Clients.
            if (ticket != Volatile.Read(ref _clientLoadTicket)) return;
            var all = await _clients.ListLocalAsync().ConfigureAwait(true);
            var habits = await _clients.ListHabitsAsync().ConfigureAwait(true);
            if (ticket != Volatile.Read(ref _clientLoadTicket)) return;
            var query = (ClientSearch ?? string.Empty).Trim();
            // Only selections among the listed rows are remembered, so clients hidden by a
            // narrower search come back unselected; on a first load the rows keep the selection
            // their constructor gives.
            var already = Clients.Where(c => c.IsSelected).Select(c => c.Profile.Phone).ToHashSet();
            var remember = Clients.Count > 0;
            Clients.Clear();
            foreach (var profile in all)
            {
                if (!MatchesSearch(profile, query)) continue;
                var row = new ClientDirectoryRow(profile);
                if (remember) row.IsSelected = already.Contains(profile.Phone);
                Clients.Add(row);
            }

            // Takes the first four of each kind in the order the service returns them, e.g. "Gel
            // (12) · Pedicure (9)".
            var topSvc = string.Join(" · ", habits.Where(h => h.Kind == "service").Take(4)
                .Select(h => $"{h.Name} ({h.Count})"));
            var topTech = string.Join(" · ", habits.Where(h => h.Kind == "tech").Take(4)
                .Select(h => $"{h.Name} ({h.Count})"));
            HabitSummary = string.IsNullOrWhiteSpace(topSvc) && string.IsNullOrWhiteSpace(topTech)
                ? _loc.T("MktHabitsEmpty")
                : $"{_loc.T("MktTopServices")}: {topSvc}    {_loc.T("MktTopTechs")}: {topTech}";
            OnPropertyChanged(nameof(PromoPreview));
        }
        finally
        {
            // Released in finally so a failed load does not block every later one.
            _clientLoadGate.Release();
        }
    }

    private async Task SendToAsync(IReadOnlyList<ClientDirectoryRow> targets)
    {
        // Trimmed once; each recipient then gets the text personalized by RenderPromo.
        var text = PromoMessage.Trim();
        if (text.Length == 0)
        {
            StatusMessage = _loc.T("MktPromoEmpty");
            return;
        }

        if (!_api.IsEnabled)
        {
            StatusMessage = _loc.T("MktPromoNeedCloud");
            return;
        }

        // The cloud session token is needed to read the SMS wallet.
        var jwt = _cloudSession.AuthToken;
        if (string.IsNullOrWhiteSpace(jwt))
        {
            StatusMessage = _loc.T("MktPromoNeedCloud");
            return;
        }

        var wallet = await _smsWallet.GetWalletAsync(jwt).ConfigureAwait(true);
        if (wallet is null)
        {
            StatusMessage = _loc.T("MktPromoWalletFail");
            return;
        }

        // Any positive balance lets the send go ahead.
        if (wallet.CreditsRemaining <= 0)
        {
            StatusMessage = _loc.T("MktPromoNeedCredit");
            return;
        }

        if (targets.Count == 0)
        {
            StatusMessage = _loc.T("MktPromoNone");
            return;
        }

        // Only sends to more than one client ask for confirmation; cancelling returns without
        // changing the status.
        if (targets.Count > 1 && !await _confirm.ConfirmAsync(
                _loc.T("MktClients"), _loc.T("MktPromoConfirm", targets.Count),
                "Send", "Cancel").ConfigureAwait(true))
        {
            return;
        }

        // Sends go one at a time, and a failed send only lowers the count, e.g. the status can
        // report 3 of 5 sent.
        var sent = 0;
        foreach (var row in targets)
        {
            var message = RenderPromo(text, row.Profile.Name, _salonName, OfferText);
            if (await _api.SendSmsAsync(row.Profile.Phone, message).ConfigureAwait(true)) sent++;
        }

        StatusMessage = _loc.T("MktPromoSent", sent, targets.Count);
    }

    private IReadOnlyList<ClientDirectoryRow> SelectedTargets() => Sendable(Clients.Where(c => c.IsSelected));

    /// <summary>
    /// Needs SMS opt-in and at least 10 digits after PhoneDigits, so a 7-digit number like
    /// "555-1234" is left out.
    /// </summary>
    private static List<ClientDirectoryRow> Sendable(IEnumerable<ClientDirectoryRow> rows)
        => rows.Where(c => c.Profile.SmsOptIn && PhoneDigits(c.Profile.Phone).Length >= 10).ToList();

    /// <summary>
    /// Each occasion key is what GenerateAiAsync passes to the API when its template is selected.
    /// </summary>
    private void RebuildTemplates()
    {
        Templates.Clear();
        AddTemplate("birthday", "MktTplBirthday", "MktTplBodyBirthday");
        AddTemplate("mother", "MktTplMother", "MktTplBodyMother");
        AddTemplate("father", "MktTplFather", "MktTplBodyFather");
        AddTemplate("valentine", "MktTplValentine", "MktTplBodyValentine");
        AddTemplate("christmas", "MktTplChristmas", "MktTplBodyChristmas");
        AddTemplate("newyear", "MktTplNewYear", "MktTplBodyNewYear");
        AddTemplate("thanksgiving", "MktTplThanksgiving", "MktTplBodyThanksgiving");
        AddTemplate("easter", "MktTplEaster", "MktTplBodyEaster");
        AddTemplate("midweek", "MktTplMidweek", "MktTplBodyMidweek");
        AddTemplate("winback", "MktTplWinback", "MktTplBodyWinback");
        AddTemplate("firstvisit", "MktTplFirstVisit", "MktTplBodyFirstVisit");
    }

    private void AddTemplate(string occasion, string titleKey, string bodyKey)
        => Templates.Add(new PromoTemplateItem(_loc.T(titleKey), _loc.T(bodyKey), occasion));

    private void RebuildDiscountKinds()
    {
        DiscountKinds.Clear();
        DiscountKinds.Add(new DiscountKindItem("none", _loc.T("MktDiscNone")));
        DiscountKinds.Add(new DiscountKindItem("dollar", _loc.T("MktDiscDollar")));
        DiscountKinds.Add(new DiscountKindItem("percent", _loc.T("MktDiscPercent")));
        // Starts with no discount, which also clears the amount and refreshes the message.
        SetDiscountKind(DiscountKinds[0]);
    }

    private void ApplyDiscountChip(DiscountChipItem item)
    {
        SelectedDiscountChip = item;
        foreach (var c in DiscountChips) c.IsSelected = ReferenceEquals(c, item);
        // Writes only a changed amount, under the guard flag, so the change handler does not run
        // the chip and message work a second time.
        if (!string.Equals(DiscountAmount, item.Amount, StringComparison.Ordinal))
        {
            _refreshingPromo = true;
            DiscountAmount = item.Amount;
            _refreshingPromo = false;
        }
    }

    /// <summary>Align chip selection with the current amount; unknown amounts clear selection.</summary>
    private void MarkChipForAmount(string amount)
    {
        // Compares the trimmed amount exactly, so "10.0" does not match the "10" chip and leaves
        // no chip selected.
        var match = DiscountChips.FirstOrDefault(c => string.Equals(c.Amount, (amount ?? string.Empty).Trim(), StringComparison.Ordinal));
        SelectedDiscountChip = match;
        foreach (var c in DiscountChips) c.IsSelected = ReferenceEquals(c, match);
    }

    private void RefreshPromoText()
    {
        var offer = OfferText;
        // With a template selected its body is the base, so edits typed into the message are lost
        // on the next discount change.
        var original = SelectedTemplate?.Body ?? PromoMessage ?? string.Empty;

        string updated;
        // The order is: fill an {offer} placeholder, else swap the previous offer, else insert a
        // new offer, else leave the text unchanged.
        if (original.Contains("{offer}", StringComparison.OrdinalIgnoreCase))
        {
            updated = original.Replace("{offer}", offer, StringComparison.OrdinalIgnoreCase);
        }
        else if (_lastOffer.Length > 0 && original.Contains(_lastOffer, StringComparison.Ordinal))
        {
            // An empty new offer here removes the previous offer from the message.
            updated = original.Replace(_lastOffer, offer, StringComparison.Ordinal);
        }
        else if (offer.Length > 0 && !original.Contains(offer, StringComparison.Ordinal))
        {
            updated = InsertOffer(original, offer);
        }
        else
        {
            updated = original;
        }

        // Remembered even when empty, so a later offer is inserted fresh rather than matched.
        _lastOffer = offer;
        if (!string.Equals(PromoMessage, updated, StringComparison.Ordinal)) PromoMessage = updated;
        OnPropertyChanged(nameof(OfferText));
        OnPropertyChanged(nameof(PromoPreview));
        OnPropertyChanged(nameof(PromoCharCount));
    }

    /// <summary>
    /// Puts the offer, with its leading whitespace trimmed and a trailing space added, before the
    /// first opt-out phrase found (English, then Vietnamese, then Spanish); with none found it is
    /// appended after trailing whitespace is trimmed.
    /// </summary>
    private static string InsertOffer(string source, string offer)
    {
        var stop = source.IndexOf("Reply STOP", StringComparison.OrdinalIgnoreCase);
        if (stop < 0) stop = source.IndexOf("Soạn STOP", StringComparison.OrdinalIgnoreCase);
        if (stop < 0) stop = source.IndexOf("Responda STOP", StringComparison.OrdinalIgnoreCase);
        if (stop >= 0) return source.Insert(stop, offer.TrimStart() + " ");
        return source.TrimEnd() + offer;
    }

    /// <summary>
    /// Percent offers chips 10 to 25, dollar offers 5 to 20, and "none" or no kind leaves the list
    /// empty.
    /// </summary>
    private void RebuildDiscountChips()
    {
        DiscountChips.Clear();
        if (SelectedDiscountKind?.Key == "percent")
        {
            foreach (var amount in new[] { "10", "15", "20", "25" })
                DiscountChips.Add(new DiscountChipItem(_loc.T("MktDiscChipPercent", amount), amount));
        }
        else if (SelectedDiscountKind?.Key == "dollar")
        {
            foreach (var amount in new[] { "5", "10", "15", "20" })
                DiscountChips.Add(new DiscountChipItem(_loc.T("MktDiscChipDollar", amount), amount));
        }
    }

    private string BuildOfferText()
    {
        // Thousands separators are disallowed, so with an en-US culture "1,5" fails the first
        // parse and the comma swap turns it into 1.5 rather than 15.
        var styles = NumberStyles.Number & ~NumberStyles.AllowThousands;
        if (!decimal.TryParse(DiscountAmount, styles, CultureInfo.CurrentCulture, out var amount)
            && !decimal.TryParse(DiscountAmount?.Replace(',', '.'), styles, CultureInfo.InvariantCulture, out amount))
            return string.Empty;
        // Zero, negative or unparsable amounts give no offer text.
        if (amount <= 0) return string.Empty;
        // Whole amounts drop their decimals, e.g. 10.00 becomes "10", while others keep at most
        // two decimals, e.g. 7.5 stays "7.5".
        var numeric = amount == decimal.Truncate(amount)
            ? decimal.Truncate(amount).ToString(CultureInfo.InvariantCulture)
            : amount.ToString("0.##", CultureInfo.InvariantCulture);
        return SelectedDiscountKind?.Key switch
        {
            "percent" => _loc.T("MktOfferPercent", numeric),
            "dollar" => _loc.T("MktOfferDollar", numeric),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// A blank query matches everyone; text fields match case-insensitively, and failing that at
    /// least three digits from the query are looked for in the normalized phone, e.g. "(555) 12"
    /// searches for "55512".
    /// </summary>
    internal static bool MatchesSearch(SalonClientProfile row, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        if (row.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.Phone.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.FavoriteService.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.FavoriteTechnician.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        var digits = PhoneDigits(query);
        return digits.Length >= 3 && PhoneDigits(row.Phone).Contains(digits, StringComparison.Ordinal);
    }

    /// <summary>
    /// {hi} becomes "Hi" plus the first name or just "Hi", and {commaName} becomes ", " plus the
    /// first name or nothing; placeholders match case-insensitively and the result is trimmed.
    /// </summary>
    internal static string RenderPromo(string template, string? name, string salon, string? offer = null)
    {
        var first = FirstName(name);
        var hi = string.IsNullOrWhiteSpace(first) ? "Hi" : "Hi " + first;
        var commaName = string.IsNullOrWhiteSpace(first) ? string.Empty : ", " + first;
        return (template ?? string.Empty)
            .Replace("{hi}", hi, StringComparison.OrdinalIgnoreCase)
            .Replace("{commaName}", commaName, StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", first, StringComparison.OrdinalIgnoreCase)
            .Replace("{salon}", (salon ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            .Replace("{offer}", offer ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Splits only at the first space after trimming, so a two-word name yields its first word.
    /// </summary>
    private static string FirstName(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;
        var space = trimmed.IndexOf(' ');
        return space >= 0 ? trimmed[..space] : trimmed;
    }

    /// <summary>
    /// Keeps only digits, drops a leading 1 from an 11-digit number and keeps the last ten of
    /// longer ones, e.g. "+1 (555) 123-4567" becomes "5551234567".
    /// </summary>
    private static string PhoneDigits(string? phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1') digits = digits[1..];
        return digits.Length > 10 ? digits[^10..] : digits;
    }
}
