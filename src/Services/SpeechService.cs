/*
 * Speaks text and listens for spoken phrases, falling through several engines in turn. SpeakAsync
 * stops listening, cancels any earlier utterance through a linked token source and picks a
 * language and voice from the current language code. It then tries Azure neural synthesis, then a
 * WinRT voice played by a MediaPlayer, then SAPI; each engine returns false to hand off to the
 * next. Listening tries Azure continuous recognition with language auto-detection and a phrase
 * list, otherwise a SAPI engine with a phrase grammar, and both raise SpeechRecognized with
 * trimmed text. The shared _azureFailed flag turns Azure off for both directions, and SAPI,
 * MediaPlayer and recognizer work is marshalled onto the WPF dispatcher.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using SalonManagement.Configuration;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Voice feature. Speaks via Azure Speech neural voices (en-US / vi-VN /
/// es-MX) when configured, otherwise via Windows' built-in WinRT voices and
/// finally SAPI. Listens via Azure continuous recognition with phrase hints
/// when configured, otherwise via the SAPI recognizer.
/// </summary>
public sealed class SpeechService : ISpeechService, IDisposable
{
    /// <summary>
    /// Read only by ResolveVoice, through CurrentCode.
    /// </summary>
    private readonly ILanguageService _loc;
    private readonly AzureSpeechOptions _azureOptions;
    /// <summary>
    /// Created once in the constructor; stays null when Azure is not configured or setup threw.
    /// </summary>
    private Microsoft.CognitiveServices.Speech.SpeechSynthesizer? _azureSynth;
    /// <summary>
    /// The current Azure recognizer. It is cleared before it is stopped, so a start that is still
    /// running can tell it was superseded.
    /// </summary>
    private Microsoft.CognitiveServices.Speech.SpeechRecognizer? _azureReco;
    private System.Speech.Synthesis.SpeechSynthesizer? _windowsSynth;
    /// <summary>
    /// The player of the latest WinRT utterance; each utterance replaces it, and cancellation
    /// pauses it.
    /// </summary>
    private Windows.Media.Playback.MediaPlayer? _winRtPlayer;
    private SpeechRecognitionEngine? _reco;
    /// <summary>
    /// Belongs to the utterance in progress; cancelling it ends that utterance when a new one
    /// starts or StopAll runs.
    /// </summary>
    private CancellationTokenSource? _speakCts;
    /// <summary>
    /// Only ever set to true, so once Azure fails, this instance no longer uses it for speaking or
    /// listening.
    /// </summary>
    private bool _azureFailed;
    private bool _disposed;

    public bool IsSpeaking { get; private set; }
    public bool IsListening { get; private set; }

    public event EventHandler<string>? SpeechRecognized;

    public SpeechService(ILanguageService loc, AzureSpeechOptions azureOptions)
    {
        _loc = loc;
        _azureOptions = azureOptions;
        // Setup errors are swallowed here and only set _azureFailed.
        TryInitAzure();
    }

    private void TryInitAzure()
    {
        if (!_azureOptions.IsConfigured) return;
        try
        {
            var config = Microsoft.CognitiveServices.Speech.SpeechConfig.FromSubscription(
                _azureOptions.SubscriptionKey.Trim(), _azureOptions.Region.Trim());
            // These are only defaults; each utterance's SSML names its own voice and language.
            config.SpeechSynthesisVoiceName = "en-US-JennyNeural";
            config.SpeechSynthesisLanguage = "en-US";
            _azureSynth = new Microsoft.CognitiveServices.Speech.SpeechSynthesizer(
                config, AudioConfig.FromDefaultSpeakerOutput());
        }
        catch
        {
            _azureFailed = true;
            _azureSynth = null;
        }
    }

    // ---- Speak ---------------------------------------------------------

    public async Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        // Blank text or a disposed service returns at once, leaving IsSpeaking unchanged.
        if (string.IsNullOrWhiteSpace(text) || _disposed) return;

        // Listening is not restarted after speaking; the caller must call StartListening again.
        StopListening();
        // The earlier call's linked token fires, so its engine stops and that call ends early or
        // with OperationCanceledException.
        _speakCts?.Cancel();
        _speakCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _speakCts.Token;

        // For example, CurrentCode "vi" gives ("vi-VN", "vi-VN-HoaiMyNeural").
        var (lang, voice) = ResolveVoice();
        IsSpeaking = true;
        try
        {
            if (!_azureFailed && _azureSynth != null
                && await SpeakAzureAsync(text, lang, voice, ct))
                return;
            if (await SpeakWinRtAsync(text, lang, ct))
                return;
            // The last engine's false result (no matching SAPI voice) is ignored, so the call ends
            // silently.
            await SpeakWindowsAsync(text, lang, ct);
        }
        catch (OperationCanceledException) { throw; }
        finally { IsSpeaking = false; }
    }

    /// <summary>
    /// Returns true when synthesis completes or was cancelled, so no fallback speaks after a stop.
    /// Any other outcome returns false and lets the caller fall back.
    /// </summary>
    private async Task<bool> SpeakAzureAsync(string text, string lang, string voice, CancellationToken ct)
    {
        if (_azureSynth == null) return false;
        using var reg = ct.Register(() => { try { _azureSynth!.StopSpeakingAsync(); } catch { } });
        var ssml = ToSsml(text, lang, voice);
        var result = await _azureSynth.SpeakSsmlAsync(ssml).ConfigureAwait(false);
        // Checked before the reason, so a stopped utterance is not treated as a failure and
        // replayed by another engine.
        if (ct.IsCancellationRequested) return true;
        if (result.Reason == ResultReason.SynthesizingAudioCompleted) return true;
        if (result.Reason == ResultReason.Canceled)
        {
            var d = SpeechSynthesisCancellationDetails.FromResult(result);
            var detail = $"{d.ErrorCode} {d.ErrorDetails}";
            // A rejected key/region should not be retried on every click.
            if (detail.Contains("401", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("authentication", StringComparison.OrdinalIgnoreCase))
                _azureFailed = true;
        }
        return false;
    }

    // Windows' own WinRT voices, played through a MediaPlayer.
    private async Task<bool> SpeakWinRtAsync(string text, string lang, CancellationToken ct)
    {
        // For example, "es-MX" gives "es", so a voice for any Spanish region can be chosen.
        var prefix = lang.Length >= 2 ? lang[..2] : lang;
        Windows.Media.SpeechSynthesis.VoiceInformation? voice;
        try
        {
            // Prefer a female voice of the requested language.
            voice = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                .Where(v => v.Language.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(v => v.Gender == Windows.Media.SpeechSynthesis.VoiceGender.Female)
                .FirstOrDefault();
        }
        catch { return false; }
        if (voice == null) return false;

        try
        {
            using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer { Voice = voice };
            // Synthesis runs off the UI thread; only the player work below is marshalled.
            var stream = await synth.SynthesizeTextToStreamAsync(text);
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await RunOnUiAsync(() =>
            {
                // The previous player is paused and disposed, so only one utterance plays at a
                // time.
                _winRtPlayer?.Pause();
                _winRtPlayer?.Dispose();
                var player = new Windows.Media.Playback.MediaPlayer();
                _winRtPlayer = player;
                // TrySet* so the cancellation path can't double-complete.
                player.MediaEnded += (_, __) => tcs.TrySetResult();
                // A playback failure completes the wait like MediaEnded does, so the method still
                // returns true and no fallback runs.
                player.MediaFailed += (_, __) => tcs.TrySetResult();
                player.Source = Windows.Media.Core.MediaSource.CreateFromStream(stream, stream.ContentType);
                player.Play();
            });
            // If the token is already cancelled, Register runs the callback at once, pausing the
            // player that just started.
            await using var ctReg = ct.Register(() =>
            {
                RunOnUi(() => { try { _winRtPlayer?.Pause(); } catch { } });
                tcs.TrySetCanceled(ct);
            });
            // On cancellation this throws, and both this method and SpeakAsync rethrow it.
            await tcs.Task.WaitAsync(ct);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// The task completes true once the prompt is spoken, false when no voice matches or setup
    /// throws, and canceled on cancellation.
    /// </summary>
    private Task<bool> SpeakWindowsAsync(string text, string lang, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Captured by the handler so it reacts only to this call's own prompt.
        System.Speech.Synthesis.Prompt? spokenPrompt = null;
        RunOnUi(() =>
        {
            try
            {
                // One synthesizer is created lazily on the UI thread and reused by every call.
                _windowsSynth ??= new System.Speech.Synthesis.SpeechSynthesizer();
                _windowsSynth.SetOutputToDefaultAudioDevice();
                _windowsSynth.Rate = 0;
                _windowsSynth.Volume = 100;
                if (!TrySelectMatchingSapiVoice(_windowsSynth, lang))
                {
                    tcs.TrySetResult(false); // no matching voice -> fall through
                    return;
                }
                // Earlier prompts are cancelled, and their own handlers see e.Cancelled and end
                // their tasks as canceled.
                _windowsSynth.SpeakAsyncCancelAll();
                // Subscribed before SpeakAsync so the completion cannot be missed; the handler
                // unsubscribes itself.
                _windowsSynth.SpeakCompleted += OnSpeakCompleted;
                // Tag the prompt with the target language.
                var culture = CultureInfo.GetCultureInfo(lang);
                var prompt = new PromptBuilder(culture);
                prompt.StartVoice(culture);
                prompt.AppendText(text);
                prompt.EndVoice();
                spokenPrompt = new System.Speech.Synthesis.Prompt(prompt);
                _windowsSynth.SpeakAsync(spokenPrompt);
            }
            catch { tcs.TrySetResult(false); }
        });
        void OnSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            // Completions of prompts from earlier calls are ignored.
            if (!ReferenceEquals(e.Prompt, spokenPrompt)) return;
            _windowsSynth!.SpeakCompleted -= OnSpeakCompleted;
            if (e.Cancelled || ct.IsCancellationRequested) tcs.TrySetCanceled(ct);
            else tcs.TrySetResult(true);
        }
        // Cancellation cancels every queued prompt on the shared synthesizer, on the UI thread.
        ct.Register(() => RunOnUi(() => { try { _windowsSynth?.SpeakAsyncCancelAll(); } catch { } }));
        return tcs.Task;
    }

    /// <summary>
    /// Picks the first enabled installed voice whose culture has the same two-letter language; for
    /// example, "vi-VN" matches a voice whose culture is "vi".
    /// </summary>
    private static bool TrySelectMatchingSapiVoice(System.Speech.Synthesis.SpeechSynthesizer synth, string lang)
    {
        var prefix = lang.Length >= 2 ? lang[..2] : lang;
        var voice = synth.GetInstalledVoices()
            .Where(v => v.Enabled).Select(v => v.VoiceInfo)
            .FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName
                                    .Equals(prefix, StringComparison.OrdinalIgnoreCase));
        if (voice == null) return false;
        synth.SelectVoice(voice.Name);
        return true;
    }

    // ---- Listen --------------------------------------------------------

    public void StartListening(IEnumerable<string> phrases)
    {
        if (_disposed) return;
        // For example, [" Book ", "book", ""] becomes ["Book"], because Distinct keeps the first
        // occurrence.
        var set = phrases.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // With no usable phrase, any current listening session keeps running.
        if (set.Length == 0) return;
        // Not awaited, so the method returns before either recognizer is running.
        _ = StartListeningAsync(set);
    }

    private async Task StartListeningAsync(string[] phrases)
    {
        await StopAzureListeningAsync();
        // Off the UI thread this only queues the stop; StartWindowsListening repeats it on the UI
        // thread before building its engine.
        RunOnUi(StopWindowsListeningCore);

        if (!_azureFailed && _azureOptions.IsConfigured)
        {
            if (await TryStartAzureListeningAsync(phrases)) return;
        }
        // Reached when Azure is not configured, has failed, or could not start.
        RunOnUi(() => StartWindowsListening(phrases));
    }

    private async Task<bool> TryStartAzureListeningAsync(string[] phrases)
    {
        Microsoft.CognitiveServices.Speech.SpeechRecognizer? reco = null;
        try
        {
            // Each session gets its own config, separate from the synthesizer's.
            var config = Microsoft.CognitiveServices.Speech.SpeechConfig.FromSubscription(
                _azureOptions.SubscriptionKey.Trim(), _azureOptions.Region.Trim());

            // Auto-detect whichever of English, Vietnamese, or Mexican Spanish is spoken.
            var autoDetect = Microsoft.CognitiveServices.Speech.AutoDetectSourceLanguageConfig.FromLanguages(
                new[] { "en-US", "vi-VN", "es-MX" });
            reco = new Microsoft.CognitiveServices.Speech.SpeechRecognizer(
                config, autoDetect, AudioConfig.FromDefaultMicrophoneInput());
            // Published at once, so a stop or a later start issued meanwhile finds and stops it.
            _azureReco = reco;

            // Prime the recognizer with the expected phrases.
            var grammar = Microsoft.CognitiveServices.Speech.PhraseListGrammar.FromRecognizer(reco);
            foreach (var p in phrases) grammar.AddPhrase(p);

            reco.Recognized += OnAzureRecognized;
            await reco.StartContinuousRecognitionAsync().ConfigureAwait(false);
            // A stop issued during start has already cleared the field and released this one.
            if (_azureReco != reco) return true;
            IsListening = true;
            return true;
        }
        catch
        {
            // A stop that raced with this failing start has already released the recognizer.
            // Returning true keeps SAPI from starting after that stop.
            if (reco != null && _azureReco != reco) return true;
            // _azureFailed is not set here, so the next StartListening tries Azure again.
            await StopAzureListeningAsync();
            return false;
        }
    }

    private void OnAzureRecognized(object? sender, Microsoft.CognitiveServices.Speech.SpeechRecognitionEventArgs e)
    {
        // The Azure SDK raises this on its own thread, so SpeechRecognized subscribers may run off
        // the UI thread.
        if (e.Result.Reason != ResultReason.RecognizedSpeech) return;   // drop NoMatch
        var text = e.Result.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        SpeechRecognized?.Invoke(this, text);
    }

    private async Task StopAzureListeningAsync()
    {
        var reco = _azureReco;
        _azureReco = null;
        // IsListening is cleared only when no SAPI recognizer is active either.
        if (reco == null) { if (_reco == null) IsListening = false; return; }
        try
        {
            reco.Recognized -= OnAzureRecognized;
            await reco.StopContinuousRecognitionAsync().ConfigureAwait(false);
        }
        catch { }
        try { reco.Dispose(); } catch { }
        if (_reco == null) IsListening = false;
    }

    private void StartWindowsListening(string[] phrases)
    {
        StopWindowsListeningCore();
        try
        {
            var culture = CultureInfo.GetCultureInfo("en-US");
            var engine = new SpeechRecognitionEngine(culture);
            // The culture is fixed to en-US whatever the current UI language is.
            var gb = new GrammarBuilder(new Choices(phrases)) { Culture = culture };
            engine.LoadGrammar(new System.Speech.Recognition.Grammar(gb));
            // If dictation cannot load, only the listed phrases are recognized.
            try { engine.LoadGrammar(new DictationGrammar()); } catch { }
            engine.SetInputToDefaultAudioDevice();
            engine.SpeechRecognized += OnRecognized;
            engine.RecognizeAsync(RecognizeMode.Multiple);
            // Assigned only after recognition starts; on failure the field is still null from the
            // stop above.
            _reco = engine;
            IsListening = true;
        }
        catch
        {
            StopWindowsListeningCore();
        }
    }

    private static string ToSsml(string text, string lang, string voice)
    {
        // Escaping keeps characters such as < and & from breaking the SSML. For example, "A&B"
        // becomes "A&amp;B".
        var escaped = System.Security.SecurityElement.Escape(text) ?? text;
        // lang and voice come from ResolveVoice's fixed table and are inserted without escaping.
        return $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{lang}'>" +
               $"<voice name='{voice}'>{escaped}</voice></speak>";
    }

    private void OnRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        // Only the SAPI path filters by confidence. For example, 0.30 is dropped and 0.50 passes.
        if (e.Result == null || e.Result.Confidence < 0.35) return;
        var text = e.Result.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        SpeechRecognized?.Invoke(this, text);
    }

    public void StopListening()
    {
        // Not awaited, so the Azure recognizer may still be stopping when this returns.
        _ = StopAzureListeningAsync();
        RunOnUi(StopWindowsListeningCore);
    }

    private void StopWindowsListeningCore()
    {
        // Mirrors the Azure rule: IsListening is cleared only when neither recognizer is active.
        if (_reco == null) { if (_azureReco == null) IsListening = false; return; }
        try
        {
            _reco.SpeechRecognized -= OnRecognized;
            _reco.RecognizeAsyncStop();
        }
        catch { }
        try { _reco.Dispose(); } catch { }
        _reco = null;
        IsListening = false;
    }

    // ---- Control -------------------------------------------------------

    public void StopAll()
    {
        // Cancelling first makes a pending SpeakAsync end through cancellation rather than fall
        // back to another engine.
        _speakCts?.Cancel();
        try { _azureSynth?.StopSpeakingAsync(); } catch { }
        RunOnUi(() =>
        {
            try { _windowsSynth?.SpeakAsyncCancelAll(); } catch { }
            try { _winRtPlayer?.Pause(); } catch { }
            IsSpeaking = false;
            StopWindowsListeningCore();
        });
        _ = StopAzureListeningAsync();
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // On the dispatcher, the stops StopAll queues run before the disposals queued below.
        StopAll();
        try { _azureSynth?.Dispose(); } catch { }
        _azureSynth = null;
        RunOnUi(() =>
        {
            _windowsSynth?.Dispose();
            _windowsSynth = null;
            _winRtPlayer?.Dispose();
            _winRtPlayer = null;
        });
    }

    /// <summary>
    /// Runs inline when there is no WPF application or the caller is already on the UI thread;
    /// otherwise it is queued without waiting.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    // Awaitable variant: completes once the action has run on the UI thread.
    private static Task RunOnUiAsync(Action action)
    {
        // The returned task completes after the action has run, and any exception from the action
        // surfaces through it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "VI" or any unknown code falls back to English.
    /// </summary>
    private (string Lang, string Voice) ResolveVoice() => _loc.CurrentCode switch
    {
        "vi" => ("vi-VN", "vi-VN-HoaiMyNeural"),
        "es" => ("es-MX", "es-MX-DaliaNeural"),
        _ => ("en-US", "en-US-JennyNeural")
    };
}
