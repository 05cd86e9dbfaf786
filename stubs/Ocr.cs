// Stand-in for Windows.Media.Ocr: the bitmap is saved as a PNG and read by tesseract (tesseract-ocr
// with its English data), whose TSV output gives the words, their pixel boxes and their lines.
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using WindowsRuntime;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    // English is the only language mapped, and only when tesseract and its "eng" data are installed.
    static readonly Lazy<IReadOnlyList<Language>> languages = new(() =>
        Tool.Find("tesseract") != null && Tool.Run("tesseract", "--list-langs").Output.Split('\n').Any(l => l.Trim() == "eng")
            ? [new Language("en-US")] : []);

    public static uint MaxImageDimension => 10000;

    public static IReadOnlyList<Language> AvailableRecognizerLanguages => languages.Value;

    public static OcrEngine TryCreateFromLanguage(Language language) =>
        languages.Value.Count > 0 && language.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? new OcrEngine() : null;

    public static OcrEngine TryCreateFromUserProfileLanguages() => TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));

    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
    {
        var png = bitmap.SavePng();
        try
        {
            var (code, output, error) = Tool.Run("tesseract", png, "stdout", "-l", "eng", "tsv");
            if (code != 0) throw new InvalidOperationException("tesseract: " + error.Trim());
            // Columns: level page_num block_num par_num line_num word_num left top width height conf text.
            // Rows with conf -1 are pages, blocks, paragraphs and lines, not words.
            var lines = output.Split('\n').Skip(1).Select(row => row.Split('\t'))
                .Where(f => f.Length == 12 && double.Parse(f[10], CultureInfo.InvariantCulture) >= 0 && !string.IsNullOrWhiteSpace(f[11]))
                .GroupBy(f => (f[2], f[3], f[4]))
                .Select(line => new OcrLine(line.Select(f => new OcrWord(f[11].Trim(),
                    new Rect(double.Parse(f[6]), double.Parse(f[7]), double.Parse(f[8]), double.Parse(f[9])))).ToList()))
                .ToList();
            return new OcrResult(lines);
        }
        finally { File.Delete(png); }
    });
}

public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    /// <summary>Null: tesseract's TSV reports no skew angle.</summary>
    public double? TextAngle => null;
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrLine(IReadOnlyList<OcrWord> words)
{
    public IReadOnlyList<OcrWord> Words { get; } = words;
}

public sealed class OcrWord(string text, Rect boundingRect)
{
    public string Text { get; } = text;
    public Rect BoundingRect { get; } = boundingRect;
}
