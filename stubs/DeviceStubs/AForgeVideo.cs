// Stand-in for the AForge.Video / AForge.Video.DirectShow webcam library (not served here).
// It lists no video device, so the program's no-camera paths run; only the members the program
// calls are declared.
using System.Collections.ObjectModel;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) => Frame = frame;

        public Bitmap Frame { get; }
    }
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public string Name { get; } = string.Empty;
        public string MonikerString { get; } = string.Empty;
    }

    /// <summary>Devices of a category: always empty here (no camera).</summary>
    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        public FilterInfoCollection(Guid category) : base(new List<FilterInfo>())
        {
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; }
        public int AverageFrameRate { get; }
    }

    /// <summary>A capture device that cannot be opened: no camera stands behind any moniker.</summary>
    public class VideoCaptureDevice
    {
        private readonly string _moniker;

        public VideoCaptureDevice(string deviceMoniker) => _moniker = deviceMoniker;

        public event NewFrameEventHandler NewFrame { add { } remove { } }

        public bool IsRunning => false;
        public VideoCapabilities[] VideoCapabilities => Array.Empty<VideoCapabilities>();
        public VideoCapabilities? VideoResolution { get; set; }

        public void Start() =>
            throw new InvalidOperationException($"No video device '{_moniker}' (webcam stand-in).");

        public void SignalToStop() { }
        public void WaitForStop() { }
        public void Stop() { }
    }
}
