using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LegalRedaction;

/// <summary>How an approved box is burned: black, a partial token or reason label in white, or a blur.</summary>
internal static class Partial
{
    private static readonly string TemplatePath = Path.Combine(Path.GetDirectoryName(License.PathName)!, "templates.json");

    internal static string? Token(Finding finding)
    {
        var term = finding.Term ?? "";
        switch (finding.Treatment)
        {
            case Treatment.LastFour:
                var shown = term.Count(char.IsLetterOrDigit);
                if (shown <= 4) return null;
                var masked = 0;
                return string.Concat(term.Select(c => char.IsLetterOrDigit(c) && masked++ < shown - 4 ? 'X' : c));
            case Treatment.BirthYear:
                // A year of birth, 1800 to 2099; the last four digits of an SSN are not one.
                var year = Regex.Match(term, @"(?<!\d)(?:18|19|20)\d{2}(?!\d)");
                return year.Success ? year.Value : null;
            case Treatment.Initials:
                var initials = string.Concat(term.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => word.FirstOrDefault(char.IsLetter)).Where(c => c != default).Select(c => char.ToUpperInvariant(c) + "."));
                return initials.Length > 0 ? initials : null;
            default:
                return null;
        }
    }

    /// <summary>The text shown inside the burned box, or null where the box must stay plain.</summary>
    internal static string? VisibleToken(Finding finding, IEnumerable<Finding> approved)
    {
        if (finding.PhotoBlur) return null;
        var text = Token(finding) ?? (string.IsNullOrWhiteSpace(finding.ReasonLabel) ? null : finding.ReasonLabel);
        if (text == null) return null;
        var box = finding.Box;
        // Text could not be painted over another approved box, so an overlapping box stays black.
        return approved.Any(other => other.Id != finding.Id && other.Page == finding.Page && other.Box.X < box.X + box.W && box.X < other.Box.X + other.Box.W
                                     && other.Box.Y < box.Y + box.H && box.Y < other.Box.Y + other.Box.H) ? null : text;
    }

    /// <summary>
    /// Fills the rectangle black with the text in white, centred and as large as fits. The patch is drawn at
    /// the origin and copied, so the same text and size give the same pixels anywhere.
    /// </summary>
    internal static void Draw(Graphics g, Rectangle area, string? text)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        using var patch = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(patch))
        {
            graphics.Clear(Color.Black);
            if (!string.IsNullOrEmpty(text))
            {
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                // Shrinks from 80% of the box height until the text fits 92% of its width; below 6 px nothing is legible.
                for (var size = area.Height * 0.8f; size >= 6; size *= 0.9f)
                {
                    using var font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
                    var measured = graphics.MeasureString(text, font, PointF.Empty, format);
                    if (measured.Width > area.Width * 0.92f || measured.Height > area.Height) continue;
                    graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, area.Width, area.Height), format);
                    break;
                }
            }
        }
        // The opaque patch is copied pixel for pixel; the settings are put back by hand, as libgdiplus's Restore does not.
        var (interpolation, offset) = (g.InterpolationMode, g.PixelOffsetMode);
        (g.InterpolationMode, g.PixelOffsetMode) = (InterpolationMode.NearestNeighbor, PixelOffsetMode.Half);
        g.DrawImage(patch, area, 0, 0, area.Width, area.Height, GraphicsUnit.Pixel);
        (g.InterpolationMode, g.PixelOffsetMode) = (interpolation, offset);
    }

    /// <summary>One approved finding burned into the page, as the export and the burn preview show it.</summary>
    internal static void Paint(Graphics g, Bitmap source, Rectangle area, Finding finding, IEnumerable<Finding> findings)
    {
        if (finding.PhotoBlur) PhotoReview.Draw(g, source, finding.Box, area);
        else Draw(g, area, VisibleToken(finding, findings.Where(f => f.Status == Decision.Approved)));
    }

    /// <summary>This PC's saved treatment for each category.</summary>
    internal static Dictionary<string, Treatment> Templates()
    {
        try { return File.Exists(TemplatePath) ? JsonSerializer.Deserialize<Dictionary<string, Treatment>>(File.ReadAllText(TemplatePath), Session.Json) ?? new() : new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    internal static void SetTemplate(Finding finding)
    {
        var templates = Templates();
        templates[finding.Category] = finding.Treatment;
        Directory.CreateDirectory(Path.GetDirectoryName(TemplatePath)!);
        File.WriteAllText(TemplatePath, JsonSerializer.Serialize(templates, Session.Json));
    }
}
