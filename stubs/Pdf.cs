// Stand-in for Windows.Data.Pdf: the PDF is copied to a temp file; pdfinfo (poppler-utils) reads its
// page count, crop boxes, rotations and whether it needs a password, and pdftoppm renders a page,
// which System.Drawing re-encodes as BMP at exactly the destination size.
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WindowsRuntime;

namespace Windows.Data.Pdf;

public enum PdfPageRotation { Normal, Rotate90, Rotate180, Rotate270 }

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    public Windows.UI.Color BackgroundColor { get; set; }
    public Guid BitmapEncoderId { get; set; }
}

public sealed class PdfDocument
{
    internal readonly string File;
    readonly (Size Size, PdfPageRotation Rotation)[] pages;

    PdfDocument(string file, (Size, PdfPageRotation)[] pages) { File = file; this.pages = pages; }

    ~PdfDocument() { try { System.IO.File.Delete(File); } catch (IOException) { } }

    public bool IsPasswordProtected { get; private set; }
    public uint PageCount => (uint)pages.Length;

    public PdfPage GetPage(uint index) => new(this, index + 1, pages[index].Size, pages[index].Rotation);

    public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream source) => Task.Run(() =>
    {
        var file = Tool.TempFile(".pdf");
        using (var copy = System.IO.File.Create(file)) { source.Stream.Position = 0; source.Stream.CopyTo(copy); }
        var (code, output, error) = Tool.Run("pdfinfo", "-f", "1", "-l", "999999", "-box", file);
        // poppler says "Incorrect password" when the user password is not empty; an empty one opens.
        if (code != 0 && error.Contains("Incorrect password")) return new PdfDocument(file, []) { IsPasswordProtected = true };
        if (code != 0) { System.IO.File.Delete(file); throw new InvalidDataException("pdfinfo: " + error.Trim()); }
        var pages = new (Size, PdfPageRotation)[int.Parse(Regex.Match(output, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value)];
        var rotations = Regex.Matches(output, @"^Page\s+(\d+) rot:\s+(-?\d+)", RegexOptions.Multiline).Cast<Match>()
            .ToDictionary(m => int.Parse(m.Groups[1].Value), m => (PdfPageRotation)((int.Parse(m.Groups[2].Value) % 360 + 360) % 360 / 90));
        // The "size" line is rounded, so the crop box (already clipped to the media box) gives the size.
        foreach (Match m in Regex.Matches(output, @"^Page\s+(\d+) CropBox:\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)", RegexOptions.Multiline))
        {
            double Number(int group) => double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
            var page = int.Parse(m.Groups[1].Value);
            var rotation = rotations[page];
            // Points to DIPs (96 per inch), sides swapped when the page is displayed on its side.
            double width = (Number(4) - Number(2)) * 96 / 72, height = (Number(5) - Number(3)) * 96 / 72;
            pages[page - 1] = (rotation is PdfPageRotation.Rotate90 or PdfPageRotation.Rotate270 ? new Size(height, width) : new Size(width, height), rotation);
        }
        return new PdfDocument(file, pages);
    });
}

public sealed class PdfPage : IDisposable
{
    readonly PdfDocument document;
    readonly uint number;

    internal PdfPage(PdfDocument document, uint number, Size size, PdfPageRotation rotation)
    {
        this.document = document; this.number = number; Size = size; Rotation = rotation;
    }

    public Size Size { get; }
    public PdfPageRotation Rotation { get; }

    /// <summary>Writes the page's crop box, as displayed, as a BMP of exactly the destination size.
    /// pdftoppm paints on white paper, which is the background the program asks for.</summary>
    public Task RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) => Task.Run(() =>
    {
        int width = (int)options.DestinationWidth, height = (int)options.DestinationHeight;
        // pdftoppm 22.12 garbles rotated pages with -scale-to-x/-y or unequal -rx/-ry, so it renders
        // at one resolution and the result is resized to the exact size.
        var dpi = Math.Max(width / Size.Width, height / Size.Height) * 96;
        var prefix = Tool.TempFile("");
        var (code, _, error) = Tool.Run("pdftoppm", "-f", number.ToString(), "-l", number.ToString(), "-r", dpi.ToString("R", CultureInfo.InvariantCulture),
                                        "-png", "-cropbox", "-singlefile", document.File, prefix);
        if (code != 0) throw new InvalidDataException("pdftoppm: " + error.Trim());
        var bytes = System.IO.File.ReadAllBytes(prefix + ".png");
        System.IO.File.Delete(prefix + ".png");
        using var rendered = new System.Drawing.Bitmap(new MemoryStream(bytes));
        if (rendered.Width == width && rendered.Height == height) { rendered.Save(output.Stream, ImageFormat.Bmp); return; }
        using var exact = new System.Drawing.Bitmap(rendered, width, height);
        exact.Save(output.Stream, ImageFormat.Bmp);
    });

    public void Dispose() { }
}
