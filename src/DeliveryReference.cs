/*
 * Records a production's delivered files with their sizes and hashes, and later checks a delivered
 * folder or ZIP against that record. Prepare copies staged files into an Outgoing subfolder and
 * captures each file's relative name, length and hash. Check walks the delivery and reports
 * duplicate, unlisted, changed and missing files. ReviewIssues compares the stored ReviewDigest
 * with a fresh ReviewState hash of the matter and also lists unresolved intake rows.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Data.Pdf;
namespace LegalRedaction;

public record DeliveryReference(string Production, List<DeliveryFile> Files)
{
    /// <summary>
    /// Serializes selected exhibit fields with the Session.Json options and hashes them as hex, so
    /// a change to any of these fields, or to exhibit order, gives a different digest.
    /// </summary>
    internal static string ReviewState(Matter matter) =>
    Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
    matter.Exhibits.Select(d => new { d.Id, d.Name, d.SourceHash, d.Family, d.Privilege, d.Findings, d.EmailDate, d.Sender, d.Recipients, d.Subject }), Session.Json)));

    internal IEnumerable<string> ReviewIssues(Matter matter)
    {
        // An unset ReviewDigest is null, never equals the hex string, and so reads as a change.
        if (ReviewDigest != ReviewState(matter))
        {
            yield return "The matter has changed since export. Export and check a new production.";
        }
        foreach (var row in matter.Intake.Where(r => r.Unresolved))
        {
            yield return $"Unresolved intake · {row.Path}";
        }
    }
    public string ReviewDigest { get; init; } = null!;

    internal static DeliveryReference Prepare(string stage, string production, IEnumerable<string> paths)
    {
        var files = new List<DeliveryFile>();
        foreach (var file in paths)
        {
            // Names are relative to stage and use forward slashes, the same form Check builds from
            // folder paths and ZIP entries.
            var relative = Path.GetRelativePath(stage, file);
            var outgoing = Path.Combine(stage, "Outgoing", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(outgoing)!);
            // Copy without overwrite throws if Outgoing already holds that file, so a stage can be
            // prepared only once.
            File.Copy(file, outgoing);
            files.Add(new DeliveryFile(relative.Replace('\\', '/'), new FileInfo(file).Length, Session.HashFile(file)));
        }
        return new(production, files);
    }

    internal List<string> Check(string path, IEnumerable<string> originalHashes)
    {
        var expected = Files.ToDictionary(f => f.Name, StringComparer.Ordinal);
        var sources = originalHashes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var issues = new List<string>();
        // The checks run in order: duplicate name, then unlisted name, then size, then content
        // hash. Each file records at most one issue.
        void check(string name, long bytes, Func<Stream> open)
        {
            if (!seen.Add(name))
            {
                issues.Add($"Duplicate entry · {name}");
            }
            else if (!expected.TryGetValue(name, out var expectedFile))
            {
                var category = name.Contains("DO_NOT_PRODUCE", StringComparison.OrdinalIgnoreCase) || name.Contains("Audit_Log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".lrwmatter", StringComparison.OrdinalIgnoreCase) ? "Private file" : "Extra file";
                // Only unlisted files up to 64 MiB (64 × 1024 × 1024 bytes) are hashed against the
                // original exhibits. Larger ones keep the private or extra label.
                if (bytes <= 67108864L)
                {
                    using var stream = open();
                    if (sources.Contains(Session.Hash(stream)))
                    {
                        category = "Original exhibit";
                    }
                }
                issues.Add($"{category} · {name}");
            }
            else if (bytes == expectedFile.Bytes)
            {
                using var stream = open();
                if (Session.Hash(stream) == expectedFile.Digest)
                {
                    return;
                }
                issues.Add($"Changed file · {name}");
            }
            else
            {
                issues.Add($"Changed file · {name}");
            }
        }
        if (Files.Count == 0)
        {
            // This returns before the path is touched, so an empty record never reads the
            // delivery.
            return ["No verified deliverables in this production."];
        }
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            return ["Link selected · " + path];
        }
        if (Directory.Exists(path))
        {
            // Discover reports rows as it scans, and every row except an empty folder becomes an
            // issue.
            foreach (var file in IntakeRow.Discover([path], row => { if (row.Outcome != "Empty folder") issues.Add(row.ToString()); }))
            {
                check(Path.GetRelativePath(path, file).Replace('\\', '/'), new FileInfo(file).Length, () => File.OpenRead(file));
            }
        }
        else
        {
            using var zip = ZipFile.OpenRead(path);
            var entries = zip.Entries;
            // The wrapper is the first path segment of the first entry. With expected "a.pdf" and
            // entries all under "Prod/", "Prod/a.pdf" is checked as "a.pdf".
            var wrapper = entries.Select(e => e.FullName.Split('/')[0]).FirstOrDefault();
            var wrapped = wrapper is not null && entries.All(e => e.FullName.StartsWith(wrapper + "/", StringComparison.Ordinal)) && entries.Any(e => expected.ContainsKey(e.FullName[(wrapper.Length + 1)..]));
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var name = entry.FullName;
                var raw = name.TrimEnd('/').Split('/');
                // The high 16 bits hold Unix mode bits: 0x4000 marks a directory and 0x8000 a
                // regular file. Any other type is rejected.
                var externalType = entry.ExternalAttributes >> 16 & 0xF000;
                // The low bits hold Windows attributes, where a reparse point is a link. Names are
                // compared ignoring case, so entries that differ only by case count as duplicates.
                if (entry.IsEncrypted || raw.Any(p => p is "" or "." or "..") || name.Contains('\\') || name.Contains(':') || (externalType is not (0 or 0x4000 or 0x8000)) || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0 || !names.Add(name.TrimEnd('/')))
                {
                    issues.Add($"Unsafe or duplicate ZIP entry · {name}");
                    continue;
                }
                // Empty directory entries carry no content to check.
                if (name.EndsWith('/') && entry.Length == 0)
                {
                    continue;
                }
                check(wrapped ? name[(wrapper!.Length + 1)..] : name, entry.Length, entry.Open);
            }
        }
        // Any recorded name that check never saw is reported as missing.
        foreach (var f in Files.Where(f => !seen.Contains(f.Name)))
        {
            issues.Add($"Missing file · {f.Name}");
        }
        return issues;
    }
}
