using System.Reflection;
using MotionDetection;
using SalonManagement.Services;
using ZXing;
using ZXing.Common;

namespace SalonManagement.Tests;

// Bitmaps (System.Drawing) do not run on Linux, so frames are fed as byte arrays to the entry
// points that take them. KioskPresenceService's watchdog is a WPF DispatcherTimer, so it cannot run here.
public class DeviceTests
{
    private static byte[] RenderBgr(BarcodeFormat format, string text, int width, int height)
    {
        var bgra = new BarcodeWriterPixelData
        {
            Format = format,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 4 }
        }.Write(text);
        var bgr = new byte[bgra.Width * bgra.Height * 3];
        for (int i = 0, j = 0; j < bgr.Length; i += 4, j += 3)
            Buffer.BlockCopy(bgra.Pixels, i, bgr, j, 3);
        return bgr;
    }

    // A drawn 120×120 face: f holds the face's half-width and half-height, eye row, eye spacing, eye
    // half-width, mouth row, mouth half-width, hairline, skin and hair tones and brow thickness. s,
    // dx and dy frame it as a face box 10 % tighter or looser, or off centre, would; light brightens it.
    private static byte[] DrawFace(int[] f, double s = 1, double dx = 0, double dy = 0, int light = 0, int seed = 0)
    {
        static bool In(double x, double y, double cx, double cy, double rx, double ry) =>
            Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2) < 1;
        var noise = new Random(seed);
        var g = new byte[120 * 120];
        for (var i = 0; i < g.Length; i++)
        {
            double x = 60 + (i % 120 - 60) * s - dx, y = 60 + (i / 120 - 60) * s - dy, ex = Math.Abs(x - 60);
            double v = In(x, y, 60, 57, f[0] + 5, f[1] + 7) ? f[9] : 110;
            if (In(x, y, 60, 62, f[0], f[1]) && y > f[7])
            {
                v = f[8] - 50 * (Math.Pow((x - 60) / f[0], 2) + Math.Pow((y - 62) / f[1], 2));
                if (Math.Abs(ex - f[3]) < f[4] + 2 && Math.Abs(y - f[2] + 9) < f[10]) v = 50;
                if (In(ex, y, f[3], f[2], f[4], 4)) v = In(ex, y, f[3], f[2], 3, 3) ? 40 : 220;
                if (Math.Abs(x - 62) < 1.5 && y > f[2] + 6 && y < f[5] - 10) v -= 40;
                if (In(x, y, 60, f[5], f[6], 4)) v = 90;
            }
            g[i] = (byte)Math.Clamp(v + light + noise.Next(-3, 4), 0, 255);
        }
        return g;
    }

    [Fact]
    public void Face_matching_recognises_three_enrolled_faces_and_refuses_one_never_enrolled()
    {
        int[][] faces =
        {
            new[] { 44, 52, 47, 16, 7, 88, 18, 20, 190, 40, 2 },
            new[] { 38, 56, 55, 22, 9, 100, 11, 12, 160, 75, 3 },
            new[] { 46, 50, 52, 24, 6, 92, 22, 26, 210, 25, 1 },
            new[] { 40, 53, 45, 19, 10, 96, 15, 16, 175, 55, 2 },
        };
        var gallery = faces.Take(3).Select(f => FaceBiometrics.DescribeGray(DrawFace(f))).ToList();
        var generic = FaceBiometrics.GenericFaceDescriptor();
        double Const(string name) => (double)typeof(FaceRecognitionService)
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        // FaceRecognitionService.IdentifyAsync's rule over one capture's probes (the face box as
        // found, 10 % tighter and looser), taken 2 px off centre in brighter light.
        int? Identify(int[] face)
        {
            var probes = new[] { 1.0, 0.9, 1.1 }
                .Select((s, k) => FaceBiometrics.DescribeGray(DrawFace(face, s, 2, -1, 15, k + 1))).ToList();
            var best = gallery.Select(g => probes.Max(p => FaceBiometrics.Similarity(p, g))).ToList();
            var ranked = best.OrderDescending().ToList();
            var genericMax = probes.Max(p => FaceBiometrics.Similarity(p, generic));
            return ranked[0] < Const("MatchThreshold") || ranked[0] <= genericMax + 0.01
                || ranked[0] - ranked[1] < Const("MatchMargin") ? null : best.IndexOf(ranked[0]);
        }

        for (var i = 0; i < 3; i++)
            Assert.Equal(i, Identify(faces[i]));
        Assert.Null(Identify(faces[3]));
    }

    [Fact]
    public void Camera_decoders_read_code128_qr_and_code39_and_nothing_in_a_blank_frame()
    {
        var code128 = RenderBgr(BarcodeFormat.CODE_128, "T-20417", 420, 140);
        Assert.Equal("T-20417", CameraBarcodeDecoder.Read(code128, 420, 140, 420 * 3));

        var qr = RenderBgr(BarcodeFormat.QR_CODE, "SMLOGIN:7:tok", 240, 240);
        Assert.Equal("SMLOGIN:7:tok", CameraBarcodeDecoder.ReadQr(qr, 240, 240, 240 * 3));

        var code39 = RenderBgr(BarcodeFormat.CODE_39, "T-20417", 420, 140);
        Assert.Equal("T-20417", TicketCode39Reader.TryRead(code39, 420, 140, 420 * 3));

        var blank = Enumerable.Repeat((byte)235, 320 * 240 * 3).ToArray();
        Assert.Null(CameraBarcodeDecoder.Read(blank, 320, 240, 320 * 3));
        Assert.Null(CameraBarcodeDecoder.ReadQr(blank, 320, 240, 320 * 3));
        // A frame a little over the 48-pixel minimum keeps its centre slice inside the row.
        Assert.Null(TicketCode39Reader.TryRead(blank, 50, 24, 50 * 3));
    }

    [Fact]
    public void Qr_payloads_round_trip_and_foreign_text_is_rejected()
    {
        var qr = new QrCodeService();
        Assert.Equal((7, "tok-9"), qr.ParseLoginPayload(qr.CreateLoginPayload(7, "tok-9")));
        Assert.Equal((null, "tok-9"), qr.ParseLoginPayload("smlogin:tok-9"));
        Assert.Null(qr.ParseLoginPayload("GIFTCARD:ABC123"));
        Assert.Null(qr.ParseLoginPayload("SMLOGIN:7:"));

        Assert.True(qr.TryParsePhoneName(qr.CreatePhoneNamePayload("(555) 010-2030", "Lan Tran"), out var phone, out var name));
        Assert.Equal(("(555) 010-2030", "Lan Tran"), (phone, name));
        Assert.False(qr.TryParsePhoneName("SMLOGIN:7:tok-9", out _, out _));
    }

    [Fact]
    public void Motion_detector_learns_the_empty_scene_then_reports_motion_and_occupancy()
    {
        var detector = new MotionDetector(0, 0.05, null, 0.015, 2, true, 0.55);
        var empty = Enumerable.Repeat((byte)100, 80 * 60).ToArray();
        var person = (byte[])empty.Clone();
        for (var y = 20; y < 50; y++)
            for (var x = 28; x < 52; x++)
                person[y * 80 + x] = 200;

        var first = detector.Analyze(empty, 80, 60);
        Assert.False(detector.HasBaseline);
        Assert.Equal(0, first.OccupancyLevel);
        detector.Analyze(empty, 80, 60);
        Assert.True(detector.HasBaseline);

        var arrive = detector.Analyze(person, 80, 60);
        Assert.True(arrive.IsMotion && arrive.IsOccupied);
        Assert.True(arrive.MotionLevel > 0.3 && arrive.OccupancyLevel > 0.3);

        // Standing still: no new motion, but the latch holds until reset; occupancy stays.
        var still = detector.Analyze(person, 80, 60);
        Assert.Equal(0, still.MotionLevel);
        Assert.True(still.IsMotion && still.IsOccupied);
        detector.ResetMotionLatch();
        Assert.False(detector.Analyze(person, 80, 60).IsMotion);

        // A reset baseline learns the scene as it is now, so the person counts as empty scene.
        detector.ResetBaseline();
        Assert.False(detector.Analyze(person, 80, 60).IsOccupied);
        Assert.Equal(0, detector.Analyze(person, 80, 60).OccupancyLevel);
        Assert.True(detector.HasBaseline);
    }
}
