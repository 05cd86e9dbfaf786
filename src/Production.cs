/*
 * Exports a reviewed matter as a production folder. Each exhibit's pages are re-rasterized with
 * approved redactions burned in and a Bates label band added, then written to one PDF per exhibit,
 * plus an optional merged binder, TIFF images and load files. Export drives the flow: it numbers
 * pages continuously from the start number, calls Burn, adds an optional invisible OCR text layer
 * through AddRaster, runs Verify on every PDF it writes, then calls WriteRecords for the privilege
 * log, load files, audit JSON and certificate. All work happens in a hidden partial folder, which
 * is renamed to its final name only after every step succeeds and is deleted on any failure.
 * Withheld exhibits consume no Bates numbers and get log rows but no files.
 */
namespace LegalRedaction;

using System.Text.RegularExpressions;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;

internal static class Production
{
    /// <summary>
    /// Burn puts this mark in the Bates band, and WriteRecords puts it on the certificate, whenever
    /// no license is installed.
    /// </summary>
    internal const string EvaluationMark = "EVALUATION COPY - NOT FOR PRODUCTION";
    /// <summary>
    /// Field separator for the DAT load file. DatLine replaces it inside values with a space, so it
    /// only ever appears between fields.
    /// </summary>
    private const char DatSeparator = '\u0014';
    /// <summary>
    /// Quote character wrapped around every DAT field. DatLine also replaces it inside values with
    /// a space.
    /// </summary>
    private const string DatQualifier = "þ";

