using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LegalRedaction;

/// <summary>Digits written one to a box in comb fields, which page OCR tends to miss.</summary>
internal static class BoxedDigits
{
    /// <summary>Each row of comb boxes as one line of one-digit words, boxes in the displayed frame; boxes OCR already read are left out.</summary>
    internal static async Task<List<List<Word>>> Read(Bitmap image, List<List<Word>> read, double w, double h, int rotation)
    {
        // Upright as Imaging.Ocr makes it, with the page size turned to match. The copy is 32-bit: libgdiplus aborts when
        // turning a 24-bit bitmap that has been drawn on.
        using var upright = new Bitmap(image);
        switch (rotation)
        {
            case 90: upright.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            case 180: upright.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 270: upright.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
        }
        if (rotation is 90 or 270) (w, h) = (h, w);
        int width = upright.Width, height = upright.Height;
        var dark = Dark(upright);
        // A comb box is 8 to 30 points on a side.
        var perPoint = width / w;
        int min = (int)(8 * perPoint), max = (int)Math.Ceiling(30 * perPoint);
        Rectangle Upright(Word word) => word.Box.Turn(-rotation).Pixels(width, height);
        // A box is inked when 2% of its inside, away from its borders, is dark.
        bool Inked(Rectangle cell) => Count(dark, width, Inside(cell)) * 50 > Inside(cell).Width * Inside(cell).Height;
        var lines = new List<List<Word>>();
        // A box counts as read when a word of plain digits covers a third of it both ways.
        var known = read.SelectMany(l => l).Where(x => x.Text.All(char.IsDigit)).Select(Upright).ToList();
        foreach (var row in Combs(dark, width, height, min, max, Math.Max(2, (int)(3 * perPoint))))
        {
            var cells = row.Where(c => !known.Any(k => Rectangle.Intersect(k, c) is var o && o.Width * 3 > c.Width && o.Height * 3 > c.Height) && Inked(c)).ToList();
            if (cells.Count == 0) continue;
            var found = cells.Zip(await Digits(upright, cells.Select(Inside).ToList()), (cell, digit) => (cell, digit)).Where(p => p.digit.Length == 1).ToList();
            if (found.Count == 0) continue;
            lines.Add(found.Select(p => new Word(p.digit, Box.FromEdges((double)p.cell.Left / width, (double)p.cell.Top / height,
                                                                        (double)p.cell.Right / width, (double)p.cell.Bottom / height).Turn(rotation))).ToList());
            // OCR words centred among the boxes read here that are not plain digits are those boxes misread (borders taken
            // for brackets or slashes, as in "1]2}3/4"); they give way to the digits read box by box.
            var span = Rectangle.Union(found[0].cell, found[^1].cell);
            foreach (var ocr in read)
                ocr.RemoveAll(x => !x.Text.All(char.IsDigit) && Upright(x) is var r && span.Contains(r.X + r.Width / 2, r.Y + r.Height / 2));
            read.RemoveAll(line => line.Count == 0);
        }
        return lines;
    }

    /// <summary>One flag per pixel: true where the pixel is dark.</summary>
    private static bool[] Dark(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bytes = new byte[data.Stride * data.Height];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        bitmap.UnlockBits(data);
        var dark = new bool[bitmap.Width * bitmap.Height];
        // BGRA bytes; dark is Rec. 601 luma below 160 of 255.
        for (int y = 0, k = 0; y < bitmap.Height; y++)
            for (int i = y * data.Stride, end = i + bitmap.Width * 4; i < end; i += 4)
                dark[k++] = bytes[i] * 29 + bytes[i + 1] * 150 + bytes[i + 2] * 77 < 160 * 256;
        return dark;
    }

    private static int Count(bool[] dark, int width, Rectangle area)
    {
        var count = 0;
        for (var y = area.Top; y < area.Bottom; y++)
            for (var x = area.Left; x < area.Right; x++)
                if (dark[y * width + x]) count++;
        return count;
    }

    /// <summary>The box without a tenth of it on each side, so no border is left in it.</summary>
    private static Rectangle Inside(Rectangle cell) => Rectangle.Inflate(cell, -Math.Max(1, cell.Width / 10), -Math.Max(1, cell.Height / 10));

