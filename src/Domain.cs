using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LegalRedaction
{
    /// <summary>A normalised rectangle (0–1, top-left origin) on a page.</summary>
    public readonly record struct Box(double X, double Y, double W, double H)
    {
        /// <summary>
        /// This is derived and not saved. Summing the four values rejects NaN or infinity in any of
        /// them, and the 1.000001 limit absorbs rounding at the far edges.
        /// </summary>
        [JsonIgnore]
        public bool Valid => double.IsFinite(X + Y + W + H) && W > 0 && H > 0 &&
                             X >= 0 && Y >= 0 && X + W <= 1.000001 && Y + H <= 1.000001;

        /// <summary>
        /// Each edge is clamped to 0–1. If right is left of left, the width comes out negative and
        /// Valid is false. For example, (-0.1, 0.2, 0.5, 1.3) gives Box(0, 0.2, 0.5, 0.8).
        /// </summary>
        public static Box FromEdges(double left, double top, double right, double bottom)
        {
            left = Math.Clamp(left, 0, 1); top = Math.Clamp(top, 0, 1);
            return new Box(left, top, Math.Clamp(right, 0, 1) - left, Math.Clamp(bottom, 0, 1) - top);
        }

        /// <summary>The pixel rectangle this box covers at the given raster size.</summary>
        public System.Drawing.Rectangle Pixels(int w, int h) => System.Drawing.Rectangle.FromLTRB(
            (int)Math.Floor(X * w), (int)Math.Floor(Y * h),
            Math.Min(w, (int)Math.Ceiling((X + W) * w)), Math.Min(h, (int)Math.Ceiling((Y + H) * h)));

        /// <summary>The smallest box covering every box given.</summary>
        public static Box Cover(IEnumerable<Box> boxes) => FromEdges(
            boxes.Min(b => b.X), boxes.Min(b => b.Y), boxes.Max(b => b.X + b.W), boxes.Max(b => b.Y + b.H));

        /// <summary>The box re-expressed on the page after turning it clockwise.</summary>
        public Box Turn(int clockwiseDegrees) => ((clockwiseDegrees % 360 + 360) % 360) switch
        {
            90 => FromEdges(1 - Y - H, X, 1 - Y, X + W),
            180 => FromEdges(1 - X - W, 1 - Y - H, 1 - X, 1 - Y),
            270 => FromEdges(Y, 1 - X - W, Y + H, 1 - X),
            _ => this
        };
    }

    /// <summary>One word of text with its box.</summary>
    public record Word(string Text, Box Box);

    /// <summary>
    /// One page sheet: size, rotation, words grouped into lines, and a
    /// digest of what was read from it.
    /// </summary>
    public sealed class Sheet
    {
        public double WidthPt { get; set; }
        public double HeightPt { get; set; }
        public int Rotation { get; set; }
        public string Digest { get; set; } = "";
        public string TextSource { get; set; } = "";
        public List<Finding> PhotoFindings { get; set; } = new();
        public List<List<Word>> Lines { get; set; } = new();
    }

    /// <summary>One detection and the reviewer's mind about it.</summary>
    public sealed record Finding(int Page, Box Box, string Category, string Term, Decision Status = Decision.Pending)
    {
        /// <summary>
        /// Each new finding gets a fresh Id. Copies made with a with expression keep it.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        /// <summary>A photograph the reviewer blurred rather than blacked out.</summary>
        public bool PhotoBlur { get; init; }
        /// <summary>The reviewer's own words for an Other mark.</summary>
        public string ReasonLabel { get; init; }
        /// <summary>Per-mark treatment once marked (overriding the matter default).</summary>
        public Treatment Treatment { get; init; }

        /// <summary>
        /// Page is zero-based. Label is derived and not saved.
        /// </summary>
        [JsonIgnore]
        public string Label => $"{Status}   ·   p. {Page + 1}   ·   {Category}";
    }

    /// <summary>One document in the matter: its pages and everything found in them.</summary>
    public sealed class Exhibit
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public List<Sheet> Pages { get; set; } = new();
        public List<Finding> Findings { get; set; } = new();
        public string EmailDate { get; set; } = "";
        public string Sender { get; set; } = "";
        public string Recipients { get; set; } = "";
        public string Subject { get; set; } = "";
        public string SourceHash { get; set; } = "";
        /// <summary>e-discovery privilege flag.</summary>
        public string Privilege { get; set; } = "Responsive";
        /// <summary>Document-family link.</summary>
        public Guid? Family { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>A whole matter under review.</summary>
    public sealed class Matter
    {
        public DeliveryReference Delivery { get; set; }
        public string Format { get; set; } = "LegalRedaction.Windows/1";
        /// <summary>The inbound manifest.</summary>
        public List<IntakeRow> Intake { get; set; } = new();
        public List<Exhibit> Exhibits { get; set; } = new();
        public List<string> Watchlist { get; set; } = new();
        public string Preset { get; set; } = "All categories";
        /// <summary>Keys the audit log's digests of redacted terms; it is kept only in the saved matter.</summary>
        public byte[] AuditKey { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    }
}
