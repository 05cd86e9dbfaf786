using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace LegalRedaction;

/// <summary>Page rendering, OCR and native text extraction.</summary>
static class Imaging
{
    internal const int TargetDpi = 240;

    internal static Size RasterSize(double wPt, double hPt)
    {
        // NaN, infinite or non-positive sizes would give a meaningless scale.
        if (wPt <= 0 || hPt <= 0 || !double.IsFinite(wPt + hPt)) throw new InvalidDataException("Invalid page dimensions.");
        // Caps the longest side at 4000 px. For example, Letter (612 x 792 pt) gets min(3.333,
        // 5.05) = 3.333, so 2040 x 2640 px, while a 2000 pt side gives a scale of 2.
        var scale = Math.Min(TargetDpi / 72.0, 4000.0 / Math.Max(wPt, hPt));
        // At least 1 pixel per side, even for tiny pages.
        return new Size(Math.Max(1, (int)Math.Round(wPt * scale)), Math.Max(1, (int)Math.Round(hPt * scale)));
    }

    internal static async Task<Bitmap> Render(PdfPage page, Size size)
    {
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)size.Width, DestinationHeight = (uint)size.Height,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            BitmapEncoderId = BitmapEncoder.BmpEncoderId
        });
        // Rendering leaves the stream position at its end.
        stream.Seek(0);
        using var read = stream.AsStreamForRead();
        using var raw = new Bitmap(read);
        return Flatten(raw, size);
    }

    /// <summary>Draws the image, scaled to the given size, onto an opaque white 24-bit bitmap.</summary>
    internal static Bitmap Flatten(Image source, Size size)
    {
        // A 24-bit format has no alpha, and clearing to white keeps transparent areas from reading
        // as black.
        var flat = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(flat);
        graphics.Clear(Color.White);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(Point.Empty, size), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
        return flat;
    }

    /// <summary>Returns OCR results grouped by line, with word boxes in the displayed frame. Null if there is no OCR engine on the device.</summary>
    internal static async Task<List<List<Word>>> Ocr(Bitmap image, int pageRotation = 0)
    {
        const int target = 3000;
        // Falls back to the first installed recognizer language.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null && OcrEngine.AvailableRecognizerLanguages.Count > 0)
            engine = OcrEngine.TryCreateFromLanguage(OcrEngine.AvailableRecognizerLanguages[0]);
        if (engine == null) return null;
        // Never upscales, and the longest side is at most min(MaxImageDimension, 3000). A 4000 px
        // side gives 0.75, while 2640 px stays as it is.
        var scale = Math.Min(1.0, Math.Min(OcrEngine.MaxImageDimension, target) / (double)Math.Max(image.Width, image.Height));
        var w = Math.Max(1, (int)(image.Width * scale));
        var h = Math.Max(1, (int)(image.Height * scale));
        using var flat = Flatten(image, new Size(w, h));
        // libgdiplus (System.Drawing under Mono) crashes turning a 24-bit bitmap, so the OCR copy
        // is 32-bit.
        using var scaled = new Bitmap(flat);
        // The upright image has its sides swapped, and ToBox needs its size. This must come after
        // Flatten, which takes the unrotated size.
        if (pageRotation is 90 or 270) (w, h) = (h, w);
        // Undo the page rotation before OCR so recognition runs on upright text;
        // the boxes are then rotated back into the displayed frame.
        switch (pageRotation)
        {
            case 90: scaled.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            case 180: scaled.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 270: scaled.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
        }
        using var bmpStream = new MemoryStream();
        scaled.Save(bmpStream, ImageFormat.Bmp);
        bmpStream.Position = 0;
        using var stream = bmpStream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        var result = await engine.RecognizeAsync(bitmap);
        // A missing angle counts as 0, converted here to radians.
        var angle = result.TextAngle.GetValueOrDefault() * Math.PI / 180;
        // Maps an OCR rect (pixels of the upright OCR image) to a unit Box: each corner is rotated about the image
        // centre to undo the text angle, the result is padded by 3 pixels per side and turned into the displayed frame.
        Box ToBox(Windows.Foundation.Rect rect)
        {
            var corners = new[] { (rect.Left, rect.Top), (rect.Right, rect.Top), (rect.Left, rect.Bottom), (rect.Right, rect.Bottom) }
                .Select(p => (((p.Item1 - w / 2.0) * Math.Cos(angle) - (p.Item2 - h / 2.0) * Math.Sin(angle) + w / 2.0) / w,
                              ((p.Item1 - w / 2.0) * Math.Sin(angle) + (p.Item2 - h / 2.0) * Math.Cos(angle) + h / 2.0) / h)).ToList();
            // Three pixels become a unit margin, so with w = 2000 that is 0.0015 on each side.
            return Box.FromEdges(corners.Min(p => p.Item1) - 3.0 / w, corners.Min(p => p.Item2) - 3.0 / h,
                                 corners.Max(p => p.Item1) + 3.0 / w, corners.Max(p => p.Item2) + 3.0 / h).Turn(pageRotation);
        }
        List<Word> ToWords(OcrLine l) => l.Words.Select(t => new Word(t.Text, ToBox(t.BoundingRect))).Where(t => t.Box.Valid).ToList();
        return result.Lines.Select(ToWords).Where(line => line.Count > 0).ToList();
    }

    /// <summary>The native text layer in the display coordinate system OCR uses (unit box 0..1, y growing downward):
    /// PdfPig reports in PDF coordinates (y up from the bottom-left corner). Words are grouped into lines per text
    /// orientation and ordered left-to-right within each line. Empty if the page size does not match.</summary>
    internal static List<List<Word>> NativeLines(UglyToad.PdfPig.Content.Page page, double widthPt, double heightPt)
    {
        // Sizes may differ by up to 1 pt; beyond that the layer is ignored rather than mapped.
        if (Math.Abs(page.Width - widthPt) > 1 || Math.Abs(page.Height - heightPt) > 1) return [];
        var extractor = NearestNeighbourWordExtractor.Instance;
        var parts = page.GetWords(extractor)
            // Words mixing letters or digits with "____" runs are re-extracted without the underscores.
            .SelectMany(word => word.Text.Contains("____") && word.Text.Any(char.IsLetterOrDigit) ? extractor
                .GetWords(word.Letters.Where(l => l.Value != "_").ToList())
                // Horizontal pieces get their letters in left-to-right order.
                .Select(part => !part.Letters.All(l => l.TextOrientation == UglyToad.PdfPig.Content.TextOrientation.Horizontal) ? part :
                    new UglyToad.PdfPig.Content.Word(part.Letters.OrderBy(l => l.StartBaseLine.X).ToList())) : [word])
            .Select(w =>
            {
                var r = w.BoundingBox;
                PdfPoint[] pts = [r.BottomLeft, r.BottomRight, r.TopLeft, r.TopRight];
                // Pads by 2 pt and flips y. For example, a top of 700 on a 792 pt page gives 1 -
                // 702/792 = 0.114.
                var box = Box.FromEdges((pts.Min(p => p.X) - 2) / widthPt, 1 - (pts.Max(p => p.Y) + 2) / heightPt,
                                        (pts.Max(p => p.X) + 2) / widthPt, 1 - (pts.Min(p => p.Y) - 2) / heightPt);
                // Text orientation in degrees; words are grouped into lines per orientation.
                var deg = w.TextOrientation switch
                {
                    UglyToad.PdfPig.Content.TextOrientation.Rotate90 => 90,
                    UglyToad.PdfPig.Content.TextOrientation.Rotate180 => 180,
                    UglyToad.PdfPig.Content.TextOrientation.Rotate270 => 270,
                    _ => 0
                };
                return (w: new Word(w.Text.Trim(), box), deg);
            })
            .Where(w => w.w.Box.Valid && w.w.Text.Length > 0);
        var lines = new List<List<Word>>();
        foreach (var group in parts.GroupBy(w => w.deg))
        {
            // Within a group all words share orientation, so can be grouped like horizontal text.
            var groupLines = new List<List<Word>>();
            foreach (var part in group.Select(v => v.w with { Box = v.w.Box.Turn(-group.Key) })
                                      .OrderBy(v => v.Box.Y + v.Box.H / 2))
            {
                var last = groupLines.LastOrDefault();
                // A word starts a new line when its centre is more than 0.52 of the smaller height
                // away from the line's first word, not its latest one. For example, heights 0.010
                // and 0.012 allow a gap of 0.0052.
                if (last == null || Math.Abs(part.Box.Y + part.Box.H / 2 - last[0].Box.Y - last[0].Box.H / 2) > Math.Min(part.Box.H, last[0].Box.H) * 0.52) groupLines.Add([part]);
                else last.Add(part);
            }
            lines.AddRange(groupLines.Select(l => l.OrderBy(w => w.Box.X).Select(w => w with { Box = w.Box.Turn(group.Key) }).ToList()));
        }
        return lines;
    }
}