    /// <summary>
    /// Returns the final folder path and stores the delivery reference on the matter. Progress text
    /// goes to status. It needs at least one exhibit, a valid prefix and a start number of at least
    /// 1.
    /// </summary>
    internal static async Task<string> Export(Session session, string destination, ExportOptions options, Action<string> status)
    {
        if (session.Matter.Exhibits.Count == 0) throw new InvalidOperationException("Add an exhibit first.");
        // The \A and \z anchors cover the whole string, so a trailing newline is rejected. With
        // prefix "ABC" and start 1, the first page becomes ABC000001.
        if (!Regex.IsMatch(options.Prefix, @"\A[A-Za-z][A-Za-z0-9_-]{0,19}\z") || options.Start < 1)
            throw new ArgumentException("Use a Bates prefix of 1–20 letters, numbers, hyphens or underscores, starting with a letter.");
        var license = License.Installed();
        // The first ten hex characters of a new GUID are shared by the partial and final folder
        // names, which ties the two together.
        var token = Guid.NewGuid().ToString("N")[..10];
        var folder = Path.Combine(destination, ".redaction-" + token + ".partial");
        var final = Path.Combine(destination, $"Production_{DateTime.Now:yyyyMMdd_HHmmss}_{token}");
        Directory.CreateDirectory(folder);
        try
        {
            // Images is created only for load-file output, because the TIFFs and OPT paths refer
            // to it.
            var pdfs = Directory.CreateDirectory(Path.Combine(folder, "Redacted_Production")).FullName;
            var images = Path.Combine(folder, "Images");
            if (options.LoadFiles) Directory.CreateDirectory(images);
            // rows holds one entry per exhibit, opt holds one line per produced page, outgoing
            // lists the files handed to DeliveryReference.Prepare, and binderPages follows the
            // page order of the merged binder for Verify.
            var rows = new List<Row>();
            var opt = new List<string>();
            var outgoing = new List<string>();
            var binderPages = new List<StampPage>();
            using var binder = options.Binder ? NewPdf() : null;
            // Arial is read from the Windows fonts folder. If it is missing, the read throws and
            // the catch removes the partial folder.
            var searchTypeface = options.Searchable ? System.IO.File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")) : null;
            // A font belongs to one builder, so the binder embeds its own copy.
            var binderFont = binder != null && searchTypeface != null ? binder.AddTrueTypeFont(searchTypeface) : null;
            // Holds the next Bates number and runs on across exhibits.
            var seq = options.Start;
            foreach (var doc in session.Matter.Exhibits)
            {
                // Withheld exhibits skip numbering and output entirely, so the next produced
                // exhibit continues from the same number.
                if (doc.Privilege == "Withhold in full") { rows.Add(new(doc, "WITHHELD", "WITHHELD", "", "", true)); continue; }
                // Read before any page increments seq, so the first page's number also names the
                // PDF.
                var begin = Number(seq, options);
                var file = Path.Combine(pdfs, begin + ".pdf");
                var pages = new List<StampPage>();
                using (var pdf = NewPdf())
                {
                    var font = searchTypeface == null ? null : pdf.AddTrueTypeFont(searchTypeface);
                    for (var i = 0; i < doc.Pages.Count; i++)
                    {
                        // The post-increment gives this page its number and leaves seq at the next
                        // one. Starting at 1 with a 3-page exhibit gives 000001 to 000003, and seq
                        // ends at 4, so End is Number(4 - 1).
                        var id = Number(seq++, options);
                        status("Burning " + id + "  ·  " + doc.Name);
                        var path = session.PagePath(doc, i);
                        // Any source page whose file no longer matches its stored digest aborts
                        // the whole export.
                        if (Session.HashFile(path) != doc.Pages[i].Digest) throw new InvalidDataException("A source page has changed.");
                        using var original = new Bitmap(path);
                        var sheet = doc.Pages[i];
                        var approved = doc.Findings.Where(f => f.Page == i && f.Status == Decision.Approved).ToList();
                        using var burned = Burn(original, approved, sheet.WidthPt, id, license is null);
                        var searchWords = new List<Word>();
                        if (options.Searchable)
                        {
                            // OCR reads the already-burned image, so text under full redactions is
                            // gone. A null result means no OCR language is installed.
                            var words = await Imaging.Ocr(burned, sheet.Rotation) ?? throw new InvalidOperationException("Install a Windows OCR language for searchable output.");
                            // Masks are in original-image pixels. Word boxes are measured against
                            // the taller burned image, whose pixels line up with the original
                            // above the band.
                            var masks = approved.Select(f => f.Box.Pixels(original.Width, original.Height)).ToList();
                            foreach (var word in words.SelectMany(l => l))
                            {
                                var area = word.Box.Pixels(burned.Width, burned.Height);
                                // Drops words that reach into the Bates band or touch any approved
                                // box, so the text layer carries neither the label nor redacted
                                // text.
                                if (area.Bottom <= original.Height && !masks.Any(mask => mask.IntersectsWith(area))) searchWords.Add(word);
                            }
                        }
                        // Keeps the content and total pixel heights, which Verify needs to leave
                        // out the label band.
                        var stamp = new StampPage(doc, i, original.Height, burned.Height, searchWords);
                        pages.Add(stamp);
                        // Grows the page height in step with the band. A 792 pt page at 3300 px
                        // with a 101 px band becomes about 816 pt.
                        var height = sheet.HeightPt * burned.Height / original.Height;
                        using var png = new MemoryStream();
                        // One PNG encoding serves both the exhibit PDF and the binder. AddRaster
                        // rewinds it before each use.
                        burned.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        AddRaster(pdf, png, sheet.WidthPt, height, searchWords, font);
                        if (binder != null)
                        {
                            AddRaster(binder, png, sheet.WidthPt, height, searchWords, binderFont);
                            binderPages.Add(stamp);
                        }
                        if (options.LoadFiles)
                        {
                            var raster = Path.Combine(images, id + ".tif");
                            burned.Save(raster, System.Drawing.Imaging.ImageFormat.Tiff);
                            outgoing.Add(raster);
                            // Y marks the document break and the page count appears only on each
                            // exhibit's first page. The volume is fixed at VOL001.
                            opt.Add($"{id},VOL001,Images\\{id}.tif,{(i == 0 ? "Y" : "")},,,{(i == 0 ? doc.Pages.Count.ToString() : "")}");
                        }
                    }
                    File.WriteAllBytes(file, pdf.Build());
                }
                status($"Verifying {begin}  ·  {doc.Pages.Count} page(s)");
                // Each exhibit PDF must pass verification before it is listed as outgoing.
                await Verify(file, pages);
                outgoing.Add(file);
                // The output hash is taken after verification, from the exact bytes written.
                rows.Add(new(doc, begin, Number(seq - 1, options), Path.GetRelativePath(folder, file), Session.HashFile(file), false));
            }
            // The binder is written only if at least one page went into it.
            if (binder != null && binderPages.Count > 0)
            {
                status("Verifying merged binder");
                var path = Path.Combine(folder, "Merged_Binder.pdf");
                File.WriteAllBytes(path, binder.Build());
                await Verify(path, binderPages);
                outgoing.Add(path);
            }
            // Runs after all PDFs exist so that row hashes and counts are final.
            WriteRecords(folder, rows, opt, options, license, session.Matter.AuditKey);
            // WriteRecords still writes the load files when every exhibit is withheld, but they
            // are handed on only when something was produced.
            if (options.LoadFiles && rows.Any(r => !r.Withheld))
                outgoing.AddRange([Path.Combine(folder, "Production.dat"), Path.Combine(folder, "Production.opt")]);
            // Hashes files inside the partial folder while naming the final folder. The review
            // digest is attached with a with-expression.
            var reference = DeliveryReference.Prepare(folder, Path.GetFileName(final), outgoing) with { ReviewDigest = DeliveryReference.ReviewState(session.Matter) };
            // The rename is the last filesystem step, and the matter's delivery reference is set
            // only after it succeeds.
            Directory.Move(folder, final);
            session.Matter.Delivery = reference;
            return final;
        }
        catch
        {
            // Also runs when the move fails, since the partial folder still exists then. The
            // original exception is rethrown.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            throw;
        }
    }

