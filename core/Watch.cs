namespace GameTrainer.Core;

public enum Direction { Up, Down }

public enum WatchStatus { Measuring, Active, Paused }

public sealed class BarCalibration
{
    public double InitialRatio { get; init; }
    public int MeanLuma { get; init; }
    public (byte R, byte G, byte B) FillColor { get; init; }
}

public static class BarAnalyzer
{
    public static BarCalibration Calibrate(byte[] bgra, int width, int height) => throw new NotImplementedException();
    public static bool IsUsableBarColor((byte R, byte G, byte B) color) => throw new NotImplementedException();
    public static double MeasureFillRatio(byte[] bgra, int width, int height, (byte R, byte G, byte B) fillColor) => throw new NotImplementedException();
    public static int ComputeMeanLuma(byte[] bgra, int width, int height) => throw new NotImplementedException();
}

public sealed class RegionChangeTracker
{
    public void Reset(double initialRatio, int meanLuma, long nowMs) => throw new NotImplementedException();
    public RegionTick Feed(double ratio, int meanLuma, long nowMs) => throw new NotImplementedException();
    public void AcknowledgeSignal(Direction direction, long nowMs) => throw new NotImplementedException();
}

public sealed class RegionTick
{
    public WatchStatus Status { get; init; }
    public Direction? Signal { get; init; }
}

public sealed class OcrNumberTracker
{
    public void Reset() => throw new NotImplementedException();
    public OcrTick Feed(double? value) => throw new NotImplementedException();
    public void Acknowledge(double target) => throw new NotImplementedException();
}

public sealed class OcrTick
{
    public WatchStatus Status { get; init; }
    public double? Value { get; init; }
    public double? ExactTarget { get; init; }
}

public static class OcrPreprocess
{
    public static byte[] ToHighContrastUpscaled2x(ReadOnlySpan<byte> bgra, int width, int height, out int outWidth, out int outHeight) => throw new NotImplementedException();
    public static byte[] ToPaddedUpscaled2x(ReadOnlySpan<byte> bgra, int width, int height, out int outWidth, out int outHeight) => throw new NotImplementedException();
    public static double ComputeFrameDiff(byte[] current, byte[] previous, int length) => throw new NotImplementedException();
}

public static class OcrNumberParser
{
    public static bool TryExtractNumber(string text, out double value) => throw new NotImplementedException();
}
