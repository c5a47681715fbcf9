using System.Globalization;
using System.Text.RegularExpressions;

namespace GameTrainer.Core;

/// <summary>Way a watched bar moved.</summary>
public enum Direction { Up, Down }

/// <summary>Measuring: a change is being confirmed; Active: steady; Paused: the frame is unreliable (menu, flash, nothing read).</summary>
public enum WatchStatus { Measuring, Active, Paused }

/// <summary>What the box learned about the framed bar when it started.</summary>
public sealed class BarCalibration
{
    /// <summary>Fraction of the frame's width filled by <see cref="FillColor"/>, 0..1.</summary>
    public double InitialRatio { get; init; }
    public int MeanLuma { get; init; }
    public (byte R, byte G, byte B) FillColor { get; init; }
}

/// <summary>Pixel analysis of a framed bar. Frames are BGRA, row-major; only the first width*height*4 bytes are read.</summary>
public static class BarAnalyzer
{
    private const int Tolerance = 48; // per channel, for a pixel to count as fill colour

    /// <summary>Finds the dominant saturated colour (favouring vivid over dull shades) and how much of the width it fills.</summary>
    public static BarCalibration Calibrate(byte[] bgra, int width, int height)
    {
        int n = width * height;
        var score = new long[4096];
        for (int i = 0; i < n * 4; i += 4)
        {
            byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            if (!IsUsableBarColor((r, g, b))) continue;
            score[(r >> 4) << 8 | (g >> 4) << 4 | b >> 4] += Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
        }
        int best = 0;
        for (int k = 1; k < score.Length; k++)
            if (score[k] > score[best]) best = k;
        int luma = ComputeMeanLuma(bgra, width, height);
        if (score[best] == 0) return new BarCalibration { MeanLuma = luma };

        long sr = 0, sg = 0, sb = 0, count = 0;
        for (int i = 0; i < n * 4; i += 4)
        {
            byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            if (((r >> 4) << 8 | (g >> 4) << 4 | b >> 4) != best) continue;
            sr += r; sg += g; sb += b; count++;
        }
        var color = ((byte)(sr / count), (byte)(sg / count), (byte)(sb / count));
        return new BarCalibration
        {
            FillColor = color,
            InitialRatio = MeasureFillRatio(bgra, width, height, color),
            MeanLuma = luma,
        };
    }

    /// <summary>True for a colour a bar can be tracked by: bright and saturated enough (no grey, near-black or near-white).</summary>
    public static bool IsUsableBarColor((byte R, byte G, byte B) color)
    {
        int max = Math.Max(color.R, Math.Max(color.G, color.B));
        int chroma = max - Math.Min(color.R, Math.Min(color.G, color.B));
        return max >= 60 && chroma >= 50 && chroma * 10 >= max * 3;
    }

    /// <summary>Fraction of columns where at least a quarter of the pixels match <paramref name="fillColor"/>.</summary>
    public static double MeasureFillRatio(byte[] bgra, int width, int height, (byte R, byte G, byte B) fillColor)
    {
        if (width <= 0 || height <= 0) return 0;
        int filled = 0;
        for (int x = 0; x < width; x++)
        {
            int match = 0;
            for (int y = 0, i = x * 4; y < height; y++, i += width * 4)
                if (Math.Abs(bgra[i] - fillColor.B) <= Tolerance && Math.Abs(bgra[i + 1] - fillColor.G) <= Tolerance
                    && Math.Abs(bgra[i + 2] - fillColor.R) <= Tolerance)
                    match++;
            if (match * 4 >= height) filled++;
        }
        return (double)filled / width;
    }

    /// <summary>Mean Rec. 601 luma of the frame, 0..255.</summary>
    public static int ComputeMeanLuma(byte[] bgra, int width, int height)
    {
        long n = (long)width * height;
        if (n <= 0) return 0;
        long sum = 0;
        for (long i = 0; i < n * 4; i += 4)
            sum += 299 * bgra[i + 2] + 587 * bgra[i + 1] + 114 * bgra[i];
        return (int)(sum / (n * 1000));
    }
}

