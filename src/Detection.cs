using System.Text.RegularExpressions;

namespace LegalRedaction;

/// <summary>Proposes findings on an exhibit's text and gathers those of the labelled fields, the photo review and the watchlist.</summary>
internal static class Detection
{
    const string Name = @"(?!(?:Date|Dated|Title|Name)\b)[\p{Lu}][\p{L}'’-]*\.?(?: (?!(?:Date|Dated|Title|Name)\b)[\p{Lu}][\p{L}'’-]*\.?){1,3}";
    const string Month = @"(?:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?";

    // Each pattern reads a line's words joined by single spaces; the term is its "value" group where it has one.
    static readonly (string Category, Regex Pattern)[] Patterns =
    [
        ("SSN", new(@"(?<![\d-])\d{3}(?: ?- ?| )\d{2}(?: ?- ?| )\d{4}(?![\d-])")),
        ("Phone", new(@"(?<![\w+(-])(?:\+?1[ .-]?)?(?:\(\d{3}\) ?|\d{3}[ .-])\d{3}[ .-]\d{4}(?![\d-])")),
        ("Email", new(@"(?<![\w.%+-])[\w.%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+")),
        ("Privilege", new(@"(?i)\b(?:attorney[\s‐–—-]*client\s+(?:privileged?|communications?)(?:\s+(?:and|&)\s+confidential)?|privileged\s+(?:and|&)\s+confidential|(?:attorney\s+)?work[\s‐–—-]+product)\b")),
        ("Signature", new(@"(?<value>/s/ ?" + Name + @")|(?i:\bsigned\s+by\b[\s:：]*|(?:\b(?:signature|signed)|^by)\s*[:：]\s*)(?<value>" + Name + ")")),
        ("Driver license", new(@"(?i:\bdriver(?:['’]?s)?\s+licen[cs]e(?:\s+(?:number|no\.?|#))?)\s*[:：#]?\s*(?<value>(?=[A-Z-]*\d)[A-Z0-9][A-Z0-9-]{3,18})(?![\w-])")),
        ("Payment card", new(@"(?<![\d-])\d(?:[ -]?\d){12,18}(?![\d-])")),
        ("DOB", new(@"(?i)\b(?:date\s+of\s+birth|birth\s*date|born(?:\s+on)?|D\.?O\.?B\b\.?)\s*[:：#-]?\s*(?<value>\d{1,2}[/.-]\d{1,2}[/.-](?:\d{4}|\d{2})|\d{4}-\d{1,2}-\d{1,2}|" + Month + @" \d{1,2},? \d{4}|\d{1,2} " + Month + @",? \d{4})(?!\d)")),
        ("Bank / tax ID", new(@"(?i:\b(?:(?:bank\s+)?account|acct\.?|(?:ABA\s+)?routing(?:\s+transit)?|ABA)(?:\s+(?:number|no\.?|#))?)\s*[:：#]?\s*(?<value>\d(?:-?\d){4,16})(?![\d-])")),
    ];

    // Public records is the personal and business identifiers a records release withholds, plus the
    // matter's own watchlist. It leaves out privilege legends, which belong to litigation, and
    // signatures and the photo proposals (faces, plates, handwriting), which are judged by eye.
    internal static readonly Dictionary<string, IReadOnlyCollection<string>> Presets = new()
    {
        ["All categories"] = [.. Patterns.Select(p => p.Category), LabeledFindings.Ein, LabeledFindings.Duns, LabeledFindings.Person,
            "Face", "Possible license plate", "Possible handwritten signature", "Watchlist"],
        ["Public records"] = ["SSN", "DOB", "Driver license", "Payment card", "Bank / tax ID", LabeledFindings.Ein, LabeledFindings.Duns,
            "Phone", "Email", LabeledFindings.Person, "Watchlist"],
    };

    internal static List<Finding> Scan(Exhibit doc, Matter matter)
    {
        var categories = Presets[matter.Preset];
        var found = new List<Finding>();
        for (int page = 0; page < doc.Pages.Count; page++)
        {
            foreach (var line in doc.Pages[page].Lines)
                foreach (var (category, pattern) in Patterns.Where(p => categories.Contains(p.Category)))
                    found.AddRange(Hits(line, page, pattern, category).Where(f => category != "Payment card" || Luhn(f.Term)));
            found.AddRange(doc.Pages[page].PhotoFindings.Where(f => categories.Contains(f.Category)));
        }
        found.AddRange(LabeledFindings.Scan(doc, categories));
        if (categories.Contains("Watchlist")) found.AddRange(matter.Watchlist.SelectMany(term => Term(doc, term)).Select(f => f with { Category = "Watchlist" }));
        var templates = Partial.Templates();
        var findings = new List<Finding>();
        // Terms are compared by their letters and digits, so "123 45 6789" and "123456789" at one place are one finding.
        static string Key(string term) => new([.. term.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
        foreach (var f in found)
            if (!findings.Any(g => g.Page == f.Page && g.Category == f.Category && Key(g.Term) == Key(f.Term)
                                   && g.Box.X < f.Box.X + f.Box.W && f.Box.X < g.Box.X + g.Box.W && g.Box.Y < f.Box.Y + f.Box.H && f.Box.Y < g.Box.Y + g.Box.H))
                findings.Add(templates.TryGetValue(f.Category, out var treatment) && Partial.Token(f with { Treatment = treatment }) != null ? f with { Treatment = treatment } : f);
        return findings;
    }

    internal static IEnumerable<Finding> Term(Exhibit doc, string term)
    {
        // A term starting or ending with a letter or digit does not match inside a longer word: "Ann" is not found in "Annual".
        term = term.Trim();
        var pattern = new Regex((char.IsLetterOrDigit(term[0]) ? @"\b" : "") + string.Join(@"\s+", term.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape))
            + (char.IsLetterOrDigit(term[^1]) ? @"\b" : ""), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        for (int page = 0; page < doc.Pages.Count; page++)
            foreach (var line in doc.Pages[page].Lines)
                foreach (var hit in Hits(line, page, pattern, "Matter term")) yield return hit;
    }

    internal static bool Luhn(string number)
    {
        var digits = number.Where(c => c is not (' ' or '-')).Reverse().ToArray();
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return false;
        // Every second digit from the right is doubled, and a doubled digit over 9 loses 9.
        return digits.Select((c, i) => i % 2 == 0 ? c - '0' : (c - '0') * 2 % 10 + (c - '0') * 2 / 10).Sum() % 10 == 0;
    }

    // The box covers the words that the term spans, found by their offsets in the joined text.
    static IEnumerable<Finding> Hits(List<Word> line, int page, Regex pattern, string category)
    {
        string text = string.Join(" ", line.Select(w => w.Text));
        foreach (Match m in pattern.Matches(text))
        {
            Group value = m.Groups["value"].Success ? m.Groups["value"] : m;
            int offset = 0; var boxes = new List<Box>();
            foreach (var w in line)
            {
                if (offset < value.Index + value.Length && offset + w.Text.Length > value.Index) boxes.Add(w.Box);
                offset += w.Text.Length + 1;
            }
            if (boxes.Count > 0) yield return new Finding(page, Box.Cover(boxes), category, value.Value, Decision.Pending);
        }
    }
}
