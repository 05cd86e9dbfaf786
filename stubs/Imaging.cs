// Stand-in for Windows.Graphics.Imaging: decoding, the grayscale conversion and PNG copies for the
// command-line tools are done with System.Drawing (GDI+, libgdiplus under Mono).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;
using WindowsRuntime;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8, Gray8 }

public enum BitmapAlphaMode { Ignore }

public struct BitmapBounds
{
    public uint X, Y, Width, Height;
}

public static class BitmapEncoder
{
    public static Guid BmpEncoderId { get; } = new("0af1d87e-fcfe-4188-bdeb-a7906471cbe3");
}

public sealed class BitmapDecoder
{
    readonly Stream stream;

    BitmapDecoder(Stream stream) => this.stream = stream;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Task.FromResult(new BitmapDecoder(stream.Stream));

    /// <summary>Decodes the stream from its current position into a 32-bit copy, which needs no open stream.</summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode)
    {
        using var image = Image.FromStream(stream);
        using var decoded = new SoftwareBitmap(new Bitmap(image));
        return Task.FromResult(SoftwareBitmap.Convert(decoded, format));
    }
}

public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(Bitmap image) => Image = image;

    /// <summary>Always 32 bits per pixel; a Gray8 bitmap holds equal red, green and blue.</summary>
    internal Bitmap Image { get; }

    public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
    {
        var copy = new Bitmap(source.Image);
        if (format == BitmapPixelFormat.Gray8)
        {
            var area = new Rectangle(0, 0, copy.Width, copy.Height);
            var data = copy.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            // BGRA bytes; luma with the Rec. 601 weights (29, 150, 77 out of 256).
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)((pixels[i] * 29 + pixels[i + 1] * 150 + pixels[i + 2] * 77) >> 8);
                pixels[i + 3] = 255;
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            copy.UnlockBits(data);
        }
        return new SoftwareBitmap(copy);
    }

    /// <summary>Writes a PNG copy to a new temp file for a command-line tool and returns its path.</summary>
    internal string SavePng()
    {
        var path = Tool.TempFile(".png");
        Image.Save(path, ImageFormat.Png);
        return path;
    }

    public void Dispose() => Image.Dispose();
}
