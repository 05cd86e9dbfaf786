/*
 * Finds regions of a page image that should be blurred and paints them over. Find looks for three
 * kinds of region: faces, found by the Windows face detector on a shrunken grayscale copy; word
 * tokens shaped like license plates; and dark ink near signature labels. Each hit is a pending
 * finding marked for photo blur. Boxes hold page-relative fractions and are turned into pixels
 * with Pixels. Draw renders one such box as a dark, heavily smoothed patch.
 */
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using MimeKit;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities;
using UglyToad.PdfPig; using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter; using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor; using UglyToad.PdfPig.Content;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
namespace LegalRedaction;
internal static class PhotoReview
{
    internal static async Task<List<Finding>> Find(Bitmap input, int page, List<List<Word>> lines)
    {
        var hits = new List<Finding>();
        // Boxes that are not Valid are dropped, so a degenerate box never becomes a finding.
        void add(Box box, string category, string term) { if (box.Valid) hits.Add(new Finding(page, box, category, term, Decision.Pending) { PhotoBlur = true }); }
        if (Windows.Media.FaceAnalysis.FaceDetector.IsSupported)
        {
            using Bitmap source = Imaging.Flatten(input, new Size(Math.Max(1, (int)(input.Width * Math.Min(1.0, 1400.0 / Math.Max(input.Width, input.Height)))), Math.Max(1, (int)(input.Height * Math.Min(1.0, 1400.0 / Math.Max(input.Width, input.Height))))));
            using MemoryStream stream = new(); source.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp); stream.Position = 0;
            using var randomAccess = stream.AsRandomAccessStream();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(randomAccess);
            using var software = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
            using var converted = Windows.Graphics.Imaging.SoftwareBitmap.Convert(software, Windows.Graphics.Imaging.BitmapPixelFormat.Gray8);
            var detector = await Windows.Media.FaceAnalysis.FaceDetector.CreateAsync();
            foreach (var face in await detector.DetectFacesAsync(converted))
            {
                var r = face.FaceBox;
                // The face box is widened by 12% of its width on each side, and by 18% of its
                // height above and 15% below. Dividing by the shrunken size yields fractions that
                // also fit the original image. Example: x=100, width 50 on a 1000 px copy gives
                // edges 0.094 and 0.156.
                add(Box.FromEdges((r.X - r.Width * 0.12) / source.Width, (r.Y - r.Height * 0.18) / source.Height, (r.X + r.Width * 1.12) / source.Width, (r.Y + r.Height * 1.15) / source.Height), "Face", "");
            }
        }
        foreach (var w in lines.SelectMany(l => l))
        {
            // The token must be uppercase letters or digits with at least one of each, split as
            // 2–5 and 2–4 characters with an optional hyphen, such as "AB12-CD". Its pixel width
            // must be at least 1.8 times its pixel height.
            if (Regex.IsMatch(w.Text, "^(?=[A-Z0-9-]*[A-Z])(?=[A-Z0-9-]*\\d)[A-Z0-9]{2,5}-?[A-Z0-9]{2,4}$") && w.Box.W * input.Width >= w.Box.H * input.Height * 1.8)
                add(Box.FromEdges(w.Box.X - 0.008, w.Box.Y - 0.006, w.Box.X + w.Box.W + 0.008, w.Box.Y + w.Box.H + 0.006), "Possible license plate", w.Text);
            if (Regex.IsMatch(w.Text, "^(signature|signed|signatory)[:.]?$", RegexOptions.IgnoreCase))
            {
                // The zone runs from the label's left edge for 0.32 of the page width, covering
                // 0.065 of the page height above the label.
                var zone = Box.FromEdges(w.Box.X, w.Box.Y - 0.065, w.Box.X + 0.32, w.Box.Y).Pixels(input.Width, input.Height);
                // Each edge starts at the far side of the zone and moves to the outermost dark
                // pixel: left and top track the smallest x and y, right and bottom the largest.
                int left = zone.Right, right = zone.Left, top = zone.Bottom, bottom = zone.Top, count = 0;
                // Only every second pixel in each direction is sampled.
                for (int y = zone.Top; y < zone.Bottom; y += 2) for (int x = zone.Left; x < zone.Right; x += 2)
                {
                    var pixel = input.GetPixel(x, y);
                    // A pixel counts as dark when its channel sum is at most 360, an average of
                    // 120.
                    if (pixel.R + pixel.G + pixel.B <= 360) { count++; left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
                }
                // Ink needs more than 24 dark samples spanning over 25 px across and 6 px down.
                // The box gets a margin of 4 px before and 5 px after.
                if (count > 24 && right - left > 25 && bottom - top > 6)
                    add(Box.FromEdges((left - 4d) / input.Width, (top - 4d) / input.Height, (right + 5d) / input.Width, (bottom + 5d) / input.Height), "Possible handwritten signature", "");
            }
        }
        return hits;
    }
    internal static void Draw(Graphics g, Bitmap source, Box box, Rectangle dest)
    {
        using Bitmap tiny = new(2, 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics sampler = Graphics.FromImage(tiny)) { sampler.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; sampler.DrawImage(source, new Rectangle(0, 0, 2, 2), box.Pixels(source.Width, source.Height), GraphicsUnit.Pixel); }
        // Dividing each channel by 6 darkens the four averaged colours.
        for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++) { var pixel = tiny.GetPixel(x, y); tiny.SetPixel(x, y, Color.FromArgb(pixel.R / 6, pixel.G / 6, pixel.B / 6)); }
        var state = g.Save(); g.SetClip(dest, System.Drawing.Drawing2D.CombineMode.Intersect); g.FillRectangle(Brushes.Black, dest);
        // TileFlipXY mirrors the 2x2 image at its edges, so bilinear stretching does not blend
        // toward empty pixels at the border.
        using var attributes = new System.Drawing.Imaging.ImageAttributes(); attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
        g.DrawImage(tiny, dest, 0, 0, 2, 2, GraphicsUnit.Pixel, attributes);
        g.Restore(state);
    }
}
internal sealed record ExportOptions(string Prefix, int Start, bool LoadFiles, bool Binder, bool Searchable = false);
