/*
 * Reads documents without changing them. Inspector.Check opens a PDF twice: once with PdfPig for
 * metadata, trailer, annotations and word positions, and once with Windows.Data.Pdf to render
 * pages. It then reports selectable words drawn under dark pixels, along with other warnings.
 * LabeledFindings.Scan walks an Exhibit's pages and yields form-field findings first. It then runs
 * label-plus-value regular expressions for EIN, DUNS and person names, first on rows rebuilt from
 * word geometry and then on the page's own lines. Match maps each regex match back to word boxes
 * through character offsets in the space-joined row text.
 */
using System.Text.RegularExpressions;
using Windows.Data.Pdf;

namespace LegalRedaction;

internal static class Inspector {
    /// <summary>
    /// Returns a plain-text report and calls progress once per page, before that page is examined.
    /// </summary>
    internal static async Task<string> Check(string path, Action<string> progress) {
        using FileStream file = File.OpenRead(path);
        using UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(file);
        var warnings = new List<string>();
        var information = document.Information;
        // One non-blank value among these four Information fields is enough to add the warning.
        if (new[] { information.Author, information.Subject, information.Keywords, information.Title }.Any(s => !string.IsNullOrWhiteSpace(s))) warnings.Add("The document contains identifying metadata.");
        if (document.Structure.Catalog.CatalogDictionary.Data.ContainsKey("Metadata")) warnings.Add("An XMP metadata stream is present.");
        // A positive previous cross-reference offset means the trailer chains to an earlier
        // revision, whose objects may still be in the file.
        if (document.Structure.Trailer.PreviousCrossReferenceOffset > 0) warnings.Add("An earlier PDF revision may be recoverable.");
        using FileStream input = File.OpenRead(path);
        // The renderer gets its own stream, so the PdfPig document keeps its stream for GetPage.
        using var stream = input.AsRandomAccessStream();
        PdfDocument rendered = await PdfDocument.LoadFromStreamAsync(stream);
        int wordsUnder = 0, annotations = 0, review = 0;
        var darkPageNumbers = new List<int>();
        for (int pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++) {
            progress($"Inspecting page {pageNumber} of {document.NumberOfPages}");
            UglyToad.PdfPig.Content.Page page = document.GetPage(pageNumber);
            // This counts pages, not annotations: a page with five annotations adds one.
            if (page.GetAnnotations().Any()) annotations++;
            // Pages without letters, such as scanned images, are skipped before rendering and add
            // nothing to any count.
            if (page.Letters.Count == 0) continue;
            using PdfPage target = rendered.GetPage((uint)(pageNumber - 1));
            var accessible = Imaging.NativeLines(page, target.Size.Width * 0.75, target.Size.Height * 0.75).SelectMany(l => l).ToList();
            // When a page has letters but NativeLines yields no words, the page is counted for
            // manual review instead of being tested.
            if (accessible.Count == 0) { review++; continue; }
            using var image = await Imaging.Render(target, Imaging.RasterSize(page.Width, page.Height));
            int dark = 0;
            foreach (Word w in accessible) {
                // The box is shrunk so that only its interior is tested. A 40×20 px box is
                // inflated by (−5, −4) on each side and becomes 30×12. A 4×4 box loses at least 1
                // px per side and becomes 2×2.
                Rectangle b = w.Box.Pixels(image.Width, image.Height); b.Inflate(-Math.Max(1, b.Width / 8), -Math.Max(1, b.Height / 5));
                // Boxes of 2 px or less after shrinking are ignored, so the 4×4 case above is
                // never tested.
                if (b.Width > 2 && b.Height > 2 && Production.BlackInside(image, b)) dark++;
            }
            if (dark > 0) { wordsUnder += dark; darkPageNumbers.Add(pageNumber); }
        }
        if (annotations > 0) warnings.Add($"Annotations are present on {annotations} page(s).");
        // At most 30 page numbers are listed, but the word count covers every page.
        if (wordsUnder > 0) warnings.Add($"{wordsUnder} selectable word(s) appear beneath black regions on page(s) {string.Join(", ", darkPageNumbers.Take(30))}.");
        if (review > 0) warnings.Add($"{review} page(s) need manual inspection of rotated or cropped text geometry.");
        return $"{Path.GetFileName(path)}  ·  {document.NumberOfPages} page(s)\n\n" + (warnings.Count == 0 ? "No indicators found in these checks." : string.Join("\n\n", warnings)) + "\n\nThis inspection checks dark covers, annotations, metadata and revision indicators. Review the document visually before release.";
    }
}