/// <summary>
/// Turns successive fill ratios into settled Up/Down signals. A change must exceed <see cref="MinStep"/> from the
/// baseline and hold steady (within <see cref="Jitter"/>) over two readings and <see cref="SettleMs"/>, so noise
/// and a one-frame flicker give nothing. The baseline only moves on <see cref="AcknowledgeSignal"/>, so a
/// refused signal is offered again on the next tick. A jump of the mean luma pauses until it is steady again.
/// </summary>
public sealed class RegionChangeTracker
{
    private const double MinStep = 0.02, Jitter = 0.01;
    private const long SettleMs = 250, PauseSettleMs = 450;
    private const int LumaJump = 40, LumaSettle = 6;

    private double _base, _last, _cand;
    private int _candCount, _lastLuma, _pauseLuma;
    private long _candSince, _lumaSince;
    private bool _paused;

    public void Reset(double initialRatio, int meanLuma, long nowMs)
    {
        _base = _last = initialRatio;
        _lastLuma = meanLuma;
        _paused = false;
        _candCount = 0;
    }

    public RegionTick Feed(double ratio, int meanLuma, long nowMs)
    {
        _last = ratio;
        int lumaStep = Math.Abs(meanLuma - _lastLuma);
        if (!_paused && lumaStep > LumaJump)
        {
            _paused = true;
            _pauseLuma = _lastLuma;
            _lumaSince = nowMs;
        }
        else if (_paused && lumaStep > LumaSettle)
            _lumaSince = nowMs;
        _lastLuma = meanLuma;
        if (_paused)
        {
            _candCount = 0;
            if (nowMs - _lumaSince < PauseSettleMs) return new RegionTick { Status = WatchStatus.Paused };
            _paused = false;
            // Settled on another picture (menu still open, new scene): start over from here, signal nothing.
            if (Math.Abs(meanLuma - _pauseLuma) > LumaJump) _base = ratio;
        }

        double delta = ratio - _base;
        if (Math.Abs(delta) < MinStep)
        {
            _candCount = 0;
            return new RegionTick { Status = WatchStatus.Active };
        }
        if (_candCount == 0 || Math.Abs(ratio - _cand) > Jitter)
        {
            _cand = ratio;
            _candSince = nowMs;
            _candCount = 1;
            return new RegionTick { Status = WatchStatus.Measuring };
        }
        if (++_candCount < 2 || nowMs - _candSince < SettleMs) return new RegionTick { Status = WatchStatus.Measuring };
        return new RegionTick { Status = WatchStatus.Active, Signal = delta < 0 ? Direction.Down : Direction.Up };
    }

    /// <summary>The host took the signal: the ratio that gave it becomes the new baseline.</summary>
    public void AcknowledgeSignal(Direction direction, long nowMs)
    {
        _base = _last;
        _candCount = 0;
    }
}

/// <summary>Result of <see cref="RegionChangeTracker.Feed"/>.</summary>
public sealed class RegionTick
{
    public WatchStatus Status { get; init; }
    public Direction? Signal { get; init; }
}

/// <summary>
/// Confirms OCR reads: a value becomes an exact target once read the same way twice in a row and when it
/// differs from the last acknowledged one; an unacknowledged target is offered again.
/// </summary>
public sealed class OcrNumberTracker
{
    private double? _candidate, _reported;

    public void Reset() => _candidate = _reported = null;

    public OcrTick Feed(double? value)
    {
        if (value is not { } v)
        {
            _candidate = null;
            return new OcrTick { Status = WatchStatus.Paused };
        }
        if (_candidate != v)
        {
            _candidate = v;
            return new OcrTick { Status = WatchStatus.Measuring, Value = v };
        }
        return new OcrTick { Status = WatchStatus.Active, Value = v, ExactTarget = _reported == v ? null : v };
    }

    public void Acknowledge(double target) => _reported = target;
}

/// <summary>Result of <see cref="OcrNumberTracker.Feed"/>: <see cref="Value"/> is the current read,
/// <see cref="ExactTarget"/> a confirmed new value for the host.</summary>
public sealed class OcrTick
{
    public WatchStatus Status { get; init; }
    public double? Value { get; init; }
    public double? ExactTarget { get; init; }
}

/// <summary>Image preparation for Windows OCR (BGRA in, BGRA out).</summary>
public static class OcrPreprocess
{
    private const int Pad = 16; // output pixels added on each side by the padded variant

