/*
 * Tests the screen-watch pieces on synthetic 100×20 frames: BarAnalyzer calibration and fill
 * measurement, RegionChangeTracker's debounced direction signals and luma-jump pauses,
 * OcrNumberParser on numbers as games print them, OcrNumberTracker's repeat-then-acknowledge rule,
 * and OcrPreprocess upscaling and frame difference. Tracker tests feed frames 150 ms apart.
 */
using GameTrainer.Core;

namespace GameTrainer.Core.Tests;

public class WatchTests
{
    private const int W = 100, H = 20;

    /// <summary>Dark frame with a red bar over rows 5..14 filled to <paramref name="fill"/> of the width.</summary>
    private static byte[] BarFrame(double fill, (byte R, byte G, byte B)? bar = null, byte bg = 20)
    {
        // Bytes per pixel are B, G, R, A, so the red component lands in byte 2. x < fill * W
        // lights 80 of the 100 columns at 0.8.
        var (r, g, b) = bar ?? (220, 30, 30);
        var px = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int i = (y * W + x) * 4;
                bool on = y >= 5 && y < 15 && x < fill * W;
                px[i] = on ? b : bg; px[i + 1] = on ? g : bg; px[i + 2] = on ? r : bg; px[i + 3] = 255;
            }
        return px;
    }

    [Fact]
    public void BarDropFromEightyToSixtyGivesDownOnceAndFlickerNothing()
    {
        var cal = BarAnalyzer.Calibrate(BarFrame(0.8), W, H);
        Assert.True(BarAnalyzer.IsUsableBarColor(cal.FillColor));
        Assert.Equal(0.8, cal.InitialRatio, 2);
        var tracker = new RegionChangeTracker();
        tracker.Reset(cal.InitialRatio, cal.MeanLuma, 0);
        var signals = new List<Direction>();
        long t = 0;
        void Tick(double fill)
        {
            var frame = BarFrame(fill);
            var tick = tracker.Feed(BarAnalyzer.MeasureFillRatio(frame, W, H, cal.FillColor),
                BarAnalyzer.ComputeMeanLuma(frame, W, H), t += 150);
            // A signal is only recorded once acknowledged; without AcknowledgeSignal the tracker
            // offers it again on the next frame.
            if (tick.Signal is { } d) { signals.Add(d); tracker.AcknowledgeSignal(d, t); }
        }
        foreach (var f in new[] { 0.8, 0.8, 0.6, 0.8, 0.8, 0.8 }) Tick(f); // one-frame flicker
        Assert.Empty(signals);
        // Eight frames at 0.6, 1.2 s in all, must produce exactly one Down, and acknowledging it
        // stops repeats.
        for (int i = 0; i < 8; i++) Tick(0.6);
        Assert.Equal(new[] { Direction.Down }, signals);
    }

    [Theory]
    [InlineData(0, 0, 0, 0)]        // black
    [InlineData(128, 128, 128, 128)] // grey frame, grey "bar"
    [InlineData(250, 245, 245, 255)] // near-white bar on white
    public void CalibrationWithoutSaturatedBarIsNotUsable(byte r, byte g, byte b, byte bg)
    {
        var cal = BarAnalyzer.Calibrate(BarFrame(0.9, (r, g, b), bg), W, H);
        // Each case must fail at least one of the two conditions: a colour IsUsableBarColor
        // accepts, or a starting fill of at least 8 % of the width.
        Assert.False(BarAnalyzer.IsUsableBarColor(cal.FillColor) && cal.InitialRatio >= 0.08);
    }

    [Fact]
    public void RefusedSignalIsOfferedAgainUntilAcknowledged()
    {
        var tracker = new RegionChangeTracker();
        tracker.Reset(0.5, 60, 0);
        Assert.Equal(WatchStatus.Measuring, tracker.Feed(0.7, 60, 150).Status);
        Assert.Null(tracker.Feed(0.7, 60, 300).Signal);
        // After a move from 0.5 to 0.7, the first frame measures, the second stays silent, and the
        // third, at 450 ms, signals Up.
        Assert.Equal(Direction.Up, tracker.Feed(0.7, 60, 450).Signal);
        Assert.Equal(Direction.Up, tracker.Feed(0.7, 60, 600).Signal); // host refused
        tracker.AcknowledgeSignal(Direction.Up, 600);
        // Once acknowledged, the still-held 0.7 no longer signals.
        Assert.Null(tracker.Feed(0.7, 60, 750).Signal);
    }

    [Fact]
    public void LumaJumpPausesUntilTheFrameSettles()
    {
        var tracker = new RegionChangeTracker();
        tracker.Reset(0.8, 50, 0);
        long t = 0;
        for (int i = 0; i < 2; i++) // white flash hides the bar
        {
            // The luma jump from 50 to 230 pauses the tracker, and a fill of 0 read during it
            // gives no Down.
            var tick = tracker.Feed(0.0, 230, t += 150);
            Assert.Equal(WatchStatus.Paused, tick.Status);
            Assert.Null(tick.Signal);
        }
        // Back to the same picture: paused until steady, then resumes with no signal.
        var statuses = Enumerable.Range(0, 5).Select(_ => tracker.Feed(0.8, 50, t += 150)).ToList();
        Assert.Equal(WatchStatus.Paused, statuses[0].Status);
        Assert.Equal(WatchStatus.Active, statuses[^1].Status);
        Assert.All(statuses, s => Assert.Null(s.Signal));
        // A menu that stays open: after settling the tracker rebases instead of signalling Down.
        var menu = Enumerable.Range(0, 10).Select(_ => tracker.Feed(0.0, 120, t += 150)).ToList();
        Assert.All(menu, s => Assert.Null(s.Signal));
        Assert.Equal(WatchStatus.Active, menu[^1].Status);
    }

    /// <summary>
    /// A space joins digits only before a group of three, so "1 234" is 1234 but "x 12 34" stops at
    /// 12. The first number wins, as in "75/100". When both a comma and a dot appear, the last one
    /// is the decimal mark: "1.234,5" and "1,234.5" both give 1234.5.
    /// </summary>
    [Theory]
    [InlineData("1,234", 1234)]
    [InlineData("1.234.567", 1234567)]
    [InlineData("1 234", 1234)]
    [InlineData("12\u2009345 gold", 12345)]
    [InlineData("12\u00A0345", 12345)]
    [InlineData("12.5", 12.5)]
    [InlineData("12,5", 12.5)]
    [InlineData("0.750", 0.75)]
    [InlineData("75/100", 75)]
    [InlineData("HP: 1,234.5 / 2,000", 1234.5)]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("x 12 34", 12)]
    public void ParserReadsNumbersAsGamesPrintThem(string text, double expected)
    {
        Assert.True(OcrNumberParser.TryExtractNumber(text, out var v));
        Assert.Equal(expected, v);
    }

    [Theory]
    [InlineData("")]
    [InlineData("HP")]
    [InlineData(" -- / -- ")]
    public void ParserRejectsTextWithoutNumber(string text) =>
        Assert.False(OcrNumberParser.TryExtractNumber(text, out _));

    [Fact]
    public void OcrTrackerReportsAValueReadTwiceThatDiffersFromTheLastReported()
    {
        var t = new OcrNumberTracker();
        var first = t.Feed(100);
        Assert.Equal((WatchStatus.Measuring, 100.0, (double?)null), (first.Status, first.Value!.Value, first.ExactTarget));
        // The second identical reading offers 100 as the exact target, and it keeps being offered
        // until acknowledged.
        Assert.Equal(100, t.Feed(100).ExactTarget);
        Assert.Equal(100, t.Feed(100).ExactTarget); // not acknowledged: offered again
        t.Acknowledge(100);
        Assert.Null(t.Feed(100).ExactTarget);
        Assert.Null(t.Feed(90).ExactTarget);
        // A null reading pauses the tracker and breaks the run, so 90 needs two fresh readings
        // after it.
        Assert.Equal(WatchStatus.Paused, t.Feed(null).Status); // breaks the run
        Assert.Null(t.Feed(90).ExactTarget);
        Assert.Equal(90, t.Feed(90).ExactTarget);
        // Reset forgets the acknowledged 100, so two readings of 100 offer it again.
        t.Reset();
        t.Feed(100);
        Assert.Equal(100, t.Feed(100).ExactTarget);
    }

    [Fact]
    public void PreprocessVariantsAreUpscaledAndFrameDiffSpotsChange()
    {
        var frame = BarFrame(0.5);
        var hc = OcrPreprocess.ToHighContrastUpscaled2x(frame, W, H, out var hw, out var hh);
        Assert.Equal((2 * W, 2 * H, 2 * W * 2 * H * 4), (hw, hh, hc.Length));
        // Bright ink on a dark background becomes black text on white.
        Assert.Equal(0, hc[(12 * hw + 10) * 4]);
        Assert.Equal(255, hc[(2 * hw + 10) * 4]);
        var pad = OcrPreprocess.ToPaddedUpscaled2x(frame, W, H, out var pw, out var ph);
        // The padding is even on each axis, so it splits equally around the doubled image.
        Assert.True(pw > 2 * W && ph > 2 * H && (pw - 2 * W) % 2 == 0 && (ph - 2 * H) % 2 == 0);
        Assert.Equal(pw * ph * 4, pad.Length);
        // 20 is the frame's background value, so the border copies the edge colour.
        Assert.Equal(20, pad[0]); // border takes the frame's edge colour
        Assert.Equal(0, OcrPreprocess.ComputeFrameDiff(frame, BarFrame(0.5), frame.Length));
        // Identical frames give 0. Moving the bar end from column 50 to 30 changes 20 columns over
        // 10 rows, which must score at least 2.0.
        Assert.True(OcrPreprocess.ComputeFrameDiff(frame, BarFrame(0.3), frame.Length) >= 2.0);
    }
}
