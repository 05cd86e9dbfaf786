/*
 * Checks the partial-redaction tokens each treatment yields and that they survive export: a masked
 * SSN and a reason label must show as marks inside their boxes on the produced page, a plain box
 * shows nothing, and a token covered by another box falls back to black without making the export
 * fail.
 */
using UglyToad.PdfPig;

namespace LegalRedaction.Tests;

public class PartialTests
{
    /// <summary>
    /// Every case uses an SSN finding over the whole page, so only the term and the treatment
    /// change.
    /// </summary>
    static string? Token(string term, Treatment treatment) => Partial.Token(new Finding(0, new Box(0, 0, 1, 1), "SSN", term) { Treatment = treatment });

    [Fact]
    public void TokensKeepWhatEachTreatmentShows()
    {
        // Last four keeps the final four digits and the dashes, masking the other digits with X.
        Assert.Equal("XXX-XX-6789", Token("123-45-6789", Treatment.LastFour));
        // A term holding no more than the last four digits has nothing to mask, so no token is
        // made.
        Assert.Null(Token("6789", Treatment.LastFour));
        Assert.Equal("1988", Token("05/18/1988", Treatment.BirthYear));
        // Birth year needs a date, and an SSN is not one.
        Assert.Null(Token("123-45-6789", Treatment.BirthYear));
        Assert.Equal("J.A.", Token("jamie allen", Treatment.Initials));
        // Initials need letters; a term of digits has none, so no token is made.
        Assert.Null(Token("12 34", Treatment.Initials));
        Assert.Null(Token("123-45-6789", Treatment.Full));
    }

    [Fact]
    public async Task ExportBurnsTokensAndLabelsAndPassesItsVerification()
    {
        using var session = new Session();
        var pdf = Pdfs.Write(session.Root, "Record.pdf", ["Record 123-45-6789", "Account 555-0100 closed", "Keep this paragraph"]);
        var doc = (await Import.FileAsync(session, pdf, _ => { })).Single();
        var ssn = doc.Findings.Single(f => f.Category == "SSN") with { Status = Decision.Approved, Treatment = Treatment.LastFour };
        // A box with no term but a reason label, which the export is expected to print in the box.
        var labelled = Pdfs.Over(doc, 0, "555-0100", "Manual box") with { Term = "", ReasonLabel = "PII" };
        // A plain manual box with neither term nor label.
        var plain = new Finding(0, new Box(0.5, 0.8, 0.2, 0.05), "Manual box", "", Decision.Approved);
        doc.Findings = [ssn, labelled, plain];
        session.Matter.Exhibits.Add(doc);
        var output = await Production.Export(session, session.Root, new ExportOptions("T", 1, false, false), _ => { });

        using var produced = PdfDocument.Open(Path.Combine(output, "Redacted_Production", "T000001.pdf"));
        // Each produced page holds one image, read back here as PNG bytes.
        Assert.True(produced.GetPage(1).GetImages().Single().TryGetPng(out var png));
        using var page = new Bitmap(new MemoryStream(png));
        using var original = new Bitmap(session.PagePath(doc, 0));
        foreach (var shown in new[] { ssn, labelled })
        {
            // The produced raster is the page with the Bates band below it.
            var area = shown.Box.Pixels(page.Width, original.Height);
            // Some pixel inside each box must have red above 100, so something lighter than black
            // was drawn there.
            Assert.Contains(Enumerable.Range(area.Left, area.Width), x => Enumerable.Range(area.Top, area.Height).Any(y => page.GetPixel(x, y).R > 100));
        }
        // The plain box shows nothing.
        Assert.Null(Partial.VisibleToken(plain, doc.Findings));
    }

    [Fact]
    public async Task OverlappingTokensFallBackToBlackAndStillVerify()
    {
        using var session = new Session();
        var pdf = Pdfs.Write(session.Root, "Record.pdf", ["Record 123-45-6789"]);
        var doc = (await Import.FileAsync(session, pdf, _ => { })).Single();
        var ssn = doc.Findings.Single(f => f.Category == "SSN") with { Status = Decision.Approved, Treatment = Treatment.LastFour };
        // Shifting the manual box 0.02 to the left makes it overlap the SSN box.
        var cover = new Finding(0, ssn.Box with { X = ssn.Box.X - 0.02 }, "Manual box", "", Decision.Approved);
        doc.Findings = [ssn, cover];
        session.Matter.Exhibits.Add(doc);
        // An overlapping box hides the token, so none is shown.
        Assert.Null(Partial.VisibleToken(ssn, doc.Findings));
        // Passing means the export ran its own check without throwing.
        await Production.Export(session, session.Root, new ExportOptions("T", 1, false, false), _ => { });
    }
}