    /// <summary>Black text on white, 2x upscaled: luma thresholded at mid-range, inverted when the background is dark.</summary>
    public static byte[] ToHighContrastUpscaled2x(ReadOnlySpan<byte> bgra, int width, int height, out int outWidth, out int outHeight)
    {
        int n = width * height;
        var luma = new byte[n];
        int min = 255, max = 0;
        for (int p = 0; p < n; p++)
        {
            int l = (299 * bgra[p * 4 + 2] + 587 * bgra[p * 4 + 1] + 114 * bgra[p * 4]) / 1000;
            luma[p] = (byte)l;
            min = Math.Min(min, l); max = Math.Max(max, l);
        }
        int mid = (min + max) / 2, bright = 0;
        foreach (var l in luma) if (l > mid) bright++;
        bool darkBackground = bright * 2 < n; // the majority is background
        outWidth = width * 2; outHeight = height * 2;
        var dst = new byte[outWidth * outHeight * 4];
        for (int y = 0; y < outHeight; y++)
            for (int x = 0; x < outWidth; x++)
            {
                bool ink = (luma[y / 2 * width + x / 2] > mid) == darkBackground;
                int o = (y * outWidth + x) * 4;
                dst[o] = dst[o + 1] = dst[o + 2] = ink ? (byte)0 : (byte)255;
                dst[o + 3] = 255;
            }
        return dst;
    }

    /// <summary>Original colours 2x upscaled inside a border of the frame's mean edge colour, so text never touches the edge.</summary>
    public static byte[] ToPaddedUpscaled2x(ReadOnlySpan<byte> bgra, int width, int height, out int outWidth, out int outHeight)
    {
        Span<long> edge = stackalloc long[3];
        int edgeCount = 0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (y != 0 && y != height - 1 && x != 0 && x != width - 1) continue;
                int i = (y * width + x) * 4;
                edge[0] += bgra[i]; edge[1] += bgra[i + 1]; edge[2] += bgra[i + 2];
                edgeCount++;
            }
        outWidth = width * 2 + 2 * Pad; outHeight = height * 2 + 2 * Pad;
        var dst = new byte[outWidth * outHeight * 4];
        for (int y = 0; y < outHeight; y++)
            for (int x = 0; x < outWidth; x++)
            {
                int o = (y * outWidth + x) * 4, sx = (x - Pad) / 2, sy = (y - Pad) / 2;
                if (x < Pad || y < Pad || sx >= width || sy >= height)
                    for (int c = 0; c < 3; c++) dst[o + c] = (byte)(edge[c] / Math.Max(1, edgeCount));
                else
                    bgra.Slice((sy * width + sx) * 4, 3).CopyTo(dst.AsSpan(o, 3));
                dst[o + 3] = 255;
            }
        return dst;
    }

    /// <summary>Mean absolute difference per byte over the first <paramref name="length"/> bytes.</summary>
    public static double ComputeFrameDiff(byte[] current, byte[] previous, int length)
    {
        if (length <= 0) return 0;
        long sum = 0;
        for (int i = 0; i < length; i++) sum += Math.Abs(current[i] - previous[i]);
        return (double)sum / length;
    }
}

/// <summary>Reads the first number of an OCR'd text as games print it.</summary>
public static partial class OcrNumberParser
{
    // Digit groups joined by '.', ',' or a space (normal, no-break, thin) that is followed by exactly 3 digits.
    [GeneratedRegex(@"[0-9]+(?:[.,][0-9]+|[ \u00A0\u2009\u202F][0-9]{3}(?![0-9]))*")]
    private static partial Regex NumberRx();

    /// <summary>"1,234", "1.234", "1 234" give 1234; "12.5" and "12,5" give 12.5; "75/100" gives 75. A lone '.'/','
    /// before exactly 3 digits is a thousands separator unless the integer part is 0.</summary>
    public static bool TryExtractNumber(string text, out double value)
    {
        value = 0;
        var m = NumberRx().Match(text ?? "");
        if (!m.Success) return false;
        string s = m.Value;
        int last = s.LastIndexOfAny(['.', ',']);
        int decimalAt = -1;
        if (last >= 0)
        {
            char mark = s[last], other = mark == '.' ? ',' : '.';
            string head = s[..last];
            if (head.Contains(other)) decimalAt = last;
            else if (!head.Contains(mark) && (s.Length - last - 1 != 3 || head.Trim('0').Length == 0)) decimalAt = last;
        }
        var digits = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
            if (char.IsAsciiDigit(s[i])) digits.Append(s[i]);
            else if (i == decimalAt) digits.Append('.');
        return double.TryParse(digits.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }
}
