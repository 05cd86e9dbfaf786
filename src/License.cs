/*
 * Checks licence keys offline and stores accepted ones for the current user. Verify turns either
 * of two key shapes into a payload and a signature, checks the Ed25519 signature against the
 * embedded public key, then checks the payload's fields, expiry and optional machine binding,
 * throwing InvalidDataException at the first failure. Installed runs Verify again over the stored
 * file, and Install verifies a key before writing it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace LegalRedaction
{
    /// <summary>
    /// Offline licence verification. A licence is an Ed25519-signed blob
    /// checked against the public key embedded here; this app only verifies.
    /// </summary>
    internal static class License
    {
        /// <summary>What the licence entitles.</summary>
        internal record Payload(string FirmName, int SeatCount, string ExpiresAtISO8601, string BoundHardwareUUID);
        private record Envelope(string PayloadBase64, string SignatureBase64);

        private const string PublicKey = "8rl8hBFF2Vvb/XWkKnocUm5IGEhGyRtBFYBn2+CQ/p4=";
        internal static readonly string PathName = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Harborline Apps", "Legal Redaction", "license.txt");
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Returns an empty string when the registry value is missing, so a machine-bound licence
        /// then fails to match.
        /// </summary>
        internal static string MachineId => Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";

        /// <summary>The verified licence on this machine, or null.</summary>
        internal static Payload Installed()
        {
            // Any exception, whether from a failed check or an unreadable file, becomes null, so
            // callers see no licence.
            try { return File.Exists(PathName) ? Verify(File.ReadAllText(PathName)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Verifies a licence key; returns the entitlements or throws.</summary>
        internal static Payload Verify(string key)
        {
            static byte[] Decode(string s)
            {
                // Maps URL-safe base64 back to standard form and pads it to a multiple of four;
                // for example, 43 characters gives (43+3)/4*4 = 44, adding one '='.
                s = s.Replace('-', '+').Replace('_', '/');
                return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
            }
            key = key.Trim();
            // Two on-wire shapes: the compact LRW1 form and the JSON envelope.
            // Both end in the same verification.
            string[] parts = key.Split('.');
            // Only exactly three dot-separated parts starting with "LRW1" count as the compact
            // form; any other text is parsed as JSON and throws if it isn't JSON.
            Envelope envelope = parts.Length == 3 && parts[0] == "LRW1"
                ? new Envelope(parts[1], parts[2])
                : JsonSerializer.Deserialize<Envelope>(key, Json);
            if (envelope == null) throw new InvalidDataException("Invalid license key.");
            byte[] payload = Decode(envelope.PayloadBase64), signature = Decode(envelope.SignatureBase64);
            // The length check guarantees a 64-byte signature before the verifier reads it.
            if (signature.Length != 64 ||
                !Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0,
                    Convert.FromBase64String(PublicKey), 0, payload, 0, payload.Length))
                throw new InvalidDataException("The license signature is invalid.");
            Payload entitlements = JsonSerializer.Deserialize<Payload>(payload, Json)
                ?? throw new InvalidDataException("Invalid license details.");
            if (string.IsNullOrWhiteSpace(entitlements.FirmName) || entitlements.SeatCount < 1 ||
                entitlements.ExpiresAtISO8601 == null)
                throw new InvalidDataException("Incomplete license details.");
            // An empty expiry means no expiry, since null was rejected above; a non-empty one must
            // parse, and a time without an offset is taken as UTC.
            if (entitlements.ExpiresAtISO8601.Length > 0 &&
                (!DateTimeOffset.TryParse(entitlements.ExpiresAtISO8601, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset expires) || expires < DateTimeOffset.UtcNow))
                throw new InvalidDataException("The license has expired or has an invalid expiry date.");
            // Binding is enforced only when a UUID is present, and the comparison ignores case.
            if (!string.IsNullOrEmpty(entitlements.BoundHardwareUUID) &&
                !string.Equals(entitlements.BoundHardwareUUID, MachineId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This license is bound to a different computer.");
            return entitlements;
        }

        /// <summary>Verifies and installs a key for the current user.</summary>
        internal static Payload Install(string key)
        {
            Payload entitlements = Verify(key);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Writes the same trimmed text that Verify accepted.
            File.WriteAllText(PathName, key.Trim());
            return entitlements;
        }
    }
}
