/*
 * Runs an end-to-end self-test of the redaction pipeline by writing fixtures into a working folder
 * and importing each one through Import.FileAsync. The fixtures are embedded Word, PDF and photo
 * resources, generated PDFs, a drawn scan and a hand-built email. It then asserts on detected
 * findings, partial masks, duplicate inheritance, save and reopen, export output and delivery
 * checks. Every assertion goes through Check, which throws on the first false condition, so a run
 * either completes all checks or stops with the failing check's name. The three Verify helpers
 * share the main session and folder and receive Check as a delegate.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LegalRedaction;

internal static class SelfTest
{
    /// <summary>
    /// When keepUnder is null the run uses a fresh temporary directory that the finally block
    /// deletes. Otherwise it creates a "SelfTest-" folder with a 32-hex-digit GUID suffix under
    /// keepUnder and leaves it on disk for inspection.
    /// </summary>
    internal static async Task Run(string? keepUnder)
    {
        var root = keepUnder is null
            ? Directory.CreateTempSubdirectory("LegalRedaction-Test-").FullName
            : Directory.CreateDirectory(Path.Combine(keepUnder, "SelfTest-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // One session serves most imports. The geometry test opens its own session so that its
            // exports contain only the geometry exhibit.
            using var session = new Session();

            // Word/DOCX extraction and native intake
            string office = Path.Combine(root, "ReviewFixture.docx");
            using (Stream source = typeof(SelfTest).Assembly.GetManifestResourceStream("LegalRedaction.ReviewFixture.docx")!)
            using (FileStream output = File.Create(office)) source.CopyTo(output);
            OfficeImport.Document documentText = await OfficeImport.Read(office);
            // Passes only if the importer keeps the visible phrase and drops the "Unpublished"
            // text, which is how hidden text is proven to be excluded.
            Check(documentText.Body.Contains("Visible testimony") && !documentText.Body.Contains("Unpublished"),
                "Bundled Word importer and hidden text");
            // The same Word file must also pass normal intake as exactly one exhibit with one
            // page.
            List<Exhibit> officeExhibits = await Import.FileAsync(session, office, _ => { });
            Check(officeExhibits.Count == 1 && officeExhibits[0].Pages.Count == 1,
                "Word file through normal intake");

            // Text PDF review and redaction
            string input = Path.Combine(root, "Witness.pdf");
            // Builds a two-page PDF with the same SSN-format line on each page, so two SSN
            // findings are expected. The Author metadata is set so the export check further down
            // can prove that document information is stripped.
            using (var author = new PdfDocumentBuilder())
            {
                author.DocumentInformation.Author = "Sensitive original author";
                PdfDocumentBuilder.AddedFont headline = author.AddStandard14Font(Standard14Font.Helvetica);
                foreach (string title in new[] { "Witness statement", "Second exhibit page" })
                {
                    PdfPageBuilder page = author.AddPage(612, 792);
                    page.AddText(title, 25, new PdfPoint(52, 700), headline);
                    page.AddText("Record 123-45-6789", 16, new PdfPoint(52, 629), headline);
                    page.AddText("Keep this paragraph visible.", 13, new PdfPoint(52, 590), headline);
                }
                File.WriteAllBytes(input, author.Build());
            }
            // The hash is taken before any import. It lets the final check prove the source file
            // was never modified, and it is passed to the delivery check so that a copy of the
            // original is caught.
            string originalHash = Session.HashFile(input);
            List<Exhibit> imported = await Import.FileAsync(session, input, _ => { });
            Exhibit native = imported.Single();
            List<Finding> ssns = native.Findings.Where(f => f.Category == "SSN").ToList();
            Check(ssns.Count == 2 && ssns.All(f => f.Status == Decision.Pending), "Detect both SSNs");
            // Every finding is approved, not only the SSNs, so everything detected on the native
            // exhibit is redacted at export.
            native.Findings = native.Findings.Select(f => f with { Status = Decision.Approved }).ToList();

            // Only the page-0 SSN gets the LastFour treatment, so the page-1 SSN stays fully
            // redacted. With LastFour the token keeps only the last four digits, giving
            // "XXX-XX-6789".
            int maskIndex = native.Findings.FindIndex(f => f.Page == 0 && f.Category == "SSN");
            native.Findings[maskIndex] = native.Findings[maskIndex] with { Treatment = Treatment.LastFour };
            Check(Partial.Token(native.Findings[maskIndex]) == "XXX-XX-6789", "Masked SSN appearance");
            // BirthYear reduces a full date to its year, so "05/18/1988" becomes "1988". The box
            // reused from the SSN finding does not matter for the token.
            Check(Partial.Token(new Finding(0, ssns[0].Box, "DOB", "05/18/1988", Decision.Pending)
            {
                Treatment = Treatment.BirthYear
            }) == "1988", "Birth year");
            // Initials reduces a first and last name to their capital initials, each followed by a
            // period.
            Check(Partial.Token(new Finding(0, ssns[0].Box, "Person name", "Jamie Allen", Decision.Pending)
            {
                Treatment = Treatment.Initials
            }) == "J.A.", "Minor initials");

            // A reviewer-drawn box on the second page (index 1) with an empty term. Its box values
            // are page fractions, for example 0.08 × 612 ≈ 49pt from the left and 0.32 × 612 ≈
            // 196pt wide. Duplicate inheritance must carry this manual box later.
            native.Findings.Add(new Finding(1, new Box(0.08, 0.222, 0.32, 0.046), "Manual box", "", Decision.Approved));
            // The native exhibit is added first, so the reopened session finds it at index 0. The
            // Verify helpers below import into the session without adding their exhibits to the
            // matter, so they do not change the export contents.
            session.Matter.Exhibits.Add(native);
            await VerifyBusinessTable(session, root, Check);
            await VerifyRepeatedNameFields(session, root, Check);
            await VerifyEmployerIds(session, root, Check);

            // The embedded test image proves native photo processing.
            string imagePath = Path.Combine(root, "Photo.jpg");
            using (Stream image = typeof(SelfTest).Assembly.GetManifestResourceStream("LegalRedaction.Photo.jpg")!)
            using (FileStream output = File.Create(imagePath)) image.CopyTo(output);
            Exhibit photo = (await Import.FileAsync(session, imagePath, _ => { })).Single();
            // The embedded photo must yield both a face and a possible plate finding, each marked
            // for blurring.
            Check(photo.Findings.Any(f => f.PhotoBlur && f.Category == "Face"), "On-device face detection");
            Check(photo.Findings.Any(f => f.PhotoBlur && f.Category == "Possible license plate"), "Photo plate proposal");

            string scanPath = Path.Combine(root, "Scan.png");
            // A 1350×720 bitmap at 150 dpi (9 × 4.8 inches) with 38-pixel text. One line carries
            // an email address that OCR must find, and one line has no sensitive text.
            using (var image = new Bitmap(1350, 720))
            {
                image.SetResolution(150, 150);
                using var graphics = Graphics.FromImage(image);
                graphics.Clear(Color.White);
                using var basicText = new Font("Arial", 38, GraphicsUnit.Pixel);
                graphics.DrawString("Contact review@example.org", basicText, Brushes.Black, 84, 120);
                graphics.DrawString("This line stays visible.", basicText, Brushes.Black, 84, 360);
                image.Save(scanPath, ImageFormat.Png);
            }
            // Detection.Scan runs directly on a synthetic one-word sheet, bypassing import, so the
            // driver license pattern is tested in isolation from OCR.
            var licensePage = new Sheet
            {
                Lines = [[new Word("Driver's license: A1234567", new Box(0.1, 0.1, 0.5, 0.1))]]
            };
            Check(Detection.Scan(new Exhibit { Pages = [licensePage] }, new Matter())
                .Any(f => f.Category == "Driver license"), "Driver license detector");
            Exhibit scanned = (await Import.FileAsync(session, scanPath, _ => { })).Single();
            Check(scanned.Findings.Any(f => f.Category == "Email"), "Local OCR detection on an image");
            // Approving the scanned findings makes the email burn into the second produced
            // exhibit.
            scanned.Findings = scanned.Findings.Select(f => f with { Status = Decision.Approved }).ToList();
            session.Matter.Exhibits.Add(scanned);

            string eml = Path.Combine(root, "Message.eml");
            // A multipart/mixed message with boundary "xxyy". It has a plain-text body and the
            // witness PDF as a base64 attachment, so intake must produce the message and its
            // attachment as two exhibits.
            File.WriteAllText(eml, "From: Counsel <counsel@example.org>\r\n" +
                "To: Team <team@example.org>\r\nSubject: Review packet\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=xxyy\r\n\r\n--xxyy\r\n" +
                "Content-Type: text/plain\r\n\r\nExhibit attached.\r\n--xxyy\r\n" +
                "Content-Type: application/pdf\r\nContent-Disposition: attachment; filename=Record.pdf\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(File.ReadAllBytes(input)) + "\r\n--xxyy--\r\n");
            List<Exhibit> emailExhibits = await Import.FileAsync(session, eml, _ => { });
            // The attachment's Family must equal the parent message's Id. Both are then withheld
            // in full, so neither should produce a PDF at export.
            Check(emailExhibits.Count == 2 && emailExhibits[0].Id == emailExhibits[1].Family,
                "Email family relationship");
            emailExhibits.ForEach(item => item.Privilege = "Withhold in full");
            session.Matter.Exhibits.AddRange(emailExhibits);

            // Re-importing the same file gives a new exhibit with unreviewed findings. Inherit
            // must copy the reviewed treatment, the approval and the manual box from the matching
            // native exhibit.
            Exhibit duplicate = (await Import.FileAsync(session, input, _ => { })).Single();
            DuplicateReview.Inherit([native], [duplicate]);
            Check(duplicate.Findings.Any(f => f.Treatment == Treatment.LastFour && f.Status == Decision.Approved)
                && duplicate.Findings.Any(f => f.Category == "Manual box"),
                "Exact duplicate inherits reviewed and manual boxes");

            string saved = Path.Combine(root, "Case.lrwmatter");
            session.Matter.Intake.Add(new IntakeRow(input, "Imported"));
            // This intake row carries an exclusion reason. The reopened matter must report it as
            // not unresolved.
            session.Matter.Intake.Add(new IntakeRow("excluded.bin", "Unsupported") { Exclusion = "Outside request" });
            session.Save(saved);
            using (var reopened = Session.Open(saved))
            {
                Exhibit exhibit = reopened.Matter.Exhibits[0];
                // Findings are compared element by element with Equals against the in-memory list.
                // Page count 2 confirms the geometry of both pages survived saving.
                Check(exhibit.Findings.SequenceEqual(native.Findings) && exhibit.Pages.Count == 2,
                    "Saved review geometry and decisions");
                // With prefix "TEST" and starting number 41, the two-page native exhibit takes 41
                // and 42. The approved scan therefore becomes TEST000043, which is checked below.
                string output = await Production.Export(reopened, root,
                    new ExportOptions("TEST", 41, true, true, false),
                    _ => { });
                Check(reopened.Matter.Intake.Count == 2 && !reopened.Matter.Intake[1].Unresolved,
                    "Persistent intake receipt");
                // The export records a delivery reference on the matter. ReviewIssues must be
                // empty right after export and non-empty once a decision changes, which is why the
                // privilege is toggled and then set back.
                DeliveryReference reference = reopened.Matter.Delivery!;
                Check(!reference.ReviewIssues(reopened.Matter).Any(), "Verified review matches");
                exhibit.Privilege = "Withhold in full";
                Check(reference.ReviewIssues(reopened.Matter).Any(), "Decisions changed after export hold delivery");
                exhibit.Privilege = "Responsive";

                string outgoing = Path.Combine(output, "Outgoing");
                string wrapped = Path.Combine(root, "Delivery.zip");
                // Check accepts both a folder and a ZIP. Passing true to CreateFromDirectory wraps
                // the files in an "Outgoing" folder inside the archive, and that wrapper must not
                // be reported as an issue.
                Check(!reference.Check(outgoing, [originalHash]).Any(), "Clean outgoing folder");
                System.IO.Compression.ZipFile.CreateFromDirectory(outgoing, wrapped,
                    System.IO.Compression.CompressionLevel.Fastest, true);
                Check(!reference.Check(wrapped, [originalHash]).Any(), "Clean outgoing ZIP with wrapper");
                // Three separate tamperings are made. A renamed copy of the original must be
                // caught by its hash, an appended file must be reported as "Changed", and a
                // deleted file as "Missing". Reference names use '/' and are converted to the
                // local separator.
                File.Copy(input, Path.Combine(outgoing, "renamed.bin"));
                File.AppendAllText(Path.Combine(outgoing,
                    reference.Files[0].Name.Replace('/', Path.DirectorySeparatorChar)), "change");
                File.Delete(Path.Combine(outgoing,
                    reference.Files[1].Name.Replace('/', Path.DirectorySeparatorChar)));
                List<string> issues = reference.Check(outgoing, [originalHash]);
                Check(issues.Any(s => s.StartsWith("Changed"))
                    && issues.Any(s => s.StartsWith("Missing"))
                    && issues.Any(s => s.StartsWith("Original exhibit")),
                    "Changed, missing and original files block delivery");
                // Saving after the checks lets a fresh open prove that the delivery reference
                // round-trips with the same file count.
                reopened.Save(saved);
                using (var restored = Session.Open(saved))
                    Check(restored.Matter.Delivery?.Files.Count == reference.Files.Count, "Delivery reference persists");
                string pdfOutput = Path.Combine(output, "Redacted_Production", "TEST000041.pdf");
                Check(File.Exists(pdfOutput) && File.Exists(
                    Path.Combine(output, "Redacted_Production", "TEST000043.pdf")), "Bates sequence");
                // Only two PDFs are expected because both email exhibits are withheld. The load
                // file has three lines, matching the three produced pages.
                Check(Directory.GetFiles(Path.GetDirectoryName(pdfOutput)!).Length == 2
                    && File.ReadAllLines(Path.Combine(output, "Production.opt")).Length == 3,
                    "Withheld exhibits and load files");
                // The audit log must never contain the raw SSN or email, but must record the output
                // PDF's digest.
                string auditLog = File.ReadAllText(Path.Combine(output, "Audit_Log_SHA256.json"));
                Check(!auditLog.Contains("123-45-6789") && !auditLog.Contains("review@example.org")
                    && auditLog.Contains(Session.HashFile(pdfOutput)), "Audit privacy and output digest");

                using var outputPdf = PdfDocument.Open(pdfOutput);
                // PdfPig pages are 1-based, so GetPage(1) is the first page. An empty text layer
                // there and a blank Author show that text and metadata were removed from the
                // output.
                Check(outputPdf.NumberOfPages == 2 && outputPdf.GetPage(1).Text.Length == 0
                    && string.IsNullOrEmpty(outputPdf.Information.Author), "Text and metadata removed");
                Check(originalHash == Session.HashFile(input), "Original preserved");
                // Luhn on 4111 1111 1111 1111 doubles the leading 4 to 8 and seven 1s to 2 each
                // (14), then adds eight undoubled 1s. The total is 8 + 14 + 8 = 30, which is
                // divisible by 10, while a final digit of 2 gives 31.
                Check(Detection.Luhn("4111 1111 1111 1111") && !Detection.Luhn("4111 1111 1111 1112"), "Card checksum");
                bool unsignedKeyRejected = false;
                // Only InvalidDataException counts as rejection. Any other exception escapes and
                // fails the whole run.
                try { License.Verify("LRW1.e30." + new string('A', 86)); }
                catch (InvalidDataException) { unsignedKeyRejected = true; }
                Check(unsignedKeyRejected, "Unsigned license rejected");

                string geometryPath = Path.Combine(root, "Geometry.pdf");
                using (Stream source = typeof(SelfTest).Assembly.GetManifestResourceStream("LegalRedaction.Fixtures.Geometry.pdf")!)
                using (FileStream target = File.Create(geometryPath)) source.CopyTo(target);
                using (var geometrySession = new Session())
                {
                    imported = await Import.FileAsync(geometrySession, geometryPath, _ => { });
                    Exhibit geometry = imported.Single();
                    // The geometry fixture is checked on four pages, and each page must yield the
                    // SSN term.
                    for (int page = 0; page < 4; page++)
                        Check(geometry.Findings.Any(f => f.Page == page && f.Term == "123-45-6789"),
                            $"Detect SSN on rotated/cropped page {page + 1}");
                    geometry.Findings = geometry.Findings.Select(f => f with { Status = Decision.Approved }).ToList();
                    geometrySession.Matter.Exhibits.Add(geometry);
                    // Every page of the merged binder must still carry surviving words such as
                    // "Witness" in its text layer, while no page may contain "6789".
                    string searchable = await Production.Export(geometrySession, root,
                        new ExportOptions("GEO", 1, false, true, true), _ => { });
                    using (var indexed = PdfDocument.Open(Path.Combine(searchable, "Merged_Binder.pdf")))
                    {
                        foreach (Page page in indexed.GetPages())
                            Check(page.Text.Contains("Witness", StringComparison.OrdinalIgnoreCase)
                                && !page.Text.Contains("6789", StringComparison.Ordinal),
                                "Search layer contains only surviving words");

                        Finding kept = geometry.Findings.First(f => f.Page == 0 && f.Term == "123-45-6789");
                        // Put replaces the page-0 finding with a dismissed copy. After re-export,
                        // only the first page shows the number, which proves each occurrence is
                        // decided separately.
                        DuplicateReview.Put(geometry, kept, kept with { Status = Decision.Dismissed });
                        string revised = await Production.Export(geometrySession, root,
                            new ExportOptions("KEEP", 1, false, true, true), _ => { });
                        using var revisedPdf = PdfDocument.Open(Path.Combine(revised, "Merged_Binder.pdf"));
                        Check(revisedPdf.GetPage(1).Text.Contains("6789")
                            && revisedPdf.GetPages().Skip(1).All(p => !p.Text.Contains("6789")),
                            "Keeping one occurrence visible in a searchable export leaves other occurrences redacted");
                    }
                }
                // Sample exhibit detection
                string sample = Path.Combine(root, "Sample.pdf");
                using (Stream source = typeof(SelfTest).Assembly.GetManifestResourceStream("LegalRedaction.Fixtures.Sample.pdf")!)
                using (FileStream target = File.Create(sample)) source.CopyTo(target);
                Exhibit detected = (await Import.FileAsync(session, sample, _ => { })).Single();
                // Each listed category must appear at least once in the sample fixture's findings.
                string[] required = ["Phone", "Privilege", "SSN", "Email", "Signature"];
                foreach (string category in required)
                    Check(detected.Findings.Any(f => f.Category == category), "Sample exhibit detection: " + category);

                Console.WriteLine("All checks passed. " + output);
            }
        }
        finally
        {
            // Deletes the whole tree recursively, and only for the temporary directory. A
            // keepUnder folder is left in place.
            if (keepUnder is null) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Imports the fixture PDF, then imports its rendered first page as an image, so the same
    /// content runs through both the text path and the OCR path. The expected tops are in points.
    /// For example, top 596 maps to 792 − 596 − 5 = 191, so the box centre (Y + H/2) × 792 must lie
    /// within 8pt of 191. Exactly four EIN findings are required, including the undashed one, and
    /// all must still be pending.
    /// </summary>
    private static async Task VerifyEmployerIds(Session session, string root, Action<bool, string> check)
    {
        string pdfPath = Path.Combine(root, "EmployerIdNotice.pdf");
        using (Stream? source = typeof(SelfTest).Assembly.GetManifestResourceStream(
            "LegalRedaction.EmployerIdNotice.pdf"))
        using (FileStream output = File.Create(pdfPath))
            source!.CopyTo(output);
        Exhibit pdf = (await Import.FileAsync(session, pdfPath, _ => { })).Single();
        string rasterPath = session.PagePath(pdf, 0);
        Exhibit photo = (await Import.FileAsync(session, rasterPath, _ => { })).Single();
        (int Top, string Term)[] expected =
        [
            (596, "12-3456789"),
            (540, "987654321"),
            (490, "12-3456789"),
            (28, "76-5432109")
        ];
        foreach (Exhibit exhibit in new[] { pdf, photo })
        {
            var findings = Detection.Scan(exhibit, new Matter { Preset = "Public records" })
                .Where(finding => finding.Category == "Employer Identification Number (EIN)")
                .ToList();
            check(findings.Count == expected.Length && expected.All(row => findings.Any(finding =>
                finding.Term == row.Term && finding.Status == Decision.Pending
                && Math.Abs((finding.Box.Y + finding.Box.H / 2d) * 792 - (792 - row.Top - 5)) < 8)),
                "IRS sentence, footer, undashed EIN and repeat at their original positions: "
                + string.Join(", ", findings.Select(finding => finding.Term)));
        }
    }

    private static async Task VerifyRepeatedNameFields(Session session, string root, Action<bool, string> check)
    {
        string path = Path.Combine(root, "ScannedNameFields.pdf");
        using (Stream? source = typeof(SelfTest).Assembly.GetManifestResourceStream(
            "LegalRedaction.ScannedNameFields.pdf"))
        using (FileStream output = File.Create(path))
            source!.CopyTo(output);
        Exhibit scanned = (await Import.FileAsync(session, path, _ => { })).Single();
        List<Finding> names = scanned.Findings.Where(f => f.Category == "Person name").ToList();
        (int line, string value)[] expected =
        [
            (1, "RILEY ANNE TAYLOR"),
            (3, "RILEY"), (4, "TAYLOR"),
            (6, "RILEY"), (7, "ANNE"), (8, "TAYLOR"),
            (10, "RILEY"), (11, "ANNE"), (12, "TAYLOR"),
            (14, "RILEY"), (16, "TAYLOR")
        ];
        check(names.Count == expected.Length && expected.All(field => names.Any(finding =>
            finding.Term.Equals(field.value, StringComparison.OrdinalIgnoreCase)
            && finding.Status == Decision.Pending
            && finding.Box.X * 612 > 163
            && Math.Abs((finding.Box.Y + finding.Box.H / 2d) * 792 - (96 + field.line * 16)) < 5)),
            "Each occupied name field and the printed signer have their own value box");
    }

    /// <summary>
    /// Builds a one-page table with labels at x = 60 and values at x = 235, in 30pt rows from y =
    /// 700 down to 490. Ten named-field lines follow at 28pt spacing from 455 down to 203. The page
    /// is then rendered to PNG and imported again as a scan.
    /// </summary>
    private static async Task VerifyBusinessTable(Session session, string root, Action<bool, string> check)
    {
        string pdfPath = Path.Combine(root, "Business identifiers.pdf");
        (string Label, string Value)[] rows =
        [
            ("D-U-N-S", "012345678"),
            ("DUNS No.", "98-765-4321"),
            ("D-U-N-S confirmation", "111222333"),
            ("DUNS", "1234567890"),
            ("State filing number", "876543210"),
            ("Registered agent", "Jordan Lee Mercer, street address on file."),
            ("Owner", "Taylor Morgan - sole member"),
            ("Registered agent", "Example Filing Services LLC")
        ];
        string[] namedFields =
        [
            "First Name:DANA", "Middle Name: J", "last name: de la cruz", "Name: aLeX O'NEILL",
            "Entity Name: Example Filing Lab", "Middle Name:", "City: MALVERN",
            "First Name: SAM Last Name: mOrAn", "Middle Name: N/A", "Name: NOT PROVIDED"
        ];
        using (var builder = new PdfDocumentBuilder())
        {
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            PdfPageBuilder page = builder.AddPage(612, 792);
            for (int i = 0; i < rows.Length; i++) page.AddText(rows[i].Label, 14, new PdfPoint(60, 700 - 30 * i), font);
            // Values are written in their own pass at x = 235, which is about 0.384 of the 612pt
            // width. The D-U-N-S box check below expects boxes between 0.36 and 0.56 of the width.
            for (int i = 0; i < rows.Length; i++) page.AddText(rows[i].Value, 14, new PdfPoint(235, 700 - 30 * i), font);
            for (int i = 0; i < namedFields.Length; i++)
                page.AddText(namedFields[i], 16, new PdfPoint(60, 455 - 28 * i), font);
            File.WriteAllBytes(pdfPath, builder.Build());
        }
        // The native import renders page 0 to an image. That image is copied to a PNG so that the
        // second import goes through OCR instead of reading the PDF's text.
        Exhibit native = (await Import.FileAsync(session, pdfPath, _ => { })).Single();
        string rasterPath = Path.Combine(root, "Business identifiers.png");
        using (var scan = new Bitmap(session.PagePath(native, 0)))
            scan.Save(rasterPath, ImageFormat.Png);
        Exhibit scanned = (await Import.FileAsync(session, rasterPath, _ => { })).Single();

        // Only labeled person values are expected. Entity names, the city, "N/A", "NOT PROVIDED",
        // the empty middle name and the company agent must not produce person findings.
        string[] expectedNames = ["Jordan Lee Mercer", "Taylor Morgan",
            "DANA", "J", "de la cruz", "aLeX O'NEILL", "SAM", "mOrAn"];
        foreach (Exhibit exhibit in new[] { native, scanned })
        {
            var duns = exhibit.Findings.Where(f => f.Category == "D-U-N-S Number").ToList();
            // Exactly two D-U-N-S findings are allowed. After keeping only digits they must be
            // 012345678 and the dashed value 98-765-4321, so the confirmation row, the ten-digit
            // value and the state filing number must not match.
            check(duns.Count == 2 && duns.Select(f => new string(f.Term.Where(char.IsAsciiDigit).ToArray())).ToHashSet()
                .SetEquals(["012345678", "987654321"]),
                "Labeled D-U-N-S values only · " + exhibit.Name);
            check(duns.All(f => f.Box.X > .36 && f.Box.X + f.Box.W < .56 && f.Status == Decision.Pending),
                "D-U-N-S boxes cover the number column · " + exhibit.Name);
            var names = exhibit.Findings.Where(f => f.Category == "Person name").ToList();
            bool exact = ReferenceEquals(exhibit, native);
            // Native text must match the expected names with their original case. OCR results are
            // compared after uppercasing and turning a curly apostrophe into a straight one.
            check(names.Select(f => exact ? f.Term : f.Term.ToUpperInvariant().Replace('’', '\''))
                .ToHashSet().SetEquals(expectedNames.Select(v =>
                    exact ? v : v.ToUpperInvariant().Replace('’', '\''))),
                "Labeled names and original case in native text · " + exhibit.Name + " · "
                + string.Join(", ", names.Select(f => f.Term)));
        }

        // Burns only the D-U-N-S and person-name boxes onto the rendered page, then OCRs the
        // result. The burned values must be gone, and the neighbouring filing number, city and
        // entity name must still be readable.
        using (var original = new Bitmap(session.PagePath(native, 0)))
        using (Bitmap burned = Production.Burn(original, native.Findings.Where(f =>
            f.Category is "D-U-N-S Number" or "Person name"), native.Pages[0].WidthPt, "TEST000001", false))
        {
            // A null OCR result is turned into an exception, so an unavailable OCR engine fails
            // the run instead of passing the absence checks.
            IList<List<Word>> words = await Imaging.Ocr(burned) ?? throw new InvalidDataException("OCR was unavailable.");
            string text = string.Join(" ", words.SelectMany(line => line).Select(word => word.Text));
            // Single-character names such as "J" are left out of the absence check, since one
            // letter could match other text on the page.
            check(!expectedNames.Where(x => x.Length > 1).Concat(["012345678", "98-765-4321"])
                    .Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase))
                && text.Contains("876543210") && text.Contains("MALVERN", StringComparison.OrdinalIgnoreCase)
                && text.Contains("Example Filing Lab", StringComparison.OrdinalIgnoreCase),
                "Burned values disappear and the neighboring fields stay visible");
        }

        // Treat every recognized word as its own OCR line, as if each table cell were read separately.
        Sheet scannedPage = scanned.Pages[0];
        // Flattening leaves one word per line, so the detector must link each D-U-N-S label to its
        // value across separate lines. A default Matter is used instead of a preset.
        scannedPage.Lines = scannedPage.Lines.SelectMany(line => line).Select(w => new List<Word> { w }).ToList();
        var scannedFindings = Detection.Scan(scanned, new Matter());
        check(scannedFindings.Count(f => f.Category == "D-U-N-S Number") == 2,
            "D-U-N-S discovery across separate OCR cells");
    }

    /// <summary>
    /// Throws InvalidDataException prefixed "Self-test failed: " and ending with the check's name.
    /// It is called directly and also passed to the helpers as an Action&lt;bool, string&gt;.
    /// </summary>
    internal static void Check(bool value, string name)
    {
        if (!value) throw new InvalidDataException("Self-test failed: " + name);
    }
}
