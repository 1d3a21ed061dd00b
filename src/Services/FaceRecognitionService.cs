/*
 * Enrolls staff faces and identifies staff from live camera frames by comparing face descriptors.
 * Enrollment takes a face image from the given path, a live capture or the employee's avatar,
 * saves a normalized crop with cached descriptor files, and marks the employee enrolled.
 * Identification builds a gallery of descriptors for active enrolled employees, reading cached
 * files or computing and caching them from images. It then captures probe descriptors on a
 * background thread and keeps each person's best similarity. Live frames come from the shared
 * barcode camera session when possible; otherwise the first DirectShow device is opened under a
 * lock while the motion services are stopped. StatusMessage is overwritten at each step to explain
 * the latest outcome.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AForge.Video;
using AForge.Video.DirectShow;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Camera-based staff face attendance.
/// Rejects a match when the camera is covered or points at a wall,
/// and when the best person does not clearly beat the runner-up.
/// </summary>
public class FaceRecognitionService : IFaceRecognitionService
{
    // Similarity scores: higher = more similar. Tight threshold + confidence gap.
    private const double MatchThreshold = 0.32;
    /// <summary>Threshold used when only one person is enrolled.</summary>
    private const double SoloMatchThreshold = 0.34;
    /// <summary>Top match must beat the next-best different person by this much.</summary>
    private const double MatchMargin = 0.03;
    /// <summary>
    /// Descriptors of any other length are rejected, both when read from a cached file and when
    /// freshly computed for the gallery.
    /// </summary>
    private const int DescriptorLength = 8064;
    /// <summary>
    /// Header written at the start of every descriptor file.
    /// </summary>
    private static readonly byte[] DescriptorMagic = "LBP4"u8.ToArray();

    private readonly IEmployeeRepository _employees;
    private readonly IBarcodeCameraService _barcode;
    private readonly IMotionService _motion;
    private readonly IMotionMonitorService _motionMonitor;
    /// <summary>
    /// Held for the whole of CaptureLiveFrames, so only one capture per instance touches the camera
    /// or the motion services at a time.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// The last step to run sets this, so after a null result it explains why, for example no
    /// camera or no face.
    /// </summary>
    public string StatusMessage { get; private set; } = "Face engine ready — look at the camera";

    public FaceRecognitionService(
        IEmployeeRepository employees,
        IBarcodeCameraService barcode,
        IMotionService motion,
        IMotionMonitorService motionMonitor)
    {
        _employees = employees;
        _barcode = barcode;
        _motion = motion;
        _motionMonitor = motionMonitor;
    }

    public bool IsAvailable
    {
        get
        {
            // Counts DirectShow video input devices; any failure while enumerating counts as no
            // camera.
            try { return new FilterInfoCollection(FilterCategory.VideoInputDevice).Count > 0; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Returns ok plus a user message; every failure returns false without changing the employee.
    /// </summary>
    public async Task<(bool ok, string message)> EnrollAsync(int employeeId, string imagePath)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null) return (false, "Employee not found.");

        var path = imagePath;
        // Source order is the given path, then a fresh camera capture named after the employee,
        // then the avatar photo.
        if (!FileExists(path))
            path = CaptureAndSave(employee.FullName, "Enroll") ?? string.Empty;
        if (!FileExists(path))
            path = FileExists(employee.AvatarImagePath) ? employee.AvatarImagePath! : path;
        if (!FileExists(path)) return (false, "No face image captured. Stand in front of the camera and enroll again.");

        using var bmp = LoadBitmap(path);
        if (bmp == null) return (false, "Could not read the face photo.");

        var face = FaceBiometrics.DetectFace(bmp);
        if (face == null) return (false, "No face found in the photo. Face the camera and enroll again.");

        // Writes the normalized face crop as the template and, because an int id is passed, a
        // descriptor file keyed to that new file name.
        var saved = SaveTemplate(employee.Id, bmp, face.Value);
        if (saved == null) return (false, "Could not save the face template.");

        // A second descriptor, taken from the full frame's face, is cached under the source
        // image's name; LoadGallery reuses it when that source is the employee's avatar.
        var descriptor = FaceBiometrics.Describe(bmp, face.Value);
        if (descriptor != null)
            TryWriteDescriptor(SidecarPath(employee.Id, path), descriptor);

        employee.FaceTemplatePath = saved;
        employee.FaceEnrolled = true;
        employee.UpdatedAt = DateTime.UtcNow;
        await _employees.UpdateAsync(employee);

        StatusMessage = $"Face enrolled for {employee.FullName}";
        return (true, StatusMessage);
    }

    /// <summary>
    /// Returns null on cancellation, an empty gallery, no usable probes or a rejected match, with
    /// StatusMessage saying which.
    /// </summary>
    public async Task<FaceMatchResult?> IdentifyAsync(CancellationToken cancellationToken = default, int captureTimeoutMs = 8000)
    {
        StatusMessage = "Looking for a face…";

        // Only employees who have a template or avatar file on disk can take part.
        var enrolled = (await _employees.GetActiveAsync())
            .Where(e => e.FaceEnrolled && (FileExists(e.FaceTemplatePath) || FileExists(e.AvatarImagePath)))
            .ToList();
        var gallery = LoadGallery(enrolled);
        if (gallery.Count == 0)
        {
            StatusMessage = "No enrolled face photos. Take an Avatar photo in Employees first.";
            return null;
        }

        if (cancellationToken.IsCancellationRequested) return null;
        // For example 500 ms becomes 1200 ms and 20000 ms becomes 12000 ms.
        var timeout = Math.Clamp(captureTimeoutMs, 1200, 12000);
        List<float[]> probes;
        try
        {
            // Capture blocks with sleeps and waits, so it runs on a pool thread; the token is
            // checked inside CaptureProbes rather than passed to Task.Run.
            probes = await Task.Run(() => CaptureProbes(cancellationToken, timeout), CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        if (cancellationToken.IsCancellationRequested || probes.Count == 0) return null;

        // Best photo per person, then strict winner >> runner-up.
        var distinctPeople = gallery.Select(g => g.Employee.Id).Distinct().Count();
        // A single enrolled person has no runner-up to compare against, so a higher threshold is
        // used instead of the margin test.
        var threshold = distinctPeople <= 1 ? SoloMatchThreshold : MatchThreshold;
        var generic = FaceBiometrics.GenericFaceDescriptor();

        // Keeps each employee's highest score over every probe and every gallery image; for
        // example 0.40 and 0.35 on one probe and 0.45 on another leave 0.45.
        var best = new Dictionary<int, (Employee Employee, double Similarity)>();
        foreach (var probe in probes)
        {
            foreach (var pick in gallery
                         .Select(g => (g.Employee, Similarity: FaceBiometrics.Similarity(probe, g.Descriptor)))
                         .GroupBy(x => x.Employee.Id)
                         .Select(g => g.MaxBy(x => x.Similarity)))
            {
                if (!best.TryGetValue(pick.Employee.Id, out var cur) || pick.Similarity > cur.Similarity)
                    best[pick.Employee.Id] = (pick.Employee, pick.Similarity);
            }
        }

        var ranked = best.Values.OrderByDescending(v => v.Similarity).ToList();
        // Gallery and probes are both non-empty at this point, so ranked has at least one entry.
        var winner = ranked.First();
        // With only one person the empty sequence defaults to 0, so the margin test below is not
        // used.
        var runnerUp = best.Values.Where(v => v.Employee.Id != winner.Employee.Id).Select(v => v.Similarity).DefaultIfEmpty(0).Max();

        // Reject if the best probe still looks too much like a plain generic face
        // (camera covered / pointed at wall) — generic must not beat real match.
        var genericMax = probes.Max(p => FaceBiometrics.Similarity(p, generic));
        // For example a winner at 0.36 with genericMax 0.355 fails, since it needs more than
        // 0.365.
        var winnerBeatsGeneric = winner.Similarity > genericMax + 0.01;

        // With two or more people, winner 0.36 and runner-up 0.34 is rejected by the 0.03 margin,
        // while runner-up 0.32 passes if the threshold and generic tests also pass.
        if (winner.Similarity < threshold
            || !winnerBeatsGeneric
            || (distinctPeople > 1 && winner.Similarity - runnerUp < MatchMargin))
        {
            // P0 prints the similarity as a whole percentage, such as 0.36 shown as 36%.
            StatusMessage = $"Face not recognized ({winner.Similarity:P0}). Look straight at the camera, or use passcode.";
            return null;
        }

        StatusMessage = $"Matched {winner.Employee.FullName}";
        return new FaceMatchResult(winner.Employee.Id, winner.Employee.FullName, winner.Similarity);
    }

    /// <summary>
    /// Returns a match for the given active employee without comparing any faces, always with
    /// similarity 0.99.
    /// </summary>
    public async Task<FaceMatchResult?> SimulateIdentifyAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive) return null;
        if (!employee.FaceEnrolled)
        {
            // An empty path makes enrollment fall back to a camera capture or the avatar.
            await EnrollAsync(employee.Id, string.Empty);
            // Reloaded so the enrollment that EnrollAsync saved is seen here.
            employee = await _employees.GetByIdAsync(employeeId);
        }
        if (employee == null || !employee.IsActive) return null;
        if (!employee.FaceEnrolled)
        {
            // Marks the employee enrolled even when enrollment could not store a template.
            employee.FaceEnrolled = true;
            employee.UpdatedAt = DateTime.UtcNow;
            await _employees.UpdateAsync(employee);
        }
        StatusMessage = $"Simulated match: {employee.FullName}";
        return new FaceMatchResult(employee.Id, employee.FullName, 0.99);
    }

    /// <summary>Captures live frames and returns the face descriptors found in them.</summary>
    private List<float[]> CaptureProbes(
        CancellationToken cancellationToken,
        int timeoutMs = 8000)
    {
        // Drops the first two frames and keeps up to five.
        var frames = CaptureLiveFrames(skip: 2, keep: 5, timeoutMs: timeoutMs);
        var probes = new List<float[]>();
        if (frames.Count == 0)
        {
            // An empty result from a present camera is told apart from having no camera at all.
            StatusMessage = IsAvailable
                ? "Camera did not return a frame. Wait for the preview, then try again."
                : "No camera. Connect a webcam or use Simulate.";
            return probes;
        }

        try
        {
            // Must have a clear face in several frames — not a random wall.
            int faceFrames = 0;
            foreach (var frame in frames)
            {
                if (cancellationToken.IsCancellationRequested) return probes;
                // A frame can yield several descriptors; each one is compared against the gallery.
                var frameProbes = FaceBiometrics.ProbeDescriptors(frame);
                if (frameProbes.Count == 0) continue;
                faceFrames++;
                probes.AddRange(frameProbes);
            }

            // For example, if a face is found in only one of five frames, all probes are
            // discarded.
            if (faceFrames < 2)
            {
                StatusMessage = "No face in the camera. Stand in front of the camera and look at it.";
                probes.Clear();
            }
            else if (probes.Count == 0)
            {
                StatusMessage = "No face detected. Stand closer and look at the camera.";
            }

            return probes;
        }
        finally
        {
            // Probes are float arrays, so the frames can be disposed before the probes are
            // returned.
            foreach (var f in frames) f.Dispose();
        }
    }

    private List<(Employee Employee, float[] Descriptor)> LoadGallery(IReadOnlyList<Employee> enrolled)
    {
        var gallery = new List<(Employee, float[])>();
        foreach (var employee in enrolled)
        {
            // Case-insensitive de-duplication stops one file from being added twice when the
            // template and avatar paths are the same.
            var paths = new[] { employee.FaceTemplatePath, employee.AvatarImagePath }
                .Where(FileExists)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
                TryAddGalleryEntry(gallery, employee, path!);
        }
        return gallery;
    }

    /// <summary>
    /// Adds at most one descriptor for this image, preferring the cached file and otherwise
    /// computing it and writing the cache.
    /// </summary>
    private static void TryAddGalleryEntry(
        List<(Employee, float[])> gallery,
        Employee employee,
        string path)
    {
        var sidecar = SidecarPath(employee.Id, path);
        var descriptor = TryReadDescriptor(sidecar);
        if (descriptor != null)
        {
            gallery.Add((employee, descriptor));
            return;
        }

        using var bmp = LoadBitmap(path);
        if (bmp == null) return;

        float[]? desc;
        // Images no larger than 160×160 are described as already aligned crops, without face
        // detection.
        if (bmp.Width <= 160 && bmp.Height <= 160)
            desc = FaceBiometrics.DescribeAligned(bmp);
        else
        {
            var face = FaceBiometrics.DetectFace(bmp);
            if (face == null) return;
            desc = FaceBiometrics.Describe(bmp, face.Value);
        }

        // Images with no detected face, or a descriptor of the wrong length, add nothing.
        if (desc == null || desc.Length != DescriptorLength) return;

        TryWriteDescriptor(sidecar, desc);
        gallery.Add((employee, desc));
    }

    /// <summary>
    /// Returns the saved template path, or null when no frame held a face.
    /// </summary>
    private string? CaptureAndSave(string employeeName, string label)
    {
        var frames = CaptureLiveFrames(skip: 2, keep: 3, timeoutMs: 6000);
        if (frames.Count == 0) return null;
        try
        {
            // keep the sharpest frame so the template is clear
            Bitmap? best = null;
            Rectangle bestFace = default;
            // Starting at 0 means a face frame is chosen only if its sharpness is above zero.
            double bestSharp = 0;
            foreach (var f in frames)
            {
                var faceBox = FaceBiometrics.DetectFace(f);
                if (faceBox == null) continue;
                var s = FaceBiometrics.Sharpness(f, faceBox.Value);
                if (s > bestSharp) { bestSharp = s; best = f; bestFace = faceBox.Value; }
            }
            if (best == null) return null;
            // A string name is passed instead of an id, so SaveTemplate writes no descriptor file
            // for this capture.
            return SaveTemplate(SafeFile(employeeName), best, bestFace);
        }
        finally
        {
            // The chosen frame is disposed with the rest; its crop has already been written to
            // disk.
            foreach (var f in frames) f.Dispose();
        }
    }

    // Prefer frames from the shared camera session; otherwise open the camera directly,
    // skip a few auto-exposure frames, then grab [keep].
    private List<Bitmap> CaptureLiveFrames(int skip, int keep, int timeoutMs)
    {
        lock (_gate)
        {
            // The shared session is tried first; a non-empty result skips the direct device
            // entirely.
            var shared = CaptureSharedFrames(keep, timeoutMs);
            if (shared.Count > 0) return shared;
            // The barcode service owns the camera but gave no frames, so the device is not opened
            // a second time.
            if (_barcode.IsBusy)
            {
                StatusMessage = "Wait for the live preview, then tap Identify again.";
                return shared;
            }

            var grabbed = new List<Bitmap>();
            // Separate lock for the frame handler, which runs on the capture thread and not under
            // _gate.
            var gate = new object();
            VideoCaptureDevice? device = null;
            // These flags let the finally block restart only the services that were actually
            // stopped.
            var motionStopped = false;
            var monitorPaused = false;
            try
            {
                try
                {
                    _motion.Stop();
                    motionStopped = true;
                }
                catch { }
                try
                {
                    _motionMonitor.Pause();
                    monitorPaused = true;
                }
                catch { }

                FilterInfoCollection devices;
                try { devices = new FilterInfoCollection(FilterCategory.VideoInputDevice); }
                catch
                {
                    StatusMessage = "Camera is not available.";
                    return grabbed;
                }
                if (devices.Count == 0) return grabbed;

                Thread.Sleep(700);
                // The first enumerated video device is always the one used.
                device = new VideoCaptureDevice(devices[0].MonikerString);
                TrySelectResolution(device);

                var skipped = 0;
                using var ready = new ManualResetEventSlim(false);

                void Handler(object? sender, NewFrameEventArgs e)
                {
                    try
                    {
                        // With skip 2, frames one and two are dropped and frame three is the first
                        // one kept.
                        if (Interlocked.Increment(ref skipped) <= skip) return;
                        lock (gate)
                        {
                            // Frames arriving after the list is full only signal again; nothing
                            // more is added.
                            if (grabbed.Count >= keep) { ready.Set(); return; }
                            // Cloned so each kept bitmap outlives the event handler.
                            grabbed.Add((Bitmap)e.Frame.Clone());
                            if (grabbed.Count >= keep) ready.Set();
                        }
                    }
                    catch { }
                }

                device.NewFrame += Handler;
                device.Start();
                // Returns after keep frames or when the timeout ends, so fewer than keep frames
                // can come back.
                ready.Wait(timeoutMs);
                device.NewFrame -= Handler;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Camera failed: {ex.Message}";
            }
            finally
            {
                // Motion and the monitor resume only after the device is stopped.
                if (device != null) SafeStop(device);
                if (monitorPaused)
                {
                    try { _motionMonitor.Resume(); } catch { }
                }
                if (motionStopped)
                {
                    try
                    {
                        _motion.Start();
                        _motion.RearmAfterSession();
                    }
                    catch { }
                }
            }
            return grabbed;
        }
    }

    /// <summary>
    /// Polls the barcode camera's latest frame, starting that service if idle and stopping it
    /// afterwards only if it was started here.
    /// </summary>
    private List<Bitmap> CaptureSharedFrames(int keep, int timeoutMs)
    {
        var frames = new List<Bitmap>();
        var startedHere = false;
        try
        {
            if (!_barcode.IsBusy)
            {
                if (!_barcode.Start()) return frames;
                startedHere = true;
            }

            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var seen = 0;
            // Polls every 160 ms, so an 8000 ms timeout allows about 50 polls to fill five frames.
            while (frames.Count < keep && DateTime.UtcNow < deadline)
            {
                var frame = _barcode.TryCloneLatestFrame();
                if (frame != null)
                {
                    seen++;
                    // The first two frames seen are disposed and not returned.
                    if (seen <= 2) frame.Dispose();
                    else frames.Add(frame);
                }
                Thread.Sleep(160);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Camera failed: {ex.Message}";
        }
        finally
        {
            if (startedHere)
            {
                try { _barcode.Stop(); } catch { }
            }
        }
        return frames;
    }

    /// <summary>
    /// Asks the device to stop; if signalling throws, it falls back to a hard Stop and skips the
    /// wait.
    /// </summary>
    private static void SafeStop(VideoCaptureDevice device)
    {
        try
        {
            if (device.IsRunning) device.SignalToStop();
        }
        catch
        {
            try { device.Stop(); } catch { }
            return;
        }
        var ui = System.Windows.Application.Current?.Dispatcher;
        // On the WPF UI thread the blocking WaitForStop runs on a pool thread, so the UI does not
        // wait.
        if (ui?.CheckAccess() == true)
        {
            _ = Task.Run(() =>
            {
                try { device.WaitForStop(); }
                catch { try { device.Stop(); } catch { } }
            });
        }
        else
        {
            try { device.WaitForStop(); }
            catch { try { device.Stop(); } catch { } }
        }
    }

    /// <summary>Prefer a mid resolution (~960×720) so LBP templates are stable.</summary>
    private static void TrySelectResolution(VideoCaptureDevice device)
    {
        try
        {
            var caps = device.VideoCapabilities;
            if (caps == null || caps.Length == 0) return;
            // Closest to 960×720 by summed width and height difference, with ties going to the
            // higher frame rate; 1280×720 scores 320 and 640×480 scores 560.
            device.VideoResolution = caps
                .OrderBy(c => Math.Abs(c.FrameSize.Width - 960) + Math.Abs(c.FrameSize.Height - 720))
                .ThenByDescending(c => c.AverageFrameRate)
                .First();
        }
        catch { }
    }

    /// <summary>
    /// Accepts an employee id or a name for the file name; any failure returns null.
    /// </summary>
    private static string? SaveTemplate(object idOrName, Bitmap frame, Rectangle face)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SalonManagement", "Faces");
            Directory.CreateDirectory(folder);
            // The file name is the key followed by a UTC timestamp to the second, in the Faces
            // folder.
            var path = Path.Combine(folder, $"{idOrName}_{DateTime.UtcNow:yyyyMMddHHmmss}.jpg");
            using var normalized = FaceBiometrics.ExtractNormalizedFace(frame, face);
            if (normalized == null) return null;
            normalized.Save(path, ImageFormat.Jpeg);
            // Only id-keyed templates get a descriptor file, because that file's name needs the
            // employee id.
            if (idOrName is int id)
            {
                var desc = FaceBiometrics.DescribeAligned(normalized);
                TryWriteDescriptor(SidecarPath(id, path), desc);
            }
            return path;
        }
        catch { return null; }
    }

    private static string FacesFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonManagement", "Faces");

    /// <summary>
    /// For employee 7, an image "avatar.png" maps to "7_avatar.lbp2" and a null path maps to
    /// "7_main.lbp2".
    /// </summary>
    private static string SidecarPath(int employeeId, string? imagePath = null)
    {
        var stem = string.IsNullOrWhiteSpace(imagePath)
            ? "main"
            : Path.GetFileNameWithoutExtension(imagePath);
        // Characters not allowed in file names are replaced by underscores.
        var safe = string.Join("_", stem.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe)) safe = "main";
        return Path.Combine(FacesFolder(), $"{employeeId}_{safe}.lbp2");
    }

    /// <summary>
    /// Layout is the 4-byte header, a 4-byte Int32 length in machine byte order, then the raw
    /// floats; 8064 floats make 32264 bytes.
    /// </summary>
    private static void TryWriteDescriptor(string path, float[] desc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fs = File.Create(path);
            fs.Write(DescriptorMagic);
            var lengthBytes = BitConverter.GetBytes(desc.Length);
            fs.Write(lengthBytes);
            var floatBytes = new byte[desc.Length * sizeof(float)];
            Buffer.BlockCopy(desc, 0, floatBytes, 0, floatBytes.Length);
            fs.Write(floatBytes);
        }
        catch { }
    }

    /// <summary>
    /// Returns null on any mismatch or error, so callers compute the descriptor again from the
    /// image.
    /// </summary>
    private static float[]? TryReadDescriptor(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var all = File.ReadAllBytes(path);
            if (all.Length < 8 || all[0] != (byte)'L' || all[3] != (byte)'4') return null;
            var len = BitConverter.ToInt32(all, 4);
            if (len != DescriptorLength || all.Length < 8 + len * sizeof(float))
                return null;
            var desc = new float[len];
            Buffer.BlockCopy(all, 8, desc, 0, len * sizeof(float));
            return desc;
        }
        catch { return null; }
    }

    /// <summary>
    /// Copies the image into a new Bitmap so the file stream can be closed and the file is not held
    /// open.
    /// </summary>
    private static Bitmap? LoadBitmap(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            using var img = new Bitmap(s);
            return new Bitmap(img);
        }
        catch { return null; }
    }

    private static bool FileExists(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    private static string? FirstExisting(params string?[] paths) =>
        paths.FirstOrDefault(FileExists);

    private static string SafeFile(string? label)
    {
        // Null becomes "staff", and "A/B" becomes "A_B".
        var safe = string.Join("_", (label ?? "staff").Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? "staff" : safe;
    }
}
