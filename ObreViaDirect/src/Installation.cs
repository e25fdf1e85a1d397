/*
 * Builds an install ID by hashing the product name with the Windows MachineGuid into a version-4
 * GUID string. When no machine ID can be read, it falls back to a random GUID kept in settings.
 */
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace ObreVia.Direct;

/// <summary>The Install ID for one app on one computer. The machine identity is read on Windows only.</summary>
public static class Installation
{
    public static string From(string product, string machine)
    {
        // Trimmed and lowercased, so differences in case or surrounding spacing in the machine ID
        // give the same ID.
        machine = machine?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(machine))
            return null;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"belsarel.example installation\n{product}\n{machine}"))[..16];
        // Sets the version nibble to 4 and the variant bits to binary 10, so the hashed result has
        // the shape IsId accepts.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x40);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        var h = Convert.ToHexStringLower(hash);
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    public static string MachineId()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string IdFor(string product, Func<string> machine, IInstallationSettings settings)
    {
        var hardware = From(product, machine());
        if (hardware != null)
            return hardware;
        // A stored value that is missing or malformed is replaced with a new one; the value is
        // then read back from settings and checked again before it is returned.
        if (!IsId(settings.Install))
            settings.Install = NewId();
        var install = settings.Install;
        return install != null && IsId(install) ? install : null;
    }

    public static string NewId() => Guid.NewGuid().ToString("D");

    public static bool IsId(string text) =>
        text != null && text.Length == 36 && Guid.TryParseExact(text, "D", out var g) &&
        g.ToString("D") == text && text[14] == '4' && text[19] is '8' or '9' or 'a' or 'b';
}
