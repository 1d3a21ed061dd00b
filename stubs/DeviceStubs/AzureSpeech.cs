// Stand-in for the Azure speech SDK, Microsoft.CognitiveServices.Speech(.Audio) (not served here).
// No speech service stands behind it: synthesis ends Canceled with a connection error and
// continuous recognition fails to start, so SpeechService falls back to its Windows voices and
// recognizer. Only the members the program calls are declared.
namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig
    {
        public static AudioConfig FromDefaultSpeakerOutput() => new();
        public static AudioConfig FromDefaultMicrophoneInput() => new();
    }
}

namespace Microsoft.CognitiveServices.Speech
{
    using Microsoft.CognitiveServices.Speech.Audio;

    public enum ResultReason { Canceled, RecognizedSpeech, SynthesizingAudioCompleted }

    public enum CancellationErrorCode { ConnectionFailure }

    public class SpeechConfig
    {
        /// <summary>
        /// Ignores the key and region and returns an empty config, whereas the Azure SDK builds a
        /// config bound to that subscription.
        /// </summary>
        public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new();

        public string SpeechSynthesisVoiceName { get; set; } = string.Empty;
        public string SpeechSynthesisLanguage { get; set; } = string.Empty;
    }

    public class AutoDetectSourceLanguageConfig
    {
        public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages) => new();
    }

    public class SpeechSynthesisResult
    {
        public ResultReason Reason => ResultReason.Canceled;
    }

    public class SpeechSynthesisCancellationDetails
    {
        public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) => new();

        public CancellationErrorCode ErrorCode => CancellationErrorCode.ConnectionFailure;
        public string ErrorDetails => "No Azure speech service (stand-in).";
    }

    public class SpeechSynthesizer : IDisposable
    {
        public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig audioConfig) { }

        public Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml) => Task.FromResult(new SpeechSynthesisResult());
        public Task StopSpeakingAsync() => Task.CompletedTask;
        public void Dispose() { }
    }

    public class SpeechRecognitionResult
    {
        public ResultReason Reason { get; }
        public string Text { get; } = string.Empty;
    }

    public class SpeechRecognitionEventArgs : EventArgs
    {
        public SpeechRecognitionResult Result { get; } = new();
    }

    public abstract class Recognizer : IDisposable
    {
        public void Dispose() { }
    }

    public class SpeechRecognizer : Recognizer
    {
        public SpeechRecognizer(SpeechConfig speechConfig, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig,
            AudioConfig audioConfig) { }

        /// <summary>
        /// The accessors discard every handler, so Recognized is never raised here, unlike the
        /// Azure SDK, which raises it for each recognized phrase.
        /// </summary>
        public event EventHandler<SpeechRecognitionEventArgs> Recognized { add { } remove { } }

        public Task StartContinuousRecognitionAsync() =>
            Task.FromException(new InvalidOperationException("No Azure speech service (stand-in)."));
        public Task StopContinuousRecognitionAsync() => Task.CompletedTask;
    }

    public class PhraseListGrammar
    {
        public static PhraseListGrammar FromRecognizer(Recognizer recognizer) => new();

        /// <summary>
        /// Drops the phrase, whereas the Azure SDK adds it to the recognizer's phrase list to bias
        /// recognition.
        /// </summary>
        public void AddPhrase(string text) { }
    }
}
