/*
 * Checks the detectors that turn word boxes into findings: Detection.Scan over a built one-page
 * exhibit, the "Public records" preset, Detection.Term across pages, watchlist terms found during
 * import, and saved treatments applied by a scan. Pages are built from plain strings with word
 * boxes on a fixed grid, so each expected box is computed with Box.Cover over the same words
 * instead of being written out by hand.
 */
namespace LegalRedaction.Tests;

public class DetectionTests
{
    /// <summary>
    /// Splits on single spaces and places word i of a row at X = 0.05 + 0.08·i, Y = 0.03 +
    /// 0.05·row, 0.07 wide and 0.02 high in page fractions; for example word 2 of row 3 sits at
    /// (0.21, 0.18). Words step 0.08 but are 0.07 wide, so neighbours never overlap.
    /// </summary>
    static List<Word> Line(string text, int row) =>
        [.. text.Split(' ').Select((t, i) => new Word(t, new Box(0.05 + 0.08 * i, 0.03 + 0.05 * row, 0.07, 0.02)))];

    /// <summary>
    /// The last two lines have no entry in Expected, and the first test compares the whole list of
    /// findings, so they must produce no finding at all.
    /// </summary>
    static readonly string[] Text =
    [
        "Record 123-45-6789", "Call (555) 123-4567", "Write jane@example.org today", "Privileged and Confidential",
        "/s/ Jane Doe", "Driver's license: A1234567", "Card 4111 1111 1111 1111", "Date of birth: 05/18/1988",
        "Routing number 021000021", "Card 4111 1111 1111 1112", "Nothing to see here 2024",
    ];

    // Line, first word and word count of each expected term.
    static readonly (int Line, int First, int Count, string Category, string Term)[] Expected =
    [
        (0, 1, 1, "SSN", "123-45-6789"), (1, 1, 2, "Phone", "(555) 123-4567"), (2, 1, 1, "Email", "jane@example.org"),
        (3, 0, 3, "Privilege", "Privileged and Confidential"), (4, 0, 3, "Signature", "/s/ Jane Doe"),
        (5, 2, 1, "Driver license", "A1234567"), (6, 1, 4, "Payment card", "4111 1111 1111 1111"),
        (7, 3, 1, "DOB", "05/18/1988"), (8, 2, 1, "Bank / tax ID", "021000021"),
    ];

    /// <summary>
    /// Text.Select(Line) passes each string with its index, so the index becomes the row.
    /// </summary>
    static Exhibit Sheet() => new() { Pages = [new Sheet { Lines = [.. Text.Select(Line)] }] };

    /// <summary>
    /// Reduces findings to category, term and box and sorts them by category with ordinal
    /// comparison, so the comparison does not depend on the order the scan returns them in.
    /// </summary>
    static IEnumerable<(string, string, Box)> Seen(IEnumerable<Finding> findings) =>
        findings.Select(f => (f.Category, f.Term, f.Box)).OrderBy(f => f.Category, StringComparer.Ordinal);

    [Fact]
    public void ScanFindsEachCategoryWithItsTermAndBox()
    {
        var doc = Sheet();
        var expected = Expected.Select(e => (e.Category, e.Term, Box.Cover(doc.Pages[0].Lines[e.Line].Skip(e.First).Take(e.Count).Select(w => w.Box))));
        // Both sides are sorted the same way, so any extra or missing finding fails the test.
        Assert.Equal(expected.OrderBy(e => e.Category, StringComparer.Ordinal), Seen(Detection.Scan(doc, new Matter())));
    }

    [Fact]
    public void PublicRecordsLeavesOutPrivilegeAndSignatures()
    {
        var all = Detection.Scan(Sheet(), new Matter());
        var records = Detection.Scan(Sheet(), new Matter { Preset = "Public records" });
        // Without this check the next assertion would also pass if the full scan found neither
        // category.
        Assert.Equal(2, all.Count(f => f.Category is "Privilege" or "Signature"));
        Assert.Equal(Seen(all.Where(f => f.Category is not ("Privilege" or "Signature"))), Seen(records));
    }

    [Fact]
    public void TermCoversEveryWordItSpansOnEachPage()
    {
        // The term appears in different casing on two pages, the second on row 3, so both
        // case-insensitive matching and the page index are tested.
        var doc = new Exhibit { Pages = [new Sheet { Lines = [Line("Witness JANE doe signed", 0)] }, new Sheet { Lines = [Line("by Jane Doe", 3)] }] };
        var hits = Detection.Term(doc, "jane Doe").ToList();
        // Each hit keeps the casing found in the document: words 1 and 2 on page 0, and words 1
        // onward on page 1.
        Assert.Equal([(0, "JANE doe", Box.Cover(doc.Pages[0].Lines[0].Skip(1).Take(2).Select(w => w.Box))), (1, "Jane Doe", Box.Cover(doc.Pages[1].Lines[0].Skip(1).Select(w => w.Box)))],
            hits.Select(f => (f.Page, f.Term, f.Box)));
        Assert.All(hits, f => Assert.Equal("Matter term", f.Category));
    }

    [Fact]
    public async Task ImportFindsWatchlistTerms()
    {
        using var session = new Session();
        // The watchlist entry is lowercase while the expected term keeps the letter's own casing.
        session.Matter.Watchlist = ["acme holdings"];
        var path = Pdfs.Write(session.Root, "Letter.pdf", ["Letter from Acme Holdings counsel"]);
        var doc = (await Import.FileAsync(session, path, _ => { })).Single();
        Assert.Contains(doc.Findings, f => f.Category == "Watchlist" && f.Term == "Acme Holdings" && f.Status == Decision.Pending);
    }

    [Fact]
    public void SavedTreatmentAppliesWhereItYieldsAToken()
    {
        // Templates are saved beside the license file; the existing file is read first so the
        // finally block can restore it or delete the one this test made.
        string path = Path.Combine(Path.GetDirectoryName(License.PathName)!, "templates.json");
        string? saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Partial.SetTemplate(new Finding(0, default, "SSN", "") { Treatment = Treatment.LastFour });
            // A birth-year treatment yields no token for an email term, so the scan leaves that
            // finding at Treatment.Full, while the SSN keeps its last-four template.
            Partial.SetTemplate(new Finding(0, default, "Email", "") { Treatment = Treatment.BirthYear });
            var findings = Detection.Scan(Sheet(), new Matter());
            Assert.Equal(Treatment.LastFour, findings.Single(f => f.Category == "SSN").Treatment);
            Assert.Equal(Treatment.Full, findings.Single(f => f.Category == "Email").Treatment);
        }
        finally { if (saved == null) File.Delete(path); else File.WriteAllText(path, saved); }
    }
}
