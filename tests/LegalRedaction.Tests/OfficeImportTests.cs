/*
 * Builds small Office packages in the test itself and checks what OfficeImport reads from them:
 * Word text without hidden runs, Excel rows as tab-separated cells, and, for Word, a full import
 * through the PDF the office program produces. Two more tests import files from the Data folder:
 * an Outlook message with a file attachment and an embedded message, and a PNG form whose SSN
 * digits sit one per box.
 */
using System.IO.Compression;

namespace LegalRedaction.Tests;

public class OfficeImportTests
{
    /// <summary>
    /// Writes each entry and its XML into a new zip file; each writer is disposed before the next
    /// entry is created, because a zip archive in Create mode allows only one open entry at a time.
    /// </summary>
    static string Zip(string folder, string name, params (string Entry, string Xml)[] parts)
    {
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, xml) in parts)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(xml);
        return path;
    }

    /// <summary>
    /// Namespace declarations for the WordprocessingML (W) and SpreadsheetML (S) parts.
    /// </summary>
    const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    const string S = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";

    [Fact]
    public async Task WordFileReadsWithoutHiddenTextAndImportsThePdfPages()
    {
        using var session = new Session();
        // A minimal package: content types, the root relationship to word/document.xml, and a body
        // with a tab between two text runs, a run hidden by w:vanish, and a second paragraph.
        var docx = Zip(session.Root, "Statement.docx",
            ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
            ("word/document.xml", $"<w:document {W}><w:body><w:p><w:r><w:t>Visible testimony</w:t><w:tab/><w:t>Record 123-45-6789</w:t></w:r><w:r><w:rPr><w:vanish/></w:rPr><w:t>Unpublished</w:t></w:r></w:p><w:p><w:r><w:t>Second paragraph</w:t></w:r></w:p></w:body></w:document>"));
        // The tab becomes \t, the paragraph break becomes \n, and the hidden run is left out.
        Assert.Equal("Visible testimony\tRecord 123-45-6789\nSecond paragraph", (await OfficeImport.Read(docx)).Body);

        // The import below goes through an office program, so the test first requires one to be
        // found.
        Assert.NotNull(OfficeImport.OfficeBinary());
        var doc = (await Import.FileAsync(session, docx, _ => { })).Single();
        // The single page's text is taken from the converted PDF.
        Assert.Equal("PDF text", doc.Pages.Single().TextSource);
        Assert.Contains(doc.Pages[0].Lines, l => string.Join(" ", l.Select(w => w.Text)) == "Second paragraph");
        Assert.Contains(doc.Findings, f => f.Category == "SSN" && f.Term == "123-45-6789");
    }

    [Fact]
    public async Task ExcelFileReadsAsRowsOfCells()
    {
        using var session = new Session();
        // A minimal workbook: one sheet reached through rId1, a shared-string table whose second
        // item is split into two runs, and cells that are shared strings (t="s", the value being
        // the index), an inline string and a plain number.
        var xlsx = Zip(session.Root, "Payroll.xlsx",
            ("xl/workbook.xml", $"<workbook {S} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Staff\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst {S}><si><t>Name</t></si><si><r><t>Jane </t></r><r><t>Doe</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet {S}><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>SSN</t></is></c></row>"
                + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>1</v></c><c r=\"B2\"><v>123456789</v></c></row></sheetData></worksheet>"));
        // Cells are joined by tabs and rows by newlines; A2 holds shared-string index 1, whose two
        // runs are joined into one value, and B2 keeps its number as written.
        Assert.Equal("Name\tSSN\nJane Doe\t123456789", (await OfficeImport.Read(xlsx)).Body);
    }

    [Fact]
    public async Task OutlookMessageKeepsItsFileAttachmentInTheFamily()
    {
        // A mail with Invoice.pdf attached and an earlier message attached as a message (made with MsgKit, then the
        // second attachment turned into an embedded message).
        using var session = new Session();
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Invoice.msg");
        var rows = new List<IntakeRow>();
        // rows.Add collects the intake row recorded for each item found inside the message.
        var docs = await Import.FileAsync(session, path, _ => { }, rows.Add);
        // Only the message and its PDF attachment become exhibits; the embedded message does not.
        Assert.Equal(["Invoice attached", "Invoice.pdf"], docs.Select(d => d.Name));
        // The attachment's Family is the message's Id, which keeps the two together.
        Assert.Equal(docs[0].Id, docs[1].Family);
        Assert.Equal(("\"Ann\" <ann@example.org>", "\"Carl\" <carl@example.org>"), (docs[0].Sender, docs[0].Recipients));
        Assert.Contains(docs[1].Findings, f => f.Category == "SSN" && f.Term == "123-45-6789");
        // Intake paths chain the source, the message and the attachment with " → "; ordering by
        // outcome puts "Imported" before "Unsupported".
        Assert.Equal([(path + " → Invoice attached → Invoice.pdf", "Imported"), (path + " → Invoice attached → Earlier note.msg", "Unsupported")],
            rows.Select(r => (r.Path, r.Outcome)).OrderBy(r => r.Outcome));
    }

    [Fact]
    public async Task DigitsInCombBoxesBecomeAnSsnFinding()
    {
        // 96 dpi, so 4 pixels make 3 points: nine 20 pt boxes from (72, 90) pt under their caption, on a 612 x 300 pt page.
        using var session = new Session();
        var png = Path.Combine(session.Root, "Form.png");
        using (var page = new Bitmap(816, 400))
        using (var graphics = Graphics.FromImage(page))
        using (var font = new Font("Liberation Sans", 15, GraphicsUnit.Pixel))
        using (var digit = new Font("Liberation Sans", 19, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("Social Security Number", font, Brushes.Black, 96, 96);
            var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            for (var i = 0; i < 9; i++)
            {
                // At 96 dpi, 80/3 px is 20 pt and 96 px is 72 pt, so box i starts at 72 + 20·i pt
                // and all boxes are 90 pt from the top; the 816 × 400 px page is 612 × 300 pt.
                var box = new RectangleF(96 + i * 80 / 3f, 120, 80 / 3f, 80 / 3f);
                graphics.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);
                graphics.DrawString((i + 1).ToString(), digit, Brushes.Black, box, centred);
            }
            page.Save(png);
        }
        var doc = (await Import.FileAsync(session, png, _ => { })).Single();
        var ssn = Assert.Single(doc.Findings, f => f.Category == "SSN");
        Assert.Equal("123456789", ssn.Term);
        // The finding must cover all nine boxes, 9 · 20 = 180 pt wide and 20 pt high, at (72, 90)
        // pt, with a tolerance of 0.01 in page fractions.
        Assert.All([(ssn.Box.X, 72 / 612.0), (ssn.Box.Y, 90 / 300.0), (ssn.Box.W, 180 / 612.0), (ssn.Box.H, 20 / 300.0)], p => Assert.Equal(p.Item2, p.Item1, 0.01));
    }
}
