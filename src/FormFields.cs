using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LegalRedaction;

/// <summary>Form field labels and the blanks beside them, with meaning instead of regex.</summary>
internal static class FormFields
{
    // Captions that name a field, one named group for each kind of field.
    private static readonly Regex Labels = new(
        @"\b(?:(?<ein>employer\s+(?:identification|id)\s+(?:number|no)\b|EIN\b)|" +
        @"(?<duns>D[\s‐‑–-]*U[\s‐‑–-]*N[\s‐‑–-]*S\b)|" +
        @"(?<itin>ITIN\b|individual\s+taxpayer\s+identification)|" +
        @"(?<ssn>social\s+security\s+(?:numbers?|no)\b|SSN\b)|" +
        @"(?<dob>date\s+of\s+birth|birth\s+date|D\.?O\.?B\.?\b)|" +
        @"(?<name>(?:first|given|middle|family|last|full)\s+name\b|" +
        @"name\s+of\s+(?:the\s+)?(?:responsible\s+party|entity/individual|individual|" +
        @"applicant|employee|debtor)|name\s*[:：]|^name[.]?$))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Form vocabulary. Checking this specifically is what keeps "Print", "Title"
    // and "Enter Number of Employees" from being taken as person names.
    private static readonly Regex FormVocabulary = new(
        @"\b(?:name|names|first|middle|last|given|family|initial|employee|employer|responsible|" +
        @"party|address|street|number|numbers|email|city|state|zip|date|birth|country|phone|sign|" +
        @"signature|title|case|court|county|debtor|form|section|print|type|line|only|and|or|of|the|if|" +
        @"for|is|are|on|to|at|by|your|this|used|item|any|yes|no|required|enter|notice|tax|federal|" +
        @"social|security|identification|exemption|certification|classification|entity|business|" +
        @"part|instructions|account|code|applicant|previous|none|unknown|blank|not|available|" +
        @"provided|employed|individual|taxpayer|applicable|general|information|signature|compliance|" +
        @"LLC|Inc|Ltd|Corporation)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // One to five words of letters, with apostrophes and hyphens inside a word
    // and an optional period after the first and the last.
    private static readonly Regex PersonalName = new(
        @"^[\p{L}][\p{L}\p{M}'’‑-]*(?:\.?(?: +[\p{L}][\p{L}\p{M}'’‑-]*){0,4})\.?$");

    // Single words that caption another field; one between a caption and a
    // value separates them.
    private static readonly Regex FieldBoundary = new(
        @"^(?:city|state|zip|address|country|title|email|phone|date|name|ein|ssn|itin)[:.]?$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Pieces of a written number: digits with blanks, spaces, pipes or dashes, such as "12-3" or
    /// "|4|5|".
    /// </summary>
    private static readonly Regex DigitPiece = new(@"^[0-9_ |‐‑‒–—−-]+$");

    // Dates such as "5/5/2005" or "2005-5-5", with '/', '.' or '-' between the parts.
    private static readonly Regex DateValue = new(
        @"^(?:[0-9]{1,2}[/.-][0-9]{1,2}[/.-][0-9]{4}|[0-9]{4}[/.-][0-9]{1,2}[/.-][0-9]{1,2})$");

    private static double MidY(Box b) => b.Y + b.H / 2;

    // Finds the values beside the form captions of a sheet, in the given categories.
    internal static IEnumerable<Finding> Scan(Sheet sheet, int page,
        IReadOnlyCollection<string> categories)
    {
        // Words that are only underscores and spaces are blank lines to fill in and are dropped;
        // boxes are turned upright so rows run horizontally.
        var lines = sheet.Lines.SelectMany(l => l)
                               .Where(w => w.Box.Valid && w.Text.Trim('_', ' ').Length > 0)
                               .Select(w => w with { Box = w.Box.Turn(-sheet.Rotation) })
                               .ToList();
        // At 90 or 270 degrees the upright page swaps width and height; box coordinates are
        // fractions of these, so multiplying by them gives points.
        double width = sheet.Rotation % 180 == 0 ? sheet.WidthPt : sheet.HeightPt;
        double height = sheet.Rotation % 180 == 0 ? sheet.HeightPt : sheet.WidthPt;
        if (width <= 0 || height <= 0) yield break;

        // A row is the words whose middles lie within 4 points of its first word.
        var rows = new List<List<Word>>();
        foreach (var w in lines.OrderBy(w => MidY(w.Box)))
        {
            // Each word is compared with the row's first word, not its last, so a slow slope
            // cannot chain into one tall row.
            if (rows.Count == 0 || (MidY(w.Box) - MidY(rows[^1][0].Box)) * height > 4)
                rows.Add(new List<Word>());
            rows[^1].Add(w);
        }

        // ---- The captions.
        // Single-word captions of other fields, kept as separators.
        var boundaries = lines.Where(w => FieldBoundary.IsMatch(w.Text)).Select(w => w.Box).ToList();

        // Rows are read left to right; a word that mostly overlaps the one before
        // it is a duplicate, and the wider of the two is kept.
        var anchors = new List<Anchor>();
        foreach (var row in rows)
        {
            var ordered = new List<Word>();
            foreach (var w in row.OrderBy(w => w.Box.X).ThenByDescending(w => w.Box.W))
            {
                // Sorting by X and then by descending width puts the wider of two words at the
                // same X first. A word is a duplicate when its overlap with the previous word
                // exceeds 55% of the narrower one.
                if (ordered.LastOrDefault() is { } last
                    && Math.Min(last.Box.X + last.Box.W, w.Box.X + w.Box.W) - w.Box.X
                        > 0.55 * Math.Min(last.Box.W, w.Box.W))
                {
                    if (w.Box.W > last.Box.W) ordered[^1] = w;
                    continue;
                }
                ordered.Add(w);
            }
            // The row is rewritten in place so that the value pass below reads the deduplicated
            // words too.
            row.Clear();
            row.AddRange(ordered);

            foreach (var run in Runs(row, width, 8))
            {
                var text = string.Join(" ", run.Select(w => w.Text));
                foreach (Match m in Labels.Matches(text))
                {
                    var category = m.Groups["name"].Success ? "Person name"
                        : m.Groups["ein"].Success ? "Employer Identification Number (EIN)"
                        : m.Groups["duns"].Success ? "D-U-N-S Number"
                        : m.Groups["ssn"].Success ? "SSN"
                        : m.Groups["dob"].Success ? "DOB"
                        : "Bank / tax ID";
                    if (!categories.Contains(category)) continue;

                    // The words the match covers, by their offsets in the joined text.
                    int start = 0;
                    var hit = new List<Box>();
                    foreach (var w in run)
                    {
                        if (start < m.Index + m.Length && start + w.Text.Length > m.Index) hit.Add(w.Box);
                        start += w.Text.Length + 1;
                    }
                    if (hit.Count > 0) anchors.Add(new Anchor(category, Box.Cover(hit)));
                }
            }
        }
        if (anchors.Count == 0) yield break;

        // A value belongs to a caption of its category that is close to it, with no
        // other field's caption in the same column between the two.
        bool Anchored(string category, Box box) => anchors.Any(a =>
        {
            if (category != a.Category) return false;
            double dy = Math.Abs(MidY(a.Box) - MidY(box)) * height;
            double dx = (box.X - a.Box.X) * width;

            // A bank or tax ID may stand further from its caption.
            if (category == "Bank / tax ID" && dx is >= 0 and < 105 && dy < 37) return true;

            // A value must lie 5 to 28 points above or below its caption, so a value on the
            // caption's own row is never taken here. It may start from 18 points left to 22 points
            // right of the caption.
            if (dy < 5 || dy > 28 || dx < -18 || dx > 22) return false;
            double lo = Math.Min(MidY(a.Box), MidY(box)), hi = Math.Max(MidY(a.Box), MidY(box));
            // The 3-point margin, converted to page fractions, keeps separators level with either
            // end from counting as between them.
            return !boundaries.Any(b => Math.Abs(b.X - a.Box.X) * width <= 15
                && MidY(b) > lo + 3 / height && MidY(b) < hi - 3 / height);
        });

        // ---- The values: dates and names in runs of words, then nine-digit numbers
        // ---- in runs of digit pieces.
        foreach (var row in rows)
        {
            foreach (var run in Runs(row, width, 6))
            {
                var text = string.Join(" ", run.Select(w => w.Text));
                var box = Box.Cover(run.Select(w => w.Box));

                // Dates are tested first, so date-shaped text is never taken as a name. A name
                // with any form word in it, such as "Print Name", is rejected.
                var value = DateValue.IsMatch(text) ? "DOB"
                    : PersonalName.IsMatch(text) && !IsCaption(text) ? "Person name" : null;
                if (value != null && Anchored(value, box))
                    yield return new Finding(page, box.Turn(sheet.Rotation), value, text, Decision.Pending);
            }

            // The 19-point gap lets comb-box digits spread across a field stay in one run.
            foreach (var digits in Runs(row, width, 19, numbersOnly: true))
            {
                var number = string.Concat(digits.SelectMany(w => w.Text.Where(char.IsAsciiDigit)));
                if (number.Length != 9) continue;
                // Only pieces holding digits set the box, so trailing dashes or blanks do not
                // widen it.
                var pieces = Box.Cover(digits.Where(w => w.Text.Any(char.IsAsciiDigit)).Select(w => w.Box));
                // The first anchored category wins. A number beginning with 9 near both a bank or
                // tax ID caption and an EIN caption is reported as a bank or tax ID.
                string category = new[] {
                    "Bank / tax ID", "Employer Identification Number (EIN)",
                    "D-U-N-S Number", "SSN"
                }.FirstOrDefault(c => AnchoredNumber(number, pieces, c));
                if (category != null)
                {
                    // A single piece is shown as written, several as their digits.
                    string shown = digits.Count == 1 ? digits[0].Text : number;
                    yield return new Finding(page, pieces.Turn(sheet.Rotation), category, shown, Decision.Pending);
                }
            }
        }

        // A bank or tax ID is taken only when it begins with 9, an SSN only when
        // it does not.
        bool AnchoredNumber(string digits, Box box, string category) =>
            (category != "Bank / tax ID" || digits[0] == '9')
            && (category != "SSN" || digits[0] != '9')
            && Anchored(category, box);
    }

    private static bool IsCaption(string text) => FormVocabulary.IsMatch(text);

    // Splits a row into runs at gaps wider than the given one; with numbersOnly,
    // only digit pieces are kept and any other word ends the run.
    private static IEnumerable<List<Word>> Runs(List<Word> row, double width, double gap, bool numbersOnly = false)
    {
        var run = new List<Word>();
        foreach (var w in row)
        {
            bool include = !numbersOnly || DigitPiece.IsMatch(w.Text);
            // The gap is measured from the previous word's right edge, in points.
            if (run.Count > 0 && (!include || (w.Box.X - run[^1].Box.X - run[^1].Box.W) * width > gap))
            {
                yield return run;
                run = new List<Word>();
            }
            if (include) run.Add(w);
        }
        if (run.Count > 0) yield return run;
    }

    private sealed record Anchor(string Category, Box Box);
}
