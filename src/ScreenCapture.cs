/*
 * Copies a screen rectangle into a caller-supplied byte array as 32-bit top-down BGRA pixels using
 * GDI. It takes the whole-screen device context, blits the region into a bitmap selected into a
 * compatible memory DC, then reads the pixels out with GetDIBits. The finally block releases every
 * handle obtained, whether or not a step fails.
 */
using System.Runtime.InteropServices;

namespace GameTrainer.App;

public static class ScreenCapture
{
    private const uint SRCCOPY = 0x00CC0020;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// Passed by reference to GetDIBits, so field order and sizes must match the Win32 header
    /// exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint hbmp, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);

    /// <summary>BitBlt:ar en skärmregion (skärmkoordinater) och returnerar råbuffert i BGRA (32 bpp, topp-ner).</summary>
    public static bool CaptureBgra(int x, int y, int width, int height, ref byte[] buffer)
    {
        // Regions under 2 pixels in either direction return false and leave the buffer untouched.
        if (width < 2 || height < 2)
            return false;

        // Computed as long so that, for example, 50000 × 50000 × 4 = 10,000,000,000 cannot
        // overflow int; anything above the largest array size returns false.
        var needed = (long)width * height * 4;
        if (needed > Array.MaxLength) return false;
        var neededInt = (int)needed;
        // The buffer only grows, so a reused buffer may be longer than width × height × 4, and
        // callers must read only that prefix; a 100 × 20 region uses the first 8000 bytes.
        if (buffer.Length < neededInt)
            buffer = new byte[neededInt];

        var screenDC = GetDC(0);
        if (screenDC == 0) return false;
        nint memDC = 0;
        nint bitmap = 0;
        nint oldBitmap = 0;
        try
        {
            memDC = CreateCompatibleDC(screenDC);
            bitmap = CreateCompatibleBitmap(screenDC, width, height);
            // Returning here still runs finally, which frees whichever of the two handles was
            // created.
            if (memDC == 0 || bitmap == 0) return false;

            // The previous bitmap is kept so it can be selected back before the new bitmap is
            // deleted.
            oldBitmap = SelectObject(memDC, bitmap);
            if (!BitBlt(memDC, 0, 0, width, height, screenDC, x, y, SRCCOPY)) return false;

            var bmi = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,          // topp-ner-bitmapp
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BI_RGB,
            };

            // GetDIBits returns the number of scan lines copied, and zero means failure.
            return GetDIBits(memDC, bitmap, 0, (uint)height, buffer!, ref bmi, DIB_RGB_COLORS) > 0;
        }
        finally
        {
            if (oldBitmap != 0 && memDC != 0) SelectObject(memDC, oldBitmap);
            if (bitmap != 0) DeleteObject(bitmap);
            if (memDC != 0) DeleteDC(memDC);
            ReleaseDC(0, screenDC);
        }
    }
}
