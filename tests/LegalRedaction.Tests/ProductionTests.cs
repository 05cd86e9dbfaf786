/*
 * Checks a full production: the files Production.Export writes, the privilege log and binder
 * contents, and the keyed digests in the audit log. It then checks the delivery reference recorded
 * by the export, against the output folder, against a zip of it and after the files or the review
 * change. Two smaller tests cover the inspector's report on text under black boxes and metadata,
 * and the refusal of an unsigned license.
 */
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LegalRedaction.Tests;

public class ProductionTests
{
    [Fact]
    public async Task ExportWritesTheWholeProductionAndItsDeliveryChecks()
    {
        using var session = new Session();
        var pdf = Pdfs.Write(session.Root, "Record.pdf", ["Witness record 123-45-6789"], ["Second page"]);
        var doc = (await Import.FileAsync(session, pdf, _ => { })).Single();
        // Every finding is approved so the binder must hide the SSN.
        doc.Findings = doc.Findings.Select(f => f with { Status = Decision.Approved }).ToList();
        var withheld = (await Import.FileAsync(session, Pdfs.Write(session.Root, "Memo.pdf", ["Memo"]), _ => { })).Single();
        // A memo withheld in full gets no redacted PDF and shows up in the privilege log instead.
        withheld.Privilege = "Withhold in full";
        session.Matter.Exhibits.AddRange([doc, withheld]);

        var output = await Production.Export(session, session.Root, new ExportOptions("ABC", 7, true, true, true), _ => { });
        // Numbering starts at 7, so the record's two pages take 000007 and 000008 and both are
        // named in this list.
        foreach (var file in new[] { "Redacted_Production/ABC000007.pdf", "Images/ABC000008.tif", "Production.dat", "Production.opt", "Merged_Binder.pdf", "Privilege_Log.csv", "Audit_Log_SHA256.json", "Audit_Certificate.pdf" })
            Assert.True(File.Exists(Path.Combine(output, file)), file);
        // Only the record is produced; the withheld memo adds no PDF.
        Assert.Single(Directory.GetFiles(Path.Combine(output, "Redacted_Production")));
        Assert.Contains("WITHHELD", File.ReadAllText(Path.Combine(output, "Privilege_Log.csv")));
        using (var binder = PdfDocument.Open(Path.Combine(output, "Merged_Binder.pdf")))
            Assert.True(binder.GetPage(1).Text.Contains("Witness") && !binder.GetPage(1).Text.Contains("6789"));
        using (var certificate = PdfDocument.Open(Path.Combine(output, "Audit_Certificate.pdf")))
            Assert.Contains(Production.EvaluationMark, certificate.GetPage(1).Text);
        // The audit log keys its digests, so a short redacted number can't be found by hashing candidates.
        var audit = File.ReadAllText(Path.Combine(output, "Audit_Log_SHA256.json"));
        // A plain hash of the redacted term must not appear; the same term hashed with the
        // matter's audit key must.
        Assert.DoesNotContain(Session.Hash(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(doc.Findings[0].Term))), audit);
        Assert.Contains(Production.Sha256Hex(doc.Findings[0].Term, session.Matter.AuditKey), audit);

        // Export stores this reference on the matter; later checks compare files against it.
        var reference = session.Matter.Delivery!;
        var outgoing = Path.Combine(output, "Outgoing");
        // Passing the source hash lets Check flag any original exhibit that turns up in the
        // delivery.
        Assert.Empty(reference.Check(outgoing, [doc.SourceHash]));
        var zip = Path.Combine(session.Root, "Delivery.zip");
        ZipFile.CreateFromDirectory(outgoing, zip, CompressionLevel.Fastest, true);
        // A zip of the folder must check the same as the folder.
        Assert.Empty(reference.Check(zip, [doc.SourceHash]));
        Assert.Empty(reference.ReviewIssues(session.Matter));

        File.Copy(pdf, Path.Combine(outgoing, "copy.bin"));
        File.AppendAllText(Path.Combine(outgoing, reference.Files[0].Name), "changed");
        // A changed file and a copy of the original exhibit are each reported once, with the file
        // name.
        Assert.Equal(["Changed file · " + reference.Files[0].Name, "Original exhibit · copy.bin"], reference.Check(outgoing, [doc.SourceHash]).OrderBy(s => s));
        doc.Privilege = "Withhold in full";
        // Changing a privilege decision after delivery makes the review differ from the recorded
        // one.
        Assert.NotEmpty(reference.ReviewIssues(session.Matter));
    }

    [Fact]
    public async Task InspectionFindsWordsUnderBlackBoxesAndMetadata()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        using (var builder = new PdfDocumentBuilder())
        {
            builder.DocumentInformation.Author = "Original author";
            var page = builder.AddPage(612, 792);
            page.AddText("Hidden account 4471", 16, new PdfPoint(60, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
            page.SetTextAndFillColor(0, 0, 0);
            // A filled black rectangle drawn over the line of text, while the author field is set
            // as metadata.
            page.DrawRectangle(new PdfPoint(50, 690), 250, 30, 1, fill: true);
            File.WriteAllBytes(path, builder.Build());
        }
        try
        {
            var report = await Inspector.Check(path, _ => { });
            Assert.Contains("identifying metadata", report);
            // The three words of the line lie under the rectangle.
            Assert.Contains("3 selectable word(s) appear beneath black regions on page(s) 1", report);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UnsignedLicenseIsRefusedAndNotInstalled()
    {
        // The license file may already exist; the test only requires it to be unchanged
        // afterwards.
        var before = File.Exists(License.PathName) ? File.ReadAllText(License.PathName) : null;
        // A license string whose signature does not verify.
        var error = Assert.Throws<InvalidDataException>(() => License.Install("LRW1.e30." + new string('A', 86)));
        Assert.Equal("The license signature is invalid.", error.Message);
        Assert.Equal(before, File.Exists(License.PathName) ? File.ReadAllText(License.PathName) : null);
        Assert.Null(License.Installed());
    }
}
