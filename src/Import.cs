/*
 * Turns one file on disk into exhibits whose pages are rendered images with positioned text lines,
 * then runs detection on each exhibit. FileAsync hashes the file. Mail formats yield a parent
 * exhibit per message, with the header and body drawn as text pages, plus one child exhibit per
 * supported attachment in the same family. Other files go straight to Pages, which branches by
 * extension: Office files are converted to PDF or reflowed as text, PDFs are rendered page by page
 * with PdfPig text where available, and images are oriented per frame. Every page ends in Cache,
 * which adds OCR when needed, saves a PNG under the session and appends a Sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UglyToad.PdfPig;

namespace LegalRedaction
{
    internal static class Import
    {
        /// <summary>
        /// Extensions are lowercase and include the dot. Pages rejects anything not listed here,
        /// and mail attachments are filtered against the same list.
        /// </summary>
        internal static readonly string[] Extensions =
        {
            ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".eml", ".mbox", ".msg", ".docx", ".xlsx", ".doc", ".xls"
        };

        /// <summary>
        /// The result lists each message followed by its attachments. An attachment failure is
        /// caught and reported only when receipt is given; otherwise it propagates out of this
        /// method.
        /// </summary>
        internal static async Task<List<Exhibit>> FileAsync(Session session, string path, Action<string> status,
                                                            Action<IntakeRow>? receipt = null)
        {
            using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var name = Path.GetFileName(path);
            // Hashing reads the stream, so the position is rewound before parsing or rendering
            // reads it again.
            var digest = Session.Hash(file);
            file.Position = 0;
            var docs = new List<Exhibit>();
            if (ext is ".eml" or ".mbox" or ".msg")
            {
                // For .msg files, MimeParser reads the stream returned by OfficeImport.Message
                // instead of the file; for .eml and .mbox, converted is null.
                using var converted = ext == ".msg" ? await OfficeImport.Message(path, receipt) : null;
                Stream source = converted ?? file;
                // Mbox format lets one stream yield many messages, while Entity parses a single
                // message, so the loop then normally runs once.
                var mime = new MimeKit.MimeParser(source, ext == ".mbox" ? MimeKit.MimeFormat.Mbox : MimeKit.MimeFormat.Entity);
                while (!mime.IsEndOfStream)
                {
                    using var msg = await mime.ParseMessageAsync();
                    // A missing or blank subject falls back to the file name, e.g. a subject of "
                    // " names the exhibit "mail.eml".
                    var parent = new Exhibit
                    {
                        Name = msg.Subject?.Trim() is { Length: > 0 } s ? s : name,
                        SourceHash = digest
                    };
                    // The parent heads its own family; its attachments reuse parent.Id as Family.
                    parent.Family = parent.Id;
                    parent.EmailDate = msg.Headers[MimeKit.HeaderId.Date] ?? "";
                    parent.Sender = msg.From.ToString();
                    // Empty To or Cc strings are dropped, so a message with only To gives no
                    // dangling ", ".
                    parent.Recipients = string.Join(", ", new[] { msg.To.ToString(), msg.Cc.ToString() }.Where(s => s.Length > 0));
                    parent.Subject = msg.Subject ?? "";
                    // The plain text part wins; HTML is flattened only when no text part exists.
                    var body = msg.TextBody ?? HtmlBody(msg.HtmlBody ?? "");
                    // The header block is drawn ahead of the body, so OCR and detection also see
                    // sender, recipients and date.
                    var header = $"From: {msg.From}\nTo: {msg.To}\nCc: {msg.Cc}\nDate: {msg.Date:yyyy-MM-dd HH:mm zzz}\nSubject: {msg.Subject}\n\n";
                    await TextPages(session, parent, header + body);
                    docs.Add(parent);
                    foreach (var entity in msg.Attachments)
                    {
                        var filename = Path.GetFileName(entity.ContentDisposition?.FileName
                                                        ?? entity.ContentType.Name ?? "unnamed attachment");
                        // The row starts as Unsupported and is reissued with a with-expression
                        // once the outcome is known.
                        var item = new IntakeRow(path + " → " + parent.Name + " → " + filename, "Unsupported", "");
                        var attachmentExtension = Path.GetExtension(filename).ToLowerInvariant();
                        // Entities that are not MimeParts, unlisted extensions, nested mail files
                        // and parts without content get a receipt row but no exhibit.
                        if (entity is not MimeKit.MimePart part
                            || !Extensions.Contains(attachmentExtension)
                            || attachmentExtension is ".eml" or ".mbox" or ".msg"
                            || part.Content is null)
                        {
                            receipt?.Invoke(item);
                            continue;
                        }
                        try
                        {
                            // Decoding into memory gives a seekable stream; it is rewound after
                            // hashing so Pages reads from the start.
                            using var data = new MemoryStream();
                            await part.Content.DecodeToAsync(data);
                            data.Position = 0;
                            var attachment = new Exhibit { Name = filename, Family = parent.Id, SourceHash = Session.Hash(data) };
                            data.Position = 0;
                            await Pages(session, attachment, data, attachmentExtension, status);
                            docs.Add(attachment);
                            receipt?.Invoke(item with { Outcome = "Imported", Detail = "1 exhibit" });
                        }
                        catch (Exception exception) when (receipt is not null)
                        {
                            // The exhibit is not added to docs on failure, so a half-read
                            // attachment never reaches detection.
                            receipt(item with { Outcome = IntakeRow.Classify(exception), Detail = exception.Message });
                        }
                    }
                }
                // Thrown only when parsing produced no message at all.
                if (docs.Count == 0) throw new InvalidDataException("The mailbox is empty.");
            }
            else
            {
                var parent = new Exhibit { Name = name, SourceHash = digest };
                await Pages(session, parent, file, ext, status);
                docs.Add(parent);
            }
            // Detection runs only after every page of every exhibit exists, against the session's
            // matter.
            foreach (var exhibit in docs) exhibit.Findings = Detection.Scan(exhibit, session.Matter);
            return docs;
        }

        /// <summary>
        /// Pages appends sheets to doc through Cache; Office files come back through the .pdf
        /// branch recursively.
        /// </summary>
        private static async Task Pages(Session session, Exhibit doc, Stream source, string ext, Action<string> status)
        {
            if (!Extensions.Contains(ext)) throw new InvalidDataException("Unsupported exhibit type.");
            if (ext is ".docx" or ".xlsx" or ".doc" or ".xls")
            {
                // Each Office import gets its own folder under the session root, named by a
                // 32-hex-digit GUID.
                var work = Directory.CreateDirectory(Path.Combine(session.Root, Guid.NewGuid().ToString("N"))).FullName;
                var office = Path.Combine(work, "Exhibit" + ext);
                using (var local = File.Create(office)) await source.CopyToAsync(local);
                var binary = OfficeImport.OfficeBinary();
                if (binary is not null)
                {
                    var pdf = await OfficeImport.ConvertPDF(binary, office);
                    using var converted = File.OpenRead(pdf);
                    await Pages(session, doc, converted, ".pdf", status);
                }
                else
                {
                    // Without a converter, only .docx and .xlsx can be read as text; legacy
                    // formats stop here.
                    if (ext is ".doc" or ".xls")
                        throw new InvalidDataException("Legacy Office files require local LibreOffice or a printed PDF.");
                    var document = await OfficeImport.Read(office);
                    await TextPages(session, doc, document.Body);
                    // Every sheet of doc is relabelled here, which for a new exhibit means just
                    // the pages TextPages added.
                    foreach (var sheet in doc.Pages) sheet.TextSource = "Reflowed Office text · " + sheet.TextSource;
                }
            }
            else if (ext == ".pdf")
            {
                // Windows.Data.Pdf supplies the raster and page count; PdfPig, opened below on the
                // same source, supplies native text.
                using var stream = source.AsRandomAccessStream();
                var rendered = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream);
                if (rendered.IsPasswordProtected) throw new InvalidDataException("Remove the PDF password before import.");
                // TryNative rewinds the stream and returns null if PdfPig cannot open it, so
                // rendering still proceeds on OCR alone.
                using var native = TryNative(source);
                for (uint number = 0; number < rendered.PageCount; number++)
                {
                    status($"Reading {doc.Name}  ·  page {number + 1} of {rendered.PageCount}");
                    using var page = rendered.GetPage(number);
                    // Page size is in DIPs at 96 per inch; times 0.75 gives points at 72 per inch,
                    // e.g. 816 x 1056 becomes 612 x 792.
                    var size = page.Size; var width = size.Width * 0.75; var height = size.Height * 0.75;
                    using var image = await Imaging.Render(page, Imaging.RasterSize(width, height));
                    var lines = new List<List<Word>>();
                    var scannedOrImageOnly = false;
                    if (native is not null)
                    {
                        try
                        {
                            // PdfPig numbers pages from 1, while the render loop counts from 0.
                            var nativePage = native.GetPage((int)number + 1);
                            lines = Imaging.NativeLines(nativePage, width, height);
                            // A page with any embedded image is also OCR'd, since scanned content
                            // may carry no text layer.
                            scannedOrImageOnly = nativePage.NumberOfImages > 0;
                        }
                        catch (Exception exception) when (exception is not OutOfMemoryException) { lines = new(); }
                    }
                    // Rotation is converted to degrees from the page's quarter-turn enumeration
                    // before it goes to OCR.
                    await Cache(session, doc, image, width, height, lines, scannedOrImageOnly || lines.Count == 0,
                                rotation: (int)page.Rotation * 90);
                }
            }
            else
            {
                using var imageStream = Image.FromStream(source, true, true);
                // Only TIFFs are read as multi-page; other formats give one frame.
                var frames = ext is ".tif" or ".tiff" ? imageStream.GetFrameCount(FrameDimension.Page) : 1;
                for (var frame = 0; frame < frames; frame++)
                {
                    if (ext is ".tif" or ".tiff") imageStream.SelectActiveFrame(FrameDimension.Page, frame);
                    using var frameBitmap = new Bitmap(imageStream);
                    // 0x0112 is the EXIF Orientation tag; values 2 to 8 map to the flip or turn
                    // that shows the picture upright. It is read once from the image and applied
                    // to each frame.
                    if (imageStream.PropertyIdList.Contains(0x0112))
                    {
                        var raw = imageStream.GetPropertyItem(0x0112)?.Value;
                        // A missing or short value counts as 1, meaning no change.
                        var orientation = raw is null || raw.Length < 2 ? 1 : BitConverter.ToUInt16(raw);
                        frameBitmap.RotateFlip(orientation switch
                        {
                            2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone,
                            4 => RotateFlipType.RotateNoneFlipY, 5 => RotateFlipType.Rotate90FlipX,
                            6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                            8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone
                        });
                    }
                    // Resolutions outside 72 to 1200 are treated as 96, e.g. a 3000-pixel-wide
                    // scan at 300 dpi gives 720 points.
                    double dpi = imageStream.HorizontalResolution is >= 72 and <= 1200
                        ? imageStream.HorizontalResolution : 96;
                    var width = frameBitmap.Width * 72 / dpi; var height = frameBitmap.Height * 72 / dpi;
                    // The raster is scaled down only when the RasterSize cap is narrower than the
                    // bitmap; otherwise native size is kept.
                    using var image = Imaging.Flatten(frameBitmap, Imaging.RasterSize(width, height) is var cap && cap.Width < frameBitmap.Width ? cap : frameBitmap.Size);
                    await Cache(session, doc, image, width, height, [], true, photo: true);
                }
            }
            // This check covers all three branches, including an Office file whose text produced
            // no page.
            if (doc.Pages.Count == 0) throw new InvalidDataException("The exhibit has no renderable pages.");
        }

        /// <summary>
        /// The caller owns and disposes the returned document.
        /// </summary>
        private static PdfDocument? TryNative(Stream source)
        {
            try { source.Position = 0; return PdfDocument.Open(source); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
        }

        /// <summary>
        /// w and h are the page size in points; lines are native text lines and may be extended
        /// with OCR lines.
        /// </summary>
        private static async Task Cache(Session session, Exhibit doc, Bitmap image, double w, double h,
                                        List<List<Word>> lines, bool ocr, int rotation = 0, bool photo = false)
        {
            var source = "PDF text";
            if (ocr)
            {
                var read = await Imaging.Ocr(image, rotation);
                // Labels follow the cases, e.g. native lines plus a successful OCR gives "PDF text
                // + Windows OCR".
                source = read is null ? "OCR unavailable · review visually"
                    : read.Count == 0 && lines.Count == 0 ? "No text found · review visually"
                    : lines.Count == 0 ? "Windows OCR" : "PDF text + Windows OCR";
                if (read is not null)
                {
                    read.AddRange(await BoxedDigits.Read(image, read, w, h, rotation));
                    // An OCR line is added only if no kept line has the same words, ignoring case,
                    // with a first-word Y less than 0.009 away. Added lines join the comparison
                    // set, so repeats within the OCR result are dropped too.
                    foreach (var line in read)
                        if (!lines.Any(l => string.Equals(string.Join(' ', l.Select(x => x.Text)), string.Join(' ', line.Select(x => x.Text)), StringComparison.OrdinalIgnoreCase)
                                            && Math.Abs(l[0].Box.Y - line[0].Box.Y) < 0.009)) lines.Add(line);
                }
            }
            var photoFindings = new List<Finding>();
            if (photo)
            {
                // Photo review gets the index this page is about to take.
                photoFindings = await PhotoReview.Find(image, doc.Pages.Count, lines);
                source += " · photo review";
            }
            // The index is the count before the Add below, so it is 0-based and matches the
            // sheet's position in doc.Pages.
            var path = session.PagePath(doc, doc.Pages.Count);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            image.Save(path, ImageFormat.Png);
            // The digest is taken from the saved PNG file, not from the in-memory bitmap.
            doc.Pages.Add(new Sheet { WidthPt = w, HeightPt = h, Rotation = rotation, Digest = Session.HashFile(path), PhotoFindings = photoFindings, Lines = lines, TextSource = source });
        }

        private static string HtmlBody(string html)
        {
            var text = new StringBuilder();
            var tokenizer = new MimeKit.Text.HtmlTokenizer(new StringReader(html)) { DecodeCharacterReferences = true };
            // The depth never drops below zero, so a stray end tag cannot hide later text.
            var skipping = 0;
            while (tokenizer.ReadNextToken(out var token))
            {
                if (token is MimeKit.Text.HtmlTagToken tag)
                {
                    // Start and end tags of style, script or head open and close a skipped part, which may nest.
                    if (tag.Name is "style" or "script" or "head") skipping = Math.Max(0, skipping + (tag.IsEndTag ? -1 : 1));
                    // Start and end tags alike add a line break, so "<p>a</p>" yields breaks on
                    // both sides.
                    if (skipping == 0 && tag.Name is "br" or "p" or "div" or "tr" or "li") text.AppendLine();
                }
                else if (skipping == 0 && token is MimeKit.Text.HtmlDataToken data) text.Append(data.Data);
            }
            return text.ToString();
        }

        /// <summary>
        /// Text is drawn onto letter-sized white pages, one page per pass, until every character is
        /// placed.
        /// </summary>
        private static async Task TextPages(Session session, Exhibit doc, string text)
        {
            using var font = new Font("Segoe UI", 26, FontStyle.Regular, GraphicsUnit.Pixel);
            using var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.LineLimit };
            var remaining = text.Replace("\r\n", "\n").Replace('\r', '\n');
            while (remaining.Length > 0)
            {
                // 1530 x 1980 pixels at 2.5 pixels per point matches the 612 x 792 points passed
                // to Cache.
                using var image = new Bitmap(1530, 1980);
                int chars;
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White); graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    var area = new RectangleF(98, 90, 1334, 1800);
                    // With LineLimit, MeasureString counts only characters on lines that fit the
                    // area whole.
                    graphics.MeasureString(remaining, font, area.Size, format, out chars, out _);
                    // Without this guard, a zero count would leave remaining unchanged and loop
                    // forever.
                    if (chars < 1) throw new InvalidDataException("Unable to paginate email.");
                    graphics.DrawString(remaining[..chars], font, Brushes.Black, area, format);
                }
                // These pages carry no native lines, so their text reaches detection only through
                // OCR.
                await Cache(session, doc, image, 612, 792, [], true);
                remaining = remaining[chars..];
            }
        }
    }
}
