using System.Text.Json.Serialization;

namespace LegalRedaction;

/// <summary>One line of the intake receipt: a path, what became of it, and the reviewer's exclusion.</summary>
public sealed record IntakeRow(string Path, string Outcome, string Detail = "")
{
    public string Exclusion { get; set; }

    [JsonIgnore]
    public bool Unresolved => Outcome is not ("Imported" or "Resolved by re-import" or "Empty folder") && string.IsNullOrWhiteSpace(Exclusion);

    public override string ToString() => string.Join("  ·  ", new[] { Outcome, Path, Detail, string.IsNullOrEmpty(Exclusion) ? "" : "Excluded: " + Exclusion }.Where(s => s.Length > 0));

    /// <summary>Each file named and every file under each folder named; empty folders, links and unreadable paths are reported instead.</summary>
    internal static IEnumerable<string> Discover(IEnumerable<string> paths, Action<IntakeRow> report)
    {
        var pending = new Stack<string>(paths.Reverse());
        while (pending.Count > 0)
        {
            var path = pending.Pop();
            string[] entries;
            try
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) { report(new(path, "Link not followed")); continue; }
                if (!attributes.HasFlag(FileAttributes.Directory)) entries = null;
                else entries = Directory.GetFileSystemEntries(path).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception e) { report(new(path, Classify(e), e.Message)); continue; }
            if (entries is null) yield return path;
            else if (entries.Length == 0) report(new(path, "Empty folder"));
            else foreach (var entry in entries.Reverse()) pending.Push(entry);
        }
    }

    /// <summary>The receipt's outcome word for a file that failed, so the reviewer knows what to do.</summary>
    internal static string Classify(Exception e) => e switch
    {
        UnauthorizedAccessException => "Access denied",
        FileNotFoundException or DirectoryNotFoundException => "Missing",
        InvalidDataException when e.Message.Contains("password", StringComparison.OrdinalIgnoreCase) => "Password protected",
        InvalidDataException when e.Message.StartsWith("Unsupported", StringComparison.Ordinal) => "Unsupported",
        IOException => "In use or unreadable",
        _ => "Damaged or unreadable"
    };
}

/// <summary>One file of a verified production as it was delivered.</summary>
public sealed record DeliveryFile(string Name, long Bytes, string Digest);
