/*
 * Checks that a matter saved and opened again keeps its findings, exhibit ids, intake rows,
 * delivery reference and page rasters, that Open refuses a file that is not a saved matter, and
 * that IntakeRow.Discover lists only files while reporting empty folders, symbolic links and
 * missing paths as intake rows.
 */
namespace LegalRedaction.Tests;

public class SessionTests
{
    [Fact]
    public async Task SavedMatterOpensWithItsReviewAndPages()
    {
        using var session = new Session();
        var pdf = Pdfs.Write(session.Root, "Witness.pdf", ["Record 123-45-6789", "Keep this visible"]);
        var doc = (await Import.FileAsync(session, pdf, _ => { })).Single();
        doc.Findings = doc.Findings.Select(f => f with { Status = Decision.Approved, Treatment = Treatment.LastFour }).ToList();
        doc.Findings.Add(new Finding(0, new Box(0.1, 0.5, 0.2, 0.1), "Manual box", "", Decision.Approved));
        session.Matter.Exhibits.Add(doc);
        // An exclusion reason is set so the row must read back as resolved.
        session.Matter.Intake.Add(new IntakeRow("notes.txt", "Unsupported") { Exclusion = "Outside request" });
        session.Matter.Delivery = new DeliveryReference("Production_1", [new DeliveryFile("a.pdf", 3, "ABC")]) { ReviewDigest = "D" };
        var saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lrwmatter");
        try
        {
            session.Save(saved);
            using var reopened = Session.Open(saved);
            var back = reopened.Matter.Exhibits.Single();
            // Findings compare by value, so every field must survive the round trip.
            Assert.Equal(doc.Findings, back.Findings);
            Assert.Equal(doc.Id, back.Id);
            Assert.Equal(session.Matter.Intake, reopened.Matter.Intake);
            Assert.False(reopened.Matter.Intake[0].Unresolved);
            // Files is swapped in before comparing because a record compares a collection by
            // reference; the next line compares its contents.
            Assert.Equal(session.Matter.Delivery, reopened.Matter.Delivery with { Files = session.Matter.Delivery.Files });
            Assert.Equal(session.Matter.Delivery.Files, reopened.Matter.Delivery.Files);
            // The page raster stored with the matter must still match its recorded digest.
            Assert.Equal(back.Pages[0].Digest, Session.HashFile(reopened.PagePath(back, 0)));
        }
        finally { File.Delete(saved); }
    }

    [Fact]
    public void OpenRefusesAFileThatIsNotASavedMatter()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "not a matter");
            Assert.Throws<InvalidDataException>(() => Session.Open(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DiscoverYieldsFilesAndReportsEmptyFoldersAndLinks()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "a.pdf"), "a");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "b");
            Directory.CreateDirectory(Path.Combine(root, "empty"));
            // Makes a symbolic link to the sub folder with the ln program.
            System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(root, "sub")}\" \"{Path.Combine(root, "link")}\"")!.WaitForExit();
            var rows = new List<IntakeRow>();
            var files = IntakeRow.Discover([root, Path.Combine(root, "missing.pdf")], rows.Add).ToList();
            // Only the two real files are listed, so sub/b.txt is not also reached through the
            // link.
            Assert.Equal([Path.Combine(root, "a.pdf"), Path.Combine(root, "sub", "b.txt")], files);
            Assert.Equal(["Empty folder", "Link not followed", "Missing"], rows.Select(r => r.Outcome));
            // A link not followed is left unresolved, while an empty folder is not.
            Assert.True(rows[1].Unresolved && !rows[0].Unresolved);
        }
        finally { Directory.Delete(root, true); }
    }
}
