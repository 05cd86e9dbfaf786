using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using MimeKit;
using MsgReader.Outlook;

namespace LegalRedaction;

/// <summary>Word, Excel and Outlook files: the bundled text reader, LibreOffice's PDF conversion and .msg to MIME.</summary>
internal static class OfficeImport
{
    internal sealed record Document(string Body);

    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>A .docx as its paragraphs, hidden runs left out; an .xlsx as its rows, cells separated by tabs.</summary>
    internal static Task<Document> Read(string path) => Task.Run(() =>
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        using var zip = ZipFile.OpenRead(path);
        XDocument Part(string name) => zip.GetEntry(name) is { } entry ? XDocument.Load(entry.Open()) : null;
        if (ext == ".docx")
        {
            var body = Part("word/document.xml")?.Root?.Element(W + "body") ?? throw new InvalidDataException("The Word file has no document body.");
            // A run is hidden by w:vanish unless its value turns it off.
            bool Hidden(XElement run) => run.Element(W + "rPr")?.Element(W + "vanish") is { } v && (string)v.Attribute(W + "val") is not ("0" or "false" or "off");
            // Runs of a paragraph nested inside this one (a text box) belong to that paragraph only.
            string Text(XElement p) => string.Concat(p.Descendants(W + "r").Where(r => r.Ancestors(W + "p").First() == p && !Hidden(r))
                .SelectMany(r => r.Elements()).Select(e => e.Name.LocalName switch { "t" => e.Value, "tab" => "\t", "br" or "cr" => "\n", _ => "" }));
            return new Document(string.Join("\n", body.Descendants(W + "p").Select(Text)));
        }
        // Phonetic guides (rPh) are not part of a shared string's text.
        var shared = Part("xl/sharedStrings.xml")?.Root?.Elements(S + "si")
            .Select(si => string.Concat(si.Descendants(S + "t").Where(t => t.Parent!.Name != S + "rPh").Select(t => t.Value))).ToList() ?? [];
        var targets = Part("xl/_rels/workbook.xml.rels")?.Root?.Elements(Rels + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target")) ?? [];
        var lines = new List<string>();
        // Sheets in workbook order; targets are relative to xl/ unless absolute.
        foreach (var sheet in Part("xl/workbook.xml")?.Root?.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
        {
            var target = targets[(string)sheet.Attribute(R + "id")];
            var rows = Part(target.StartsWith("/") ? target.Substring(1) : "xl/" + target)?.Descendants(S + "row") ?? [];
            lines.AddRange(rows.Select(row => string.Join("\t", row.Elements(S + "c").Select(c => (string)c.Attribute("t") switch
            {
                "s" => shared[(int)c.Element(S + "v")],
                "inlineStr" => string.Concat(c.Descendants(S + "t").Select(t => t.Value)),
                _ => (string)c.Element(S + "v") ?? ""
            }))));
        }
        return new Document(string.Join("\n", lines));
    });

    /// <summary>LibreOffice's soffice in its usual Windows install folders or on the PATH; null when not installed.</summary>
    internal static string? OfficeBinary() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(dir => dir.Length > 0)
            .Select(dir => Path.Combine(dir, "LibreOffice", "program", "soffice.exe"))
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(dir => dir.Length > 0)
                .SelectMany(dir => new[] { "soffice.exe", "soffice", "libreoffice" }.Select(name => Path.Combine(dir, name))))
            .FirstOrDefault(File.Exists);

    /// <summary>Converts the file to PDF beside it, with a private profile in the same folder, and returns the PDF's path.</summary>
    internal static async Task<string> ConvertPDF(string binary, string office)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(office))!;
        var pdf = Path.Combine(folder, Path.GetFileNameWithoutExtension(office) + ".pdf");
        var profile = new Uri(Path.Combine(folder, "LibreOffice-profile")).AbsoluteUri;
        using var process = Process.Start(new ProcessStartInfo(binary,
            $"\"-env:UserInstallation={profile}\" --headless --norestore --convert-to pdf --outdir \"{folder}\" \"{office}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Two minutes covers a first start with a new profile and a long document.
        if (!await Task.Run(() => process.WaitForExit(120_000)))
        {
            process.Kill();
            throw new InvalidDataException("LibreOffice did not convert the file within two minutes.");
        }
        // LibreOffice's own warnings (such as a missing Java) are left out of its message.
        var message = string.Join(" ", ((await error) + "\n" + (await output)).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("Warning")));
        if (!File.Exists(pdf)) throw new InvalidDataException(message.Length > 0 ? message : "LibreOffice did not convert the file.");
        return pdf;
    }

    /// <summary>An Outlook .msg as a MIME message; attached messages and attachments that are not files are reported instead.</summary>
    internal static Task<Stream> Message(string path, Action<IntakeRow>? receipt) => Task.Run<Stream>(() =>
    {
        using var msg = new Storage.Message(path);
        var mime = new MimeMessage { Subject = msg.Subject ?? "" };
        if (msg.Sender is { } sender) mime.From.Add(new MailboxAddress(sender.DisplayName, sender.Email ?? ""));
        foreach (var r in msg.Recipients)
            (r.Type == RecipientType.Cc ? mime.Cc : r.Type == RecipientType.To ? mime.To : null)?.Add(new MailboxAddress(r.DisplayName, r.Email ?? ""));
        if (msg.SentOn is { } sent) mime.Date = sent;
        var builder = new BodyBuilder();
        if (msg.BodyText is { Length: > 0 } text) builder.TextBody = text; else builder.HtmlBody = msg.BodyHtml;
        // The same parent name Import gives the message, for the receipt's path.
        var subject = msg.Subject?.Trim() is { Length: > 0 } s ? s : Path.GetFileName(path);
        foreach (var item in msg.Attachments)
        {
            if (item is Storage.Attachment { OleAttachment: false, Data: not null } file)
            {
                var name = file.FileName ?? "unnamed attachment";
                builder.Attachments.Add(new MimePart(MimeTypes.GetMimeType(name))
                {
                    FileName = name, Content = new MimeContent(new MemoryStream(file.Data)), ContentTransferEncoding = ContentEncoding.Base64
                });
            }
            else receipt?.Invoke(new IntakeRow(path + " → " + subject + " → " + item switch
            {
                Storage.Message attached => attached.FileName ?? attached.Subject ?? "attached message",
                Storage.Attachment other => other.FileName ?? "unnamed attachment",
                _ => "unnamed attachment"
            }, "Unsupported", ""));
        }
        mime.Body = builder.ToMessageBody();
        var stream = new MemoryStream();
        mime.WriteTo(stream);
        stream.Position = 0;
        return stream;
    });
}
