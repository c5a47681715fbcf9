using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GameTrainer.Core;

/// <summary>One release as described by the update manifest (camelCase JSON).</summary>
public sealed class ReleaseInfo
{
    public string Version { get; init; } = "";
    public string? NotesEn { get; init; }
    public string? NotesFr { get; init; }
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    /// <summary>When the release came out; compared with the licence's updates-until date.</summary>
    public DateTimeOffset? ReleasedUtc { get; init; }
}

public enum UpdateCoverage { Free, Covered, NeedsRenewal }

public static class AppUpdate
{
    const string DefaultManifest = "https://updates.example/solotweak/latest.json";

    /// <summary>Reads the manifest from a URL or a local file (the built-in URL when <paramref name="manifestSource"/> is
    /// null); null on any failure or a manifest without a version.</summary>
    public static async Task<ReleaseInfo?> FetchLatestAsync(HttpClient http, string? manifestSource)
    {
        try
        {
            var source = manifestSource ?? DefaultManifest;
            string json = Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? await http.GetStringAsync(uri).ConfigureAwait(false)
                : await File.ReadAllTextAsync(source).ConfigureAwait(false);
            var release = JsonSerializer.Deserialize<ReleaseInfo>(json, JsonSerializerOptions.Web);
            return string.IsNullOrWhiteSpace(release?.Version) ? null : release;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Compares dotted versions part by part as numbers ("1.10.0" is newer than "1.9.2"); missing parts count
    /// as 0, and an unreadable version is never newer.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (!TryParts(candidate, out var a) || !TryParts(current, out var b)) return false;
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    static bool TryParts(string version, out long[] parts)
    {
        var split = version.Trim().TrimStart('v', 'V').Split('.');
        parts = new long[split.Length];
        for (int i = 0; i < split.Length; i++)
            if (!long.TryParse(split[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parts[i])) return false;
        return true;
    }

    /// <summary>Free without a licence date; Covered when the release came out on or before it (a release without a
    /// date counts as out now); NeedsRenewal after it.</summary>
    public static UpdateCoverage Coverage(ReleaseInfo release, DateTimeOffset? updatesUntilUtc)
    {
        if (updatesUntilUtc is not { } until) return UpdateCoverage.Free;
        return (release.ReleasedUtc ?? DateTimeOffset.UtcNow) <= until ? UpdateCoverage.Covered : UpdateCoverage.NeedsRenewal;
    }

    /// <summary>True when the file's SHA-256 equals the expected hex digest (any case).</summary>
    public static bool VerifySha256(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return false;
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Checks a downloaded installer's Authenticode signature and its signer.</summary>
public static class AuthenticodeGuard
{
    /// <summary>True when Windows trusts the file's signature and the signer's subject names <paramref name="expectedPublisher"/>;
    /// always false off Windows.</summary>
    public static bool VerifyFile(string path, string expectedPublisher)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (!WinTrustVerify(path)) return false;
        try
        {
#pragma warning disable SYSLIB0057 // X509CertificateLoader doesn't read the signer of an Authenticode-signed file
            using var cert = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return cert.Subject.Contains(expectedPublisher, StringComparison.Ordinal);
        }
        catch (CryptographicException) { return false; }
    }

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [SupportedOSPlatform("windows")]
    static bool WinTrustVerify(string path)
    {
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                dwUnionChoice = 1,          // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 1,          // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.dwStateAction = 2;         // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