    /// <summary>
    /// Builders leave out the document information dictionary, which matches Verify's check that
    /// the metadata fields are empty.
    /// </summary>
    private static UglyToad.PdfPig.Writer.PdfDocumentBuilder NewPdf() => new() { IncludeDocumentInformation = false };

    /// <summary>
    /// Adds one page of w×h points filled by the image, plus invisible words placed from box
    /// fractions with a top-left origin. PDF y runs upward, so the baseline sits at (1 − Y −
    /// 0.85·H)·h. The font size is 0.82 of the box height, scaled down when the measured width
    /// overflows the box. For example, a 61.2 pt box with an 80 pt measured width scales the size
    /// by 0.765.
    /// </summary>
    private static void AddRaster(UglyToad.PdfPig.Writer.PdfDocumentBuilder pdf, MemoryStream png, double w, double h, List<Word> words, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont? font)
    {
        // The previous AddPng call left the stream at its end.
        png.Position = 0;
        var page = pdf.AddPage(w, h);
        page.AddPng(png, new(0, 0, w, h));
        if (font == null) return;
        // Neither fill nor stroke, so the text is selectable and searchable but never drawn.
        page.SetTextRenderingMode(UglyToad.PdfPig.Core.TextRenderingMode.Neither);
        foreach (var word in words)
        {
            var size = word.Box.H * h * .82;
            var letters = page.MeasureText(word.Text, size, new(0, 0), font);
            if (letters.Count > 0 && letters[^1].EndBaseLine.X > word.Box.W * w) size *= word.Box.W * w / letters[^1].EndBaseLine.X;
            page.AddText(word.Text, size, new(word.Box.X * w, (1 - word.Box.Y - word.Box.H * .85) * h), font);
        }
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns and must dispose. It is the source plus a white
    /// label band, with every finding painted through Partial.Paint, which also receives the full
    /// finding list.
    /// </summary>
    internal static Bitmap Burn(Bitmap source, IEnumerable<Finding> findings, double widthPt, string bates, bool evaluation)
    {
        // Example: 2550 px over 612 pt is about 4.17 pixels per point, which gives a band of
        // ceil(24 × 4.17) = 101 px, never fewer than 20.
        var pixelsPerPoint = (float)(source.Width / widthPt);
        var band = Math.Max(20, (int)Math.Ceiling(24 * pixelsPerPoint));
        // The 24-bit format has no alpha. Clearing to white fills the band.
        var image = new Bitmap(source.Width, source.Height + band, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            using var graph = Graphics.FromImage(image);
            graph.Clear(Color.White);
            graph.DrawImageUnscaled(source, 0, 0);
            foreach (var f in findings)
            {
                // One invalid approved box aborts the export.
                if (!f.Box.Valid) throw new InvalidDataException("Invalid approved redaction.");
                Partial.Paint(graph, source, f.Box.Pixels(source.Width, source.Height), f, findings);
            }
            var label = evaluation ? EvaluationMark + "    |    " + bates : bates;
            // The label starts at 9 pt in pixel units. The second font shrinks it to 95% of the
            // image width if it is wider, and never enlarges it.
            var size = Math.Max(1, 9 * pixelsPerPoint);
            using var labelFont = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
            var fit = graph.MeasureString(label, labelFont);
            using var font = new Font("Segoe UI", Math.Max(1, size * Math.Min(1, source.Width * .95f / fit.Width)), FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
            // Right-aligned and vertically centred in the band, with a 1.5% right margin.
            graph.DrawString(label, font, Brushes.Black, new RectangleF(0, source.Height, source.Width * .985f, band), format);
            return image;
        }
        catch
        {
            // The caller never receives the bitmap on failure, so it is released here.
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// ContentPixels is the original height, and TotalPixels adds the label band.
    /// </summary>
    private record StampPage(Exhibit Exhibit, int Index, int ContentPixels, int TotalPixels, List<Word> SearchWords);

    /// <summary>
    /// Withheld rows use WITHHELD for both numbers and empty File and Hash.
    /// </summary>
    private record Row(Exhibit Doc, string Begin, string End, string File, string Hash, bool Withheld);

    /// <summary>
    /// Reopens a written PDF with PdfPig for structure and text, and with Windows.Data.Pdf for
    /// rendering. It checks the page count and the empty metadata, then for each page checks the
    /// exact text layer, zero annotations, one image, partial-redaction pixels, black full
    /// redactions and an OCR check for approved terms.
    /// </summary>
    private static async Task Verify(string file, List<StampPage> expected)
    {
        using var verifier = UglyToad.PdfPig.PdfDocument.Open(file);
        var info = verifier.Information;
        if (verifier.NumberOfPages != expected.Count || !string.IsNullOrEmpty(info.Author) || !string.IsNullOrEmpty(info.Title) || !string.IsNullOrEmpty(info.Subject) || !string.IsNullOrEmpty(info.Keywords) || verifier.Structure.Catalog.CatalogDictionary.Data.Keys.Any(k => k is "Metadata" or "AcroForm" or "Outlines" or "Names" or "OCProperties" or "AF" or "OpenAction"))
            throw new InvalidDataException("Output verification failed on page count or metadata.");
        using var stream = File.OpenRead(file);
        using var randomAccess = stream.AsRandomAccessStream();
        var document = await PdfDocument.LoadFromStreamAsync(randomAccess);
        for (var i = 0; i < expected.Count; i++)
        {
            var parsed = verifier.GetPage(i + 1);
            var stamp = expected[i];
            var expectedText = string.Concat(stamp.SearchWords.Select(w => w.Text));
            // Expected text is the page's search words joined with no separators.
            if (parsed.Text != expectedText || parsed.GetAnnotations().Any() || parsed.NumberOfImages != 1)
                throw new InvalidDataException($"Page {i + 1} contains unexpected text, annotations or images.");
            var approved = stamp.Exhibit.Findings.Where(f => f.Page == stamp.Index && f.Status == Decision.Approved).ToList();
            // Windows.Data.Pdf pages are zero-based, while PdfPig's GetPage is one-based.
            using var sheet = document.GetPage((uint)i);
            using var image = await Imaging.Render(sheet, Imaging.RasterSize(parsed.Width, parsed.Height));
            // Content height within the render. For example, a 3401 px render with 3300 of 3401
            // pixels of content gives 3300, so boxes map above the band.
            var imageHeight = (int)Math.Round(image.Height * (double)stamp.ContentPixels / stamp.TotalPixels);
            // Findings with a visible token are checked exactly against the embedded raster. The
            // rest must be black in the render.
            var visible = approved.Where(f => Partial.VisibleToken(f, approved) != null).ToList();
            if (visible.Count > 0)
            {
                if (!parsed.GetImages().Single().TryGetPng(out var png)) throw new InvalidDataException("Cannot verify the partial redaction raster.");
                using var embedded = new MemoryStream(png);
                using var sourceRaster = new Bitmap(embedded);
                foreach (var finding in visible)
                {
                    var area = finding.Box.Pixels(sourceRaster.Width, stamp.ContentPixels);
                    using var expectedPatch = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (var patchGraph = Graphics.FromImage(expectedPatch))
                        Partial.Draw(patchGraph, new(0, 0, expectedPatch.Width, expectedPatch.Height), Partial.VisibleToken(finding, approved));
                    var hasExtract = false;
                    for (var y = 0; y < expectedPatch.Height; y++)
                        for (var x = 0; x < expectedPatch.Width; x++)
                        {
                            var pixel = expectedPatch.GetPixel(x, y);
                            // At least one pixel of the expected patch must have red above 100, or
                            // the export stops with the size message.
                            hasExtract |= pixel.R > 100;
                            if (pixel.ToArgb() != sourceRaster.GetPixel(area.Left + x, area.Top + y).ToArgb()) throw new InvalidDataException($"Unexpected pixels in partial redaction on page {i + 1}.");
                        }
                    if (!hasExtract) throw new InvalidDataException("Partial redaction is too small to display. Enlarge the box or choose full redaction.");
                }
            }
            foreach (var finding in approved.Except(visible))
            {
                var area = finding.Box.Pixels(image.Width, imageHeight);
                // Full redactions are sampled on the rendered page, not the embedded PNG.
                if (!BlackInside(image, area)) throw new InvalidDataException($"Verification found an unburned region on page {i + 1}.");
            }
            // Terms shorter than four characters are not checked by OCR.
            var ocrTargets = approved.Where(f => f.Term.Length >= 4).ToList();
            if (ocrTargets.Count == 0) continue;
            var checkedWords = await Imaging.Ocr(image, stamp.Exhibit.Pages[stamp.Index].Rotation)
                ?? throw new InvalidOperationException("Install a Windows OCR language to verify the burned text.");
            var visibleText = checkedWords.Select(line => Normalize(string.Concat(line.Select(w => w.Text)))).ToArray();
            foreach (var f in ocrTargets)
            {
                // Skipped when the same normalized term has an unapproved finding on this page,
                // since that occurrence may legitimately stay readable.
                if (stamp.Exhibit.Findings.Any(g => g.Page == stamp.Index && g.Status != Decision.Approved && Normalize(g.Term) == Normalize(f.Term))) continue;
                var term = Normalize(f.Term);
                var digits = string.Concat(term.Where(char.IsDigit));
                // Fails if the term is in the text layer or any OCR line. Mostly numeric terms
                // also compare digits only: "555-123-4567" has 10 digits in 12 characters, so an
                // OCR line whose digits contain 5551234567 also fails.
                if (Normalize(parsed.Text).Contains(term) || visibleText.Any(s => s.Contains(term) || (digits.Length >= 7 && digits.Length * 2 >= term.Length && string.Concat(s.Where(char.IsDigit)).Contains(digits))))
                    throw new InvalidDataException($"OCR can still read an approved {f.Category} on page {i + 1}. Review all occurrences.");
            }
        }
    }

    /// <summary>
    /// Samples a grid inside the rectangle, insetting up to 2 px per edge, and fails on any channel
    /// above 48. A 300×90 box uses a 2 px inset, x steps of 3 and y steps of 1. Empty rectangles
    /// return false.
    /// </summary>
    internal static bool BlackInside(Bitmap image, Rectangle rect)
    {
        var ex = Math.Min(2, (rect.Width - 1) / 2);
        var ey = Math.Min(2, (rect.Height - 1) / 2);
        for (var y = rect.Top + ey; y < rect.Bottom - ey; y += Math.Max(1, rect.Height / 64))
            for (var x = rect.Left + ex; x < rect.Right - ex; x += Math.Max(1, rect.Width / 100))
            {
                var p = image.GetPixel(x, y);
                if (Math.Max(p.R, Math.Max(p.G, p.B)) > 48) return false;
            }
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// Writes the privilege log for every row, and the DAT and OPT files when load files are on. It
    /// also writes the audit JSON and a one-page certificate PDF.
    /// </summary>
    private static void WriteRecords(string folder, List<Row> rows, List<string> opt, ExportOptions options, License.Payload? license, byte[] auditKey)
    {
        // Quotes every field and doubles any embedded quotes.
        string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        int Approved(Row r) => r.Doc.Findings.Count(f => f.Status == Decision.Approved);
        var log = new List<string> { "Bates Begin,Bates End,Exhibit,Family ID,Designation,Approved redactions,Withheld,Source SHA-256,Output SHA-256,Date,From,To and Cc,Subject" };
        var dat = new List<string> { DatLine("BEGBATES", "ENDBATES", "BEGATTACH", "ENDATTACH", "FILENAME", "PGCOUNT", "PRIVILEGE", "PROD_PATH") };
        foreach (var row in rows)
        {
            log.Add(string.Join(',', new[] { row.Begin, row.End, row.Doc.Name, row.Doc.Family?.ToString() ?? "", row.Doc.Privilege, Approved(row).ToString(), row.Withheld.ToString(), row.Doc.SourceHash, row.Hash, row.Doc.EmailDate, row.Doc.Sender, row.Doc.Recipients, row.Doc.Subject }.Select(Csv)));
            if (!row.Withheld)
            {
                // Produced rows with the same Id, or sharing a non-null Family, form the family.
                // BEGATTACH and ENDATTACH come from its first and last rows in export order, and
                // without a family both are the row itself.
                var family = rows.Where(r => !r.Withheld && (r.Doc.Id == row.Doc.Id || row.Doc.Family is not null && r.Doc.Family == row.Doc.Family)).ToList();
                dat.Add(DatLine(row.Begin, row.End, family[0].Begin, family[^1].End, row.Doc.Name, row.Doc.Pages.Count.ToString(), row.Doc.Privilege, row.File));
            }
        }
        File.WriteAllLines(Path.Combine(folder, "Privilege_Log.csv"), log, System.Text.Encoding.UTF8);
        // Written whenever load files are on, even if only the DAT header and an empty OPT result.
        if (options.LoadFiles)
        {
            File.WriteAllLines(Path.Combine(folder, "Production.dat"), dat, System.Text.Encoding.UTF8);
            File.WriteAllLines(Path.Combine(folder, "Production.opt"), opt, System.Text.Encoding.UTF8);
        }
        // Redacted terms appear only as HMAC-SHA256 digests keyed with the matter's own key, never in plain text.
        var record = new
        {
            ExportedUtc = DateTimeOffset.UtcNow,
            Platform = "Windows",
            NetworkUsed = false,
            LicensedFirm = license?.FirmName ?? "Evaluation",
            Options = options,
            Rows = rows.Select(r => new
            {
                r.Doc.Id,
                r.Doc.Name,
                r.Doc.Family,
                SourceSha256 = r.Doc.SourceHash,
                r.Doc.Privilege,
                r.Begin,
                r.End,
                r.File,
                Sha256 = r.Hash,
                r.Withheld,
                Produced = !r.Withheld,
                Redactions = r.Doc.Findings.Select(f => new
                {
                    Page = f.Page + 1,
                    f.Box,
                    f.Category,
                    f.Status,
                    f.ReasonLabel,
                    f.Treatment,
                    Sha256 = Sha256Hex(f.Term, auditKey)
                })
            })
        };
        // The JSON lists every finding whatever its status, with one-based pages.
        File.WriteAllText(Path.Combine(folder, "Audit_Log_SHA256.json"), System.Text.Json.JsonSerializer.Serialize(record, Session.Json));
        // One letter-size page in Helvetica, a standard PDF font that needs no embedded font file.
        using var certificate = NewPdf();
        var page = certificate.AddPage(612, 792);
        var font = certificate.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        page.AddText("Legal Redaction", 26, new(52, 703), font);
        page.AddText("Production audit certificate", 17, new(52, 671), font);
        // Produced and withheld counts come from the rows, and approved boxes are summed over
        // produced rows only.
        string[] lines = [
            DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            license is null ? EvaluationMark : "Offline license verified",
            $"Produced exhibits: {rows.Count(r => !r.Withheld)}     Withheld exhibits: {rows.Count(r => r.Withheld)}",
            $"Approved boxes in produced exhibits: {rows.Where(r => !r.Withheld).Sum(Approved)}",
            "Produced PDFs passed text-layer, metadata and redaction verification.",
            "The audit manifest lists source and output SHA-256 digests.",
            "The reviewer remains responsible for the contents of the production."
        ];
        // Lines sit 24 pt apart from y 619 down, so the seventh lands at 475.
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 10, new(52, 619 - i * 24), font);
        File.WriteAllBytes(Path.Combine(folder, "Audit_Certificate.pdf"), certificate.Build());
    }

    /// <summary>
    /// Zero-pads to six digits, and longer numbers keep every digit: 1234567 with prefix ABC gives
    /// ABC1234567.
    /// </summary>
    private static string Number(long number, ExportOptions options) => options.Prefix + number.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Removes all whitespace and upper-cases, so "ab 12" becomes "AB12".
    /// </summary>
    internal static string Normalize(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
    /// <summary>
    /// Each field is wrapped in the qualifier. Qualifiers and separators inside a value become
    /// spaces, and line endings become spaces, so each record stays on one line.
    /// </summary>
    internal static string DatLine(params string[] values) => string.Join(DatSeparator, values.Select(v => DatQualifier + v.Replace(DatQualifier, " ").Replace(DatSeparator, ' ').ReplaceLineEndings(" ") + DatQualifier));
    /// <summary>
    /// HMAC-SHA256 of the UTF-8 text under the given key, returned as 64 uppercase hex characters.
    /// </summary>
    internal static string Sha256Hex(string v, byte[] key) => Convert.ToHexString(System.Security.Cryptography.CryptographicOperations.HmacData(System.Security.Cryptography.HashAlgorithmName.SHA256, key, System.Text.Encoding.UTF8.GetBytes(v)));
}
