/*
 * Checks three import paths end to end: a PDF fixture with rotated and cropped pages, a
 * password-protected PDF that must be refused with a fixed message and intake outcome, and a PNG
 * that is read by OCR with word positions kept in page fractions.
 */
using System.Drawing.Imaging;

namespace LegalRedaction.Tests;

public class ImportTests
{
    [Fact]
    public async Task RotatedAndCroppedPagesKeepTheirDisplayedSizeAndText()
    {
        using var session = new Session();
        var path = Path.Combine(session.Root, "Geometry.pdf");
        // Copies the fixture embedded in the program assembly into the session folder so it is
        // imported like any user file.
        using (var source = typeof(Import).Assembly.GetManifestResourceStream("LegalRedaction.Fixtures.Geometry.pdf")!)
        using (var target = File.Create(path)) source.CopyTo(target);
        var doc = (await Import.FileAsync(session, path, _ => { })).Single();
        // One page per rotation, in this order.
        Assert.Equal([90, 180, 270, 0], doc.Pages.Select(p => p.Rotation));
        // A page turned on its side is displayed landscape; the rasters have the displayed shape.
        Assert.All(doc.Pages, p => Assert.Equal(p.Rotation % 180 == 0, p.WidthPt < p.HeightPt));
        // Compares each page's saved raster with the page's displayed width and height.
        Assert.All(doc.Pages.Select((p, i) => (p, i)), x =>
        {
            using var raster = new Bitmap(session.PagePath(doc, x.i));
            Assert.Equal(raster.Width > raster.Height, x.p.WidthPt > x.p.HeightPt);
        });
        // One SSN finding is expected from each of the four pages.
        Assert.Equal(4, doc.Findings.Count(f => f.Category == "SSN" && f.Term == "123-45-6789"));
    }

    [Fact]
    public async Task PasswordProtectedPdfIsRefused()
    {
        using var session = new Session();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Import.FileAsync(session, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Locked.pdf"), _ => { }));
        Assert.Equal("Remove the PDF password before import.", error.Message);
        // Classify maps the exception to the outcome shown in the intake list.
        Assert.Equal("Password protected", IntakeRow.Classify(error));
    }

    [Fact]
    public async Task ImageIsReadByOcrWithWordsInPlace()
    {
        using var session = new Session();
        var path = Path.Combine(session.Root, "Scan.png");
        using (var image = new Bitmap(1200, 600))
        using (var graphics = Graphics.FromImage(image))
        using (var font = new Font("Arial", 36, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            // The text starts at half the width and half the height of the 1200 × 600 image.
            graphics.DrawString("Contact review@example.org", font, Brushes.Black, 600, 300);
            image.Save(path, ImageFormat.Png);
        }
        var doc = (await Import.FileAsync(session, path, _ => { })).Single();
        var email = doc.Findings.Single(f => f.Category == "Email");
        Assert.Equal("review@example.org", email.Term);
        // The first word starts at 0.5 of the width, so the email that follows it must begin to
        // the right, between 0.6 and 0.85.
        Assert.InRange(email.Box.X, 0.6, 0.85);
        // The text's top edge is at 0.5 and a 36 px line is 0.06 of 600 px, so the box's vertical
        // centre must lie between 0.5 and 0.6.
        Assert.InRange(email.Box.Y + email.Box.H / 2, 0.5, 0.6);
    }
}
