// Stand-in for Windows.Globalization.Language: carries a BCP-47 tag; the OCR stand-in maps "en…"
// tags to tesseract's "eng" data.
namespace Windows.Globalization;

public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;
}
