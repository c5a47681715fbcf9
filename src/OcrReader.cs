using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using GameTrainer.Core;

namespace GameTrainer.App;

internal static class OcrReader
{
    /// <summary>
    /// Created once, on first use. It is null when no recognizer language is installed or creation
    /// throws, and then every read returns no value.
    /// </summary>
    private static readonly Lazy<Windows.Media.Ocr.OcrEngine?> Engine = new(() =>
    {
        try
        {
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is not null)
                return engine;

            // Falls back to the first installed recognizer language when none of the user profile
            // languages has one.
            var language = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
            return language is null ? null : Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language);
        }
        catch
        {
            return null;
        }
    });

    public static bool IsAvailable => Engine.Value is not null;

    /// <summary>
    /// OCR:ar en BGRA-buffert och försöker tolka resultatet som ett tal.
    /// Först läses en kontrastförstärkt, 2x uppskalad bild; går texten inte att tolka
    /// läses en utfylld, 2x uppskalad variant. Bufferten får vara större än de
    /// giltiga bytena — då används bara de första <paramref name="width"/> ×
    /// <paramref name="height"/> × 4.
    /// </summary>
    public static async Task<(double? Value, string Text)> ReadNumberAsync(byte[] bgra, int width, int height)
    {
        // The product is taken as long so it cannot overflow int before the comparison. Regions
        // under 4 pixels on a side are rejected.
        if (Engine.Value is not { } eng || width < 4 || height < 4 || (long)width * height * 4 > bgra.Length)
            return (null, "");
        // Cannot overflow, because the check above bounds this by the array length.
        var validLen = width * height * 4;
        var initial = OcrPreprocess.ToHighContrastUpscaled2x(bgra.AsSpan(0, validLen), width, height,
            out var pw, out var ph);
        var r1 = await RecognizeAsync(eng, initial, pw, ph);
        if (OcrNumberParser.TryExtractNumber(r1, out var n1))
            return (n1, r1.Trim());
        // Ej tolkbart: försök igen med utfylld bild.
        var padded = OcrPreprocess.ToPaddedUpscaled2x(bgra.AsSpan(0, validLen), width, height,
            out var qw, out var qh);
        var r2 = await RecognizeAsync(eng, padded, qw, qh);
        if (OcrNumberParser.TryExtractNumber(r2, out var n2))
            return (n2, r2.Trim());

        // When neither pass parses, the text of the first pass is returned unless it was empty.
        return (null, (r1.Length > 0 ? r1 : r2).Trim());
    }

    private static async Task<string> RecognizeAsync(Windows.Media.Ocr.OcrEngine eng, byte[] bgra, int w, int h)
    {
        if (w <= 0 || h <= 0 || (long)w * h * 4 > bgra.Length)
            return "";
        using var sb = new Windows.Graphics.Imaging.SoftwareBitmap(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            w, h, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        sb.CopyFromBuffer(bgra.AsBuffer());
        var result = await eng.RecognizeAsync(sb);
        return result?.Text ?? "";
    }
}
