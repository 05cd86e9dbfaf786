using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

// Mono 6.8 can bind the wrong image when two test classes first load the program's dependencies at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegalRedaction.Tests;

/// <summary>Small text PDFs for the tests: one page per array of lines, 16 pt Helvetica from the top.</summary>
internal static class Pdfs
{
    internal static string Write(string folder, string name, params string[][] pages)
    {
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(612, 792);
            for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 16, new PdfPoint(60, 700 - 40 * i), font);
        }
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>A finding over the word that holds the text, as the reviewer would approve it.</summary>
    internal static Finding Over(Exhibit doc, int page, string text, string category = "SSN") =>
        new(page, doc.Pages[page].Lines.SelectMany(l => l).First(w => w.Text.Contains(text)).Box, category, text, Decision.Approved);
}
