using System.IO.Compression;
using System.Reflection;

namespace LegalRedaction;

/// <summary>Members the code uses that net48 lacks.</summary>
internal static class Compat
{
    extension(double)
    {
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static readonly FieldInfo GeneralPurposeFlags = typeof(ZipArchiveEntry).GetField("_generalPurposeBitFlag", BindingFlags.NonPublic | BindingFlags.Instance)!;

    extension(ZipArchiveEntry entry)
    {
        /// <summary>Bit 0 of the entry's general-purpose flags marks it encrypted.</summary>
        internal bool IsEncrypted => (Convert.ToInt32(GeneralPurposeFlags.GetValue(entry)) & 1) != 0;
    }
}
