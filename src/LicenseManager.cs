/*
 * Verifies and stores a licence file and a revocation list, both signed JSON documents checked
 * with an RSA public key using PSS padding and SHA-256, and exposes the result through static
 * properties. Refresh is the one place that derives that state: it resets everything, reads the
 * stored licence, verifies it, checks the cached revocation list and sets the edition. The static
 * constructor calls it once, and InstallLicence, CheckForRevocationsAsync and DeactivateLocal call
 * it after changing files. Signatures are checked against a re-serialisation of the deserialised
 * payload with the shared options, so the issuer must sign exactly that form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BK3UpsEditor;

/// <summary>
/// Both reading and signature checking use these options; changing any of them changes the bytes
/// VerifyPayload checks, and every issued signature would then fail.
/// </summary>
internal static class JsonSettings
{
    // Keep the exact JSON used when signing/verifying even if Microsoft adds
    // new default null-handling features in future .NET releases.
    public static readonly JsonSerializerOptions Canonical = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };
}

/// <summary>
/// ReadAndVerifyLicence accepts this only with FormatVersion 2, the exact product name and
/// non-blank LicenceId, CustomerName and Email. Renaming or adding properties changes the
/// serialised bytes and breaks verification of issued licences.
/// </summary>
internal sealed class LicencePayload
{
    public int FormatVersion { get; set; }
    public string Product { get; set; } = "";
    public string LicenceId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Edition { get; set; } = "";
    public string IssuedUtc { get; set; } = "";
}

/// <summary>
/// The file shape is the payload plus a Base64 signature over its canonical serialisation.
/// </summary>
internal sealed class LicenceDocument
{
    public LicencePayload Payload { get; set; } = new();
    public string Signature { get; set; } = "";
}

/// <summary>
/// Accepted only with FormatVersion 1 and the exact product name; entries in BannedLicenceIds match
/// licence IDs by ordinal, case-sensitive comparison.
/// </summary>
internal sealed class RevocationPayload
{
    public int FormatVersion { get; set; }
    public string Product { get; set; } = "";
    public string GeneratedUtc { get; set; } = "";
    public List<string> BannedLicenceIds { get; set; } = new();
}

internal sealed class RevocationDocument
{
    public RevocationPayload Payload { get; set; } = new();
    public string Signature { get; set; } = "";
}

public sealed class LicensingService
{
    /// <summary>
    /// Rereads the licence from disk on every call, so a licence installed or removed since the
    /// last check is seen at once.
    /// </summary>
    public bool IsLicensed()
    {
        LicenseManager.Refresh();
        return LicenseManager.IsPro;
    }
}

public static class LicenseManager
{
    private const string ProductName = "QuaviVia BK-3 UPS Editor";
    private const string RevocationUrl = "https://shop.example/licensing/bk3/quavivia-revocations.json";

    /// <summary>
    /// This per-user application data folder holds both the installed licence and the cached
    /// revocation list, and it is created on demand before each write.
    /// </summary>
    private static readonly string LicenceFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaviVia",
        "BK3UpsEditor");

    private static readonly string LicenceFile = Path.Combine(LicenceFolder, "QuaviVia_BK3_UPS_Editor.nslic");
    private static readonly string RevocationCacheFile = Path.Combine(LicenceFolder, "quavivia-revocations.json");
    /// <summary>
    /// A single shared client is used; an unreachable server fails after 8 seconds, and
    /// CheckForRevocationsAsync ignores that failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static bool IsPro { get; private set; }
    public static bool IsRevoked { get; private set; }
    public static string CustomerName { get; private set; } = string.Empty;
    public static string CustomerEmail { get; private set; } = string.Empty;
    public static string LicenceId { get; private set; } = string.Empty;
    /// <summary>
    /// Each initial value matches what ResetState sets.
    /// </summary>
    public static string LicenceStatus { get; private set; } = "No licence installed";

    public static string EditionName => IsPro ? "PRO Edition" : "FREE Edition";

    // Public verification key. The matching PRIVATE key must never be shipped
    // with the program.
    private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApOhzQKHm4AKTEQ/Z1Qw5
f6r2iIgLwsPNcbRVRiPpkGr02MFTjONB2ctCIKXu3pHAYnj/wwf8T43zOgHuGbRH
gPhEM43unaIOf645WlKPPkVser0SLGWij3ZPMfAiT7Gx+DYzKhO9NH4bzSTzoemO
fvUa4NzWfkjHQfA0MlTXRvkVwbLVpTNR5QjZltRJgX63JvtBISHYOXOQwVfhc5Oo
73vjmZqXtRUm8srMlGfAVfbkVPf6y61HMWbf8/4AhCeFvxA8MfXPdaOsSEPnNnh9
t1y3EnJyjdcS92xwK29kbyAfkFKTHqoYsNJ5UprMl7JelC2VBWffusKdU8Mwnzu3
sq5GIEj6zgqcgvbaHwZcoud7HThfSW4MfjUw5mEvmlOkfTcopbB4yLyFhey7L+p9
GcF+yTDGtf6XULFXFXj0H8UyAl/DvqdKbIsqqUTG82nZxVoW7aHB1WCekY4mXl/7
NwkLTkw2FWOoKFfo6RPiERvAueyuPTdIinpB121NxJDzAgMBAAE=
-----END PUBLIC KEY-----";

    static LicenseManager()
    {
        // Runs before the first use of any member, so the properties reflect the licence on disk
        // from the start.
        Refresh();
    }

    public static void Refresh()
    {
        // Starting from the reset state means every early return below leaves IsPro false.
        ResetState();

        try
        {
            if (!File.Exists(LicenceFile))
                return;

            string json = File.ReadAllText(LicenceFile, Encoding.UTF8);
            LicenceDocument? document = ReadAndVerifyLicence(json);

            if (document == null)
            {
                LicenceStatus = "Invalid licence";
                return;
            }

            CustomerName = document.Payload.CustomerName;
            CustomerEmail = document.Payload.Email;
            LicenceId = document.Payload.LicenceId;

            // A revoked licence keeps its name, email and ID for display but never sets IsPro.
            if (IsLicenceRevokedInCachedList(LicenceId))
            {
                IsRevoked = true;
                LicenceStatus = "Licence revoked";
                return;
            }

            // The edition is compared ignoring case, so "pro" also unlocks; any other edition text
            // E gives the status "E licence".
            IsPro = string.Equals(document.Payload.Edition, "PRO", StringComparison.OrdinalIgnoreCase);
            LicenceStatus = IsPro
                ? "Genuine QuaviVia licence"
                : $"{document.Payload.Edition} licence";
        }
        catch
        {
            // Clears any fields set before the exception, so partial state is never left behind.
            ResetState();
            LicenceStatus = "Invalid licence";
        }
    }

    /// <summary>
    /// Verifies the chosen file before it replaces the stored licence, so a file that fails
    /// verification never overwrites the installed one.
    /// </summary>
    public static bool InstallLicence(string sourcePath, out string message)
    {
        try
        {
            string json = File.ReadAllText(sourcePath, Encoding.UTF8);
            LicenceDocument? document = ReadAndVerifyLicence(json);

            if (document == null)
            {
                message = "This is not a genuine QuaviVia BK-3 UPS Editor licence, or the file has been altered.";
                return false;
            }

            if (IsLicenceRevokedInCachedList(document.Payload.LicenceId))
            {
                message = "This licence has been revoked. Please contact QuaviVia support.";
                return false;
            }

            Directory.CreateDirectory(LicenceFolder);
            // The file text is stored as read, and the Refresh call after it verifies the stored
            // file again and derives the state from disk.
            File.WriteAllText(LicenceFile, json, new UTF8Encoding(false));

            Refresh();

            // A genuine non-PRO licence stays installed but is reported as a failure.
            if (!IsPro)
            {
                message = "The licence is genuine, but it does not unlock the PRO edition.";
                return false;
            }

            message = $"Welcome to QuaviVia PRO!\n\nLicensed to:\n{CustomerName}\n{CustomerEmail}\n\nLicence ID: {LicenceId}";
            return true;
        }
        catch (Exception ex)
        {
            message = "QuaviVia could not install the licence.\n\n" + ex.Message;
            return false;
        }
    }

    public static async Task CheckForRevocationsAsync()
    {
        try
        {
            // ConfigureAwait(false) means the file write and Refresh below may run off the
            // caller's thread.
            string json = await Http.GetStringAsync(RevocationUrl).ConfigureAwait(false);

            // Never cache a list unless its signature verifies against the public key.
            RevocationDocument? document = ReadAndVerifyRevocationList(json);
            if (document == null)
                return;

            Directory.CreateDirectory(LicenceFolder);
            // The cache is replaced only after the new list verifies, and
            // IsLicenceRevokedInCachedList verifies it again on every read.
            File.WriteAllText(RevocationCacheFile, json, new UTF8Encoding(false));

            // Applies the new list to the stored licence at once.
            Refresh();
        }
        catch
        {
            // Offline use is normal. A failed update check must never stop the editor.
        }
    }

    /// <summary>
    /// Deletes only the stored licence and leaves the revocation cache in place; Refresh runs even
    /// if the delete failed, so the state follows whatever remains on disk.
    /// </summary>
    public static void DeactivateLocal()
    {
        try
        {
            if (File.Exists(LicenceFile))
                File.Delete(LicenceFile);
        }
        catch
        {
            // User data remains untouched.
        }

        Refresh();
    }

    private static LicenceDocument? ReadAndVerifyLicence(string json)
    {
        // Malformed JSON throws here, and both callers catch it; a JSON null or a blank signature
        // returns null.
        var document = JsonSerializer.Deserialize<LicenceDocument>(json, JsonSettings.Canonical);
        if (document?.Payload == null || string.IsNullOrWhiteSpace(document.Signature))
            return null;

        // The field checks run before the RSA check, so a wrong format version or product is
        // rejected without verifying.
        if (document.Payload.FormatVersion != 2 ||
            !string.Equals(document.Payload.Product, ProductName, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(document.Payload.LicenceId) ||
            string.IsNullOrWhiteSpace(document.Payload.CustomerName) ||
            string.IsNullOrWhiteSpace(document.Payload.Email))
        {
            return null;
        }

        return VerifyPayload(document.Payload, document.Signature) ? document : null;
    }

    private static RevocationDocument? ReadAndVerifyRevocationList(string json)
    {
        // Malformed JSON throws here; CheckForRevocationsAsync and IsLicenceRevokedInCachedList
        // both catch it.
        var document = JsonSerializer.Deserialize<RevocationDocument>(json, JsonSettings.Canonical);
        if (document?.Payload == null || string.IsNullOrWhiteSpace(document.Signature))
            return null;

        if (document.Payload.FormatVersion != 1 ||
            !string.Equals(document.Payload.Product, ProductName, StringComparison.Ordinal))
        {
            return null;
        }

        return VerifyPayload(document.Payload, document.Signature) ? document : null;
    }

    private static bool VerifyPayload<T>(T payload, string signatureBase64)
    {
        try
        {
            // Unknown fields in the file are dropped by deserialisation, and whitespace and field
            // order in the file do not matter, because only this re-serialised form is verified.
            byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonSettings.Canonical);
            byte[] signature = Convert.FromBase64String(signatureBase64);

            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return rsa.VerifyData(
                payloadBytes,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
        }
        catch
        {
            // Bad Base64, a key import failure or a wrong signature all give false.
            return false;
        }
    }

    private static bool IsLicenceRevokedInCachedList(string licenceId)
    {
        try
        {
            // A missing cache, an unreadable or unverified one, or any error counts as not
            // revoked.
            if (!File.Exists(RevocationCacheFile))
                return false;

            string json = File.ReadAllText(RevocationCacheFile, Encoding.UTF8);
            RevocationDocument? document = ReadAndVerifyRevocationList(json);
            // The == true comparison turns a null document into false.
            return document?.Payload.BannedLicenceIds.Contains(licenceId, StringComparer.Ordinal) == true;
        }
        catch
        {
            return false;
        }
    }

    private static void ResetState()
    {
        IsPro = false;
        IsRevoked = false;
        CustomerName = string.Empty;
        CustomerEmail = string.Empty;
        LicenceId = string.Empty;
        LicenceStatus = "No licence installed";
    }
}
