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
