namespace SalonManagement.Services.Interfaces;

/// <summary>Text-to-speech + speech recognition facade.</summary>
public interface ISpeechService : IDisposable
{
    /// <summary>
    /// True while SpeakAsync output is playing.
    /// </summary>
    bool IsSpeaking { get; }
    bool IsListening { get; }

    /// <summary>Fires on a recognition result. Subscribers get the recognized text.</summary>
    event EventHandler<string>? SpeechRecognized;

    Task SpeakAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recognition is limited to the given phrases, so callers pass the full phrase list each time.
    /// </summary>
    void StartListening(IEnumerable<string> phrases);
    void StopListening();
    /// <summary>
    /// Stops both speaking and listening at once.
    /// </summary>
    void StopAll();
}