    /// <summary>Rows of at least three equal adjoining boxes (pixels within their borders, left to right) between two horizontal rules.</summary>
    private static IEnumerable<List<Rectangle>> Combs(bool[] dark, int width, int height, int min, int max, int thick)
    {
        // Horizontal rules: dark runs at least three boxes long, joined over the pixel rows they span.
        var rules = new List<Rectangle>();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (!dark[y * width + x]) continue;
                var start = x;
                while (x < width && dark[y * width + x]) x++;
                if (x - start < 3 * min) continue;
                var run = new Rectangle(start, y, x - start, 1);
                var open = rules.FindIndex(r => r.Bottom == y && Math.Min(r.Right, run.Right) - Math.Max(r.Left, run.Left) > run.Width / 2);
                if (open < 0) rules.Add(run); else rules[open] = Rectangle.Union(rules[open], run);
            }
        // Filled areas are not rules.
        rules.RemoveAll(r => r.Height > thick);
        foreach (var top in rules)
        {
            // The next rule below that shares at least three boxes' length with this one.
            var bottom = rules.Where(r => r.Top > top.Bottom && Math.Min(r.Right, top.Right) - Math.Max(r.Left, top.Left) >= 3 * min)
                              .OrderBy(r => r.Top).FirstOrDefault();
            if (bottom.IsEmpty || bottom.Top - top.Bottom < min || bottom.Top - top.Bottom > max) continue;
            int left = Math.Max(top.Left, bottom.Left), right = Math.Min(top.Right, bottom.Right), y0 = top.Bottom, y1 = bottom.Top;
            // Vertical separators: columns dark over 80% of the height between the rules.
            var separators = new List<(int Start, int End)>();
            for (var x = left; x < right; x++)
            {
                if (Count(dark, width, Rectangle.FromLTRB(x, y0, x + 1, y1)) * 5 < (y1 - y0) * 4) continue;
                if (separators.Count > 0 && separators[^1].End == x) separators[^1] = (separators[^1].Start, x + 1);
                else separators.Add((x, x + 1));
            }
            // Boxes between neighbouring thin separators; a run of equal widths (within 15%) is a comb.
            var comb = new List<Rectangle>();
            for (var i = 0; i + 1 < separators.Count; i++)
            {
                var cell = Rectangle.FromLTRB(separators[i].End, y0, separators[i + 1].Start, y1);
                var fits = cell.Width >= min && cell.Width <= max && separators[i].End - separators[i].Start <= thick
                           && separators[i + 1].End - separators[i + 1].Start <= thick;
                if (comb.Count > 0 && (!fits || Math.Abs(cell.Width - comb[0].Width) > Math.Max(2, comb[0].Width * 0.15)))
                {
                    if (comb.Count >= 3) yield return comb;
                    comb = new List<Rectangle>();
                }
                if (fits) comb.Add(cell);
            }
            if (comb.Count >= 3) yield return comb;
        }
    }

    /// <summary>The digit in each box (empty where none was read), read by the page OCR engine from the boxes' insides, enlarged and set in one strip.</summary>
    private static async Task<string[]> Digits(Bitmap page, List<Rectangle> insides)
    {
        // Each inside is scaled to 32 pixels high and set side by side, its own margins parting it from the next, which OCR
        // reads as a line of digits; it may split that line into words anywhere.
        const int high = 32, pad = 32;
        var slots = insides.Select(r => (int)Math.Ceiling(r.Width * (double)high / r.Height)).ToList();
        var step = slots.Max();
        using var strip = new Bitmap(2 * pad + step * insides.Count, high + 2 * pad, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(strip))
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            for (var i = 0; i < insides.Count; i++)
                graphics.DrawImage(page, new Rectangle(pad + i * step, pad, slots[i], high), insides[i], GraphicsUnit.Pixel);
        }
        var words = await Imaging.Ocr(strip) ?? [];
        var digits = new string[insides.Count];
        // In a word with digits an O is a 0, which OCR tends to read as a letter at the start of a number.
        var read = words.SelectMany(l => l).OrderBy(x => x.Box.X)
                        .Select(x => x with { Text = x.Text.Any(char.IsDigit) ? x.Text.Replace('o', '0').Replace('O', '0') : x.Text }).ToList();
        // One digit for each box, in order, settles them all; otherwise each word is placed by the boxes it spans, its
        // edges less the 3 pixels Imaging.Ocr pads them with, when it has one digit for each of those boxes.
        if (read.Sum(x => x.Text.Length) == digits.Length && read.All(x => x.Text.All(char.IsDigit)))
            return string.Concat(read.Select(x => x.Text)).Select(c => c.ToString()).ToArray();
        int Slot(double x) => (int)Math.Floor((x * strip.Width - pad) / step);
        foreach (var (text, box) in read)
        {
            int first = Slot(box.X + 4.0 / strip.Width), last = Slot(box.X + box.W - 4.0 / strip.Width);
            if (first < 0 || last >= digits.Length || text.Length != last - first + 1 || !text.All(char.IsDigit)) continue;
            for (var i = first; i <= last; i++) digits[i] = text[i - first].ToString();
        }
        return digits.Select(d => d ?? "").ToArray();
    }
}
