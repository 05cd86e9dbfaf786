namespace LegalRedaction;

// PLACEHOLDER: to be written (issue 5).
internal static class Detection
{
    internal static readonly Dictionary<string, IReadOnlyCollection<string>> Presets = new() { ["All categories"] = new string[0], ["Public records"] = new string[0] };
    internal static List<Finding> Scan(Exhibit doc, Matter matter) => new();
    internal static IEnumerable<Finding> Term(Exhibit doc, string term) => [];
    internal static bool Luhn(string number) => false;
}