internal static class LabeledFindings {
    internal const string Duns = "D-U-N-S Number", Ein = "Employer Identification Number (EIN)", Person = "Person name";
    // Field names never consume a following field's value: "Name" must stop before "Address".
    const string FieldLabel = @"(?i:(?:first|middle|last|full|given|family)[\p{Zs}\t]+name\b|filing[\p{Zs}\t]+signature[\p{Zs}\t]*[.:：·•]|^name[\p{Zs}\t]*[.:：·•])";
    /// <summary>
    /// Lists the labels that can start another field. NameWord uses it to stop a name value from
    /// running into the next label.
    /// </summary>
    const string NextField = @"(?i:(?:(?:first|middle|last|full|given|family|entity|business|company|legal|file) +name|filing +signature|name|title|address(?: +[12])?|city|state|zip(?: +code)?|country|phone(?: +number)?|email(?: +address)?) *[.:：·•])";
    /// <summary>
    /// A name word starts with a letter, may contain apostrophes and hyphens, and may end with a
    /// period. It is rejected when it starts a NextField label.
    /// </summary>
    const string NameWord = @"(?!" + NextField + @")[\p{L}][\p{L}\p{M}'’‐‑-]*\.?";
    /// <summary>
    /// A value must not stop in the middle of a word, a hyphenated part or a slash-joined token.
    /// </summary>
    const string NameEnd = @"(?![\p{L}\p{N}\p{M}'’‐‑\-/])";
    /// <summary>
    /// For example, "EIN: 12-3456789" captures "12-3456789". "12-34567890" fails, because the
    /// lookahead rejects a digit right after the seven digits.
    /// </summary>
    static readonly Regex EmployerNumber = new(@"(?i)\b(?:EIN|(?:federal[\p{Zs}\t]+)?employer[\p{Zs}\t]+(?:ID|identification))\b(?:[\p{Zs}\t]+(?:number|no\b\.?))?(?:[\p{Zs}\t]*\([\p{Zs}\t]*EIN[\p{Zs}\t]*\))?(?:[\p{Zs}\t]+is\b)?[\p{Zs}\t:：#=]*(?<value>[0-9]{2}[\p{Zs}\t]*(?:[-‐‑‒–—−][\p{Zs}\t]*)?[0-9]{7}(?![\p{L}\p{N}_]|[-‐‑‒–—−][0-9]))");
    /// <summary>
    /// Accepts nine digits in a row or a 2-3-4 grouping, after a DUNS label whose letters may be
    /// separated by spaces or dashes.
    /// </summary>
    static readonly Regex DunsNumber = new(@"(?i)\bD[\p{Zs}\t‐‑‒–−-]*U[\p{Zs}\t‐‑‒–−-]*N[\p{Zs}\t‐‑‒–−-]*S(?:®)?(?:[\p{Zs}\t]+(?:number|no\.?|ID)\b\.?)?(?![\p{L}\p{N}_])[\p{Zs}\t:：#=‐‑‒–—-]*(?<value>[0-9]{9}|[0-9]{2}[-‐‑‒–− ]+[0-9]{3}[-‐‑‒–− ]+[0-9]{4})(?![\p{L}\p{N}_]|[-‐‑‒–−][0-9])");
    /// <summary>
    /// Requires two to six name words after an owner or registered-agent label.
    /// </summary>
    static readonly Regex Name = new(@"(?i:\b(?:registered[\p{Zs}\t]+agent|(?:beneficial[\p{Zs}\t]+)?owner)(?:[\p{Zs}\t]+name)?\b)[\p{Zs}\t:：#=‐‑‒–—-]*(?<value>" + NameWord + "(?: +" + NameWord + "){1,5})" + NameEnd);
    /// <summary>
    /// Accepts one to six name words after a first, last, full or similar name label or a filing
    /// signature label.
    /// </summary>
    static readonly Regex NameField = new(@"\b" + FieldLabel + @"[\p{Zs}\t.:：·•#=‐‑‒–—-]*(?<value>" + NameWord + "(?: +" + NameWord + "){0,5})" + NameEnd);
    static readonly Regex PrintedLabel = new(@"\b(?:(?:first|middle|last|given|family|full) +name|name +on +line|name +(?:and +)+title|compliance +act|(?:and +)?title +of +employer)\b|^(?:name|title|address|city|state|country)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored with \A, so it is tested against the row text starting at the value, not the whole
    /// row.
    /// </summary>
    static readonly Regex EmptyValue = new(@"\A(?:none|unknown|blank|null|not +(?:applicable|provided|available)|n\s*/\s*a|n\.?\s*a\.?)(?:\s|$)", RegexOptions.IgnoreCase);
    static readonly Regex Organization = new(@"\b(?:llc|llp|ltd|inc|corp|corporation|company|services|associates|holdings|group)\b", RegexOptions.IgnoreCase);
    internal static IEnumerable<Finding> Scan(Exhibit doc, IReadOnlyCollection<string> categories) {
        bool duns = categories.Contains(Duns), ein = categories.Contains(Ein), names = categories.Contains(Person);
        for (int pn = 0; pn < doc.Pages.Count; pn++) {
            var sheet = doc.Pages[pn];
            // Form-field findings are yielded for every page, before the printed-label checks.
            foreach (var hit in FormFields.Scan(sheet, pn, categories)) yield return hit;
            // Printed labels for forms without form fields.
            if (!sheet.Lines.SelectMany(l => l).Any(w => w.Text.Contains("dun", StringComparison.OrdinalIgnoreCase) || w.Text.StartsWith("D", StringComparison.OrdinalIgnoreCase) || (ein && (w.Text.Contains("ein", StringComparison.OrdinalIgnoreCase) || w.Text.Contains("employer", StringComparison.OrdinalIgnoreCase))) || (names && (w.Text.Contains("owner", StringComparison.OrdinalIgnoreCase) || w.Text.Contains("registered", StringComparison.OrdinalIgnoreCase) || w.Text.Contains("name", StringComparison.OrdinalIgnoreCase) || w.Text.Contains("signature", StringComparison.OrdinalIgnoreCase))))) continue;
            // The geometry is corrected once and words are grouped into rows from top to bottom.
            var rows = new List<List<Word>>();
            // Words are turned by the negative page rotation so that rows follow reading order.
            // They are then sorted by vertical center.
            foreach (var word in sheet.Lines.SelectMany(l => l).Where(w => w.Box.Valid).Distinct().Select(w => w with { Box = w.Box.Turn(-sheet.Rotation) }).OrderBy(w => w.Box.Y + w.Box.H / 2)) {
                var row = rows.LastOrDefault();
                // Each word is compared only with the row's first word, not with the previous
                // word.
                if (row != null && SameRow(row[0].Box, word.Box)) row.Add(word);
                else rows.Add(new() { word });
            }
            var hits = new List<Finding>();
            foreach (var row in rows.Select(r => r.OrderBy(w => w.Box.X).ToList())) {
                if (ein) hits.AddRange(Match(row, EmployerNumber, Ein, pn, sheet.Rotation));
                if (duns) hits.AddRange(Match(row, DunsNumber, Duns, pn, sheet.Rotation));
                if (names) { hits.AddRange(Match(row, Name, Person, pn, sheet.Rotation)); hits.AddRange(Match(row, NameField, Person, pn, sheet.Rotation)); }
            }
            // Lines remain the fallback when the rows were not coherent enough to classify.
            foreach (var row in sheet.Lines) {
                // Skips a line finding when a finding with the same category and term starts
                // within 0.002 of it in both X and Y.
                void Add(IEnumerable<Finding> candidates) { foreach (var hit in candidates) if (!hits.Any(f => f.Category == hit.Category && f.Term == hit.Term && Math.Abs(f.Box.X - hit.Box.X) < 0.002 && Math.Abs(f.Box.Y - hit.Box.Y) < 0.002)) hits.Add(hit); }
                // Line boxes were never turned, so rotation 0 leaves the result box as it is.
                if (ein) Add(Match(row, EmployerNumber, Ein, pn, 0));
                if (duns) Add(Match(row, DunsNumber, Duns, pn, 0));
                if (names) { Add(Match(row, Name, Person, pn, 0)); Add(Match(row, NameField, Person, pn, 0)); }
            }
            // A page's row and line hits are yielded together after both passes finish.
            foreach (var hit in hits) yield return hit;
        }
    }
    /// <summary>
    /// Two words share a row when their centers differ by at most 0.72 of the smaller height.
    /// Centers 0.110 and 0.122 with heights 0.02 differ by 0.012 ≤ 0.0144, so they share a row.
    /// </summary>
    static bool SameRow(Box a, Box b) => Math.Abs(a.Y + a.H / 2 - b.Y - b.H / 2) <= Math.Min(a.H, b.H) * .72;
    static IEnumerable<Finding> Match(List<Word> row, Regex expression, string category, int page, int rotation) {
        // Words are joined with single spaces, and the offsets below rely on that single space.
        string text = string.Join(' ', row.Select(w => w.Text));
        foreach (Match m in expression.Matches(text)) {
            var value = m.Groups["value"];
            // For person names, a match is dropped when its value is itself a printed label,
            // contains a company word, or begins with a placeholder such as "n/a".
            if (category == Person && (PrintedLabel.IsMatch(value.Value) || Organization.IsMatch(value.Value) || EmptyValue.IsMatch(text[value.Index..]))) continue;
            int offset = 0; List<Box> boxes = new();
            Box? printedLabel = null;
            foreach (Word w in row) {
                int end = offset + w.Text.Length;
                // Records the box of the word where the match starts, which is the label word.
                if (offset <= m.Index && m.Index < end) printedLabel = w.Box;
                if (offset < value.Index + value.Length && end > value.Index) boxes.Add(w.Box);
                // Adds one to the offset for the joining space. In "EIN: 12-3456789", the second
                // word starts at 5, so only it overlaps the value.
                offset = end + 1;
            }
            // The match is dropped when the label word and the first value word are more than .48
            // apart in X or Y.
            if (printedLabel is not Box label || boxes.Count == 0 || Math.Max(Math.Abs(label.X - boxes[0].X), Math.Abs(label.Y - boxes[0].Y)) > .48) continue;
            // The cover of the value boxes is turned back by the rotation used to build the row,
            // and the finding starts as Pending.
            yield return new Finding(page, Box.Cover(boxes).Turn(rotation), category, value.Value, Decision.Pending);
        }
    }
}
