/*
 * Keeps a matter and a temporary folder of page PNGs, and packs both into one zip file or unpacks
 * them from it. Save and Open derive every page's path with PagePath and use its path relative to
 * Root, with forward slashes, as the zip entry name, so the two agree on where each page lives.
 * Open builds a fresh session and disposes it on any failure, which removes its folder. Dispose
 * deletes that folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LegalRedaction;

/// <summary>The matter under review and its own working folder of page rasters.</summary>
internal sealed class Session : IDisposable
{
    private const string MatterEntry = "matter.json";

    public Matter Matter { get; private set; } = new();
    /// <summary>
    /// Each session creates its own new temp directory when constructed, so two sessions never
    /// share rasters.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("LegalRedaction-").FullName;

    /// <summary>Saved matters, the review digest and the audit log are written for people to read.</summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// For page 0 this gives Root/Pages/, then the exhibit id as 32 hex digits without hyphens,
    /// then 0.png.
    /// </summary>
    internal string PagePath(Exhibit doc, int page) => Path.Combine(Root, "Pages", doc.Id.ToString("N"), page + ".png");

    internal static string Hash(Stream stream)
    {
        using var sha = SHA256.Create();
        // Gives the SHA-256 as 64 uppercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    internal static string HashFile(string path)
    {
        using var file = File.OpenRead(path);
        return Hash(file);
    }

    /// <summary>Writes the matter and every page raster into one file; the target is replaced only once the new file is complete.</summary>
    internal void Save(string path)
    {
        var partial = path + ".partial";
        try
        {
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                using (var entry = zip.CreateEntry(MatterEntry).Open()) JsonSerializer.Serialize(entry, Matter, Json);
                foreach (var doc in Matter.Exhibits)
                    for (var i = 0; i < doc.Pages.Count; i++)
                        zip.CreateEntryFromFile(PagePath(doc, i), Path.GetRelativePath(Root, PagePath(doc, i)).Replace('\\', '/'));
            }
            // On success the partial file has been moved away; on any failure the finally block
            // removes it.
            if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    internal static Session Open(string path)
    {
        var session = new Session();
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry(MatterEntry) ?? throw new InvalidDataException("This file is not a saved redaction matter.");
            using (var json = entry.Open()) session.Matter = JsonSerializer.Deserialize<Matter>(json, Json)!;
            // A null deserialised matter also lands here, since the null-conditional yields null.
            if (session.Matter?.Format != new Matter().Format) throw new InvalidDataException("This saved matter was written in another format.");
            foreach (var doc in session.Matter.Exhibits)
                for (var i = 0; i < doc.Pages.Count; i++)
                {
                    var page = session.PagePath(doc, i);
                    Directory.CreateDirectory(Path.GetDirectoryName(page)!);
                    (zip.GetEntry(Path.GetRelativePath(session.Root, page).Replace('\\', '/')) ?? throw new InvalidDataException("The saved matter is missing a page.")).ExtractToFile(page);
                }
            return session;
        }
        catch (Exception e)
        {
            session.Dispose();
            // Its own messages pass through unchanged; any other error is wrapped as not a saved
            // matter.
            if (e is InvalidDataException) throw;
            throw new InvalidDataException("This file is not a saved redaction matter.", e);
        }
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
