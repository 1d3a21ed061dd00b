using System.Text.Json;

namespace SalonManagement.Services.Onboarding;

/// <summary>
/// First-run progress: registration (a salon id is bound), then the setup guide (staff, services,
/// desk), then finished. Kept in %LOCALAPPDATA%\SalonManagement\first-run.json; whether this run
/// started in onboarding is kept in memory only.
/// </summary>
public sealed class FirstRunOnboardingStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SalonManagement",
        "first-run.json");

    private readonly State _state;

    private sealed class State
    {
        public bool OnboardingFinished { get; set; }
        public bool SetupGuideStarted { get; set; }
        public bool StaffDone { get; set; }
        public bool ServicesDone { get; set; }
        public bool IncludeSampleDataPreferred { get; set; }
    }

    public FirstRunOnboardingStore()
    {
        try
        {
            _state = File.Exists(_path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new State()
                : new State();
        }
        catch
        {
            _state = new State();
        }
    }

    public bool IsOnboardingFinished => _state.OnboardingFinished;
    public bool IsFirstRunSession { get; private set; }
    public bool IncludeSampleDataPreferred => _state.IncludeSampleDataPreferred;
    public bool StaffDone => _state.StaffDone;
    public bool ServicesDone => _state.ServicesDone;

    /// <summary>Registration is done but the setup guide is not finished.</summary>
    public bool NeedsSetupGuideBanner => _state.SetupGuideStarted && !_state.OnboardingFinished;

    public static bool HasOwnedSalonId(string? salonId) => !string.IsNullOrWhiteSpace(salonId);

    /// <summary>Registration is still needed: no salon id is bound.</summary>
    public bool ShouldPrompt(string? salonId) => !HasOwnedSalonId(salonId);

    public bool NeedsCloudAccountBanner(string salonId) => !HasOwnedSalonId(salonId);

    public void BeginFirstRunSession() => IsFirstRunSession = true;

    public void SetIncludeSampleDataPreferred(bool include) => Update(s => s.IncludeSampleDataPreferred = include);

    public void ConsumeIncludeSampleDataPreferred() => Update(s => s.IncludeSampleDataPreferred = false);

    public void BeginSetupGuide() => Update(s => s.SetupGuideStarted = true);

    public void MarkStaffDone() => Update(s => s.StaffDone = true);

    public void MarkServicesDone() => Update(s => s.ServicesDone = true);

    /// <summary>The setup guide is finished: onboarding ends and this run leaves first-run mode.</summary>
    public void FinishOnboarding()
    {
        IsFirstRunSession = false;
        Update(s => s.OnboardingFinished = true);
    }

    private void Update(Action<State> change)
    {
        change(_state);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_state));
        }
        catch
        {
            // Best-effort: the state in memory already holds the change.
        }
    }
}
