namespace ObreVia.Sign;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The user's saved signatures and initials, kept in a file in the app's folder on this
/// machine (handwriting stays off the synced settings).</summary>
public static class SignatureStore
{
    static string FilePath => Path.Combine(Preferences.LocalFolder, "signatures.json");

    static readonly JsonSerializerOptions Json = new()
    {
        // Computed members (bounds, emptiness) are not stored.
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    static List<Signature>? s_all;

    /// <summary>Raised after a signature was added or removed.</summary>
    public static event Action? Changed;

    /// <summary>Every saved signature and set of initials, oldest first.</summary>
    public static IReadOnlyList<Signature> All => s_all ??= Load();

    public static IReadOnlyList<Signature> Signatures => [.. All.Where(s => s.Type == Signature.Kind.Signature)];

    public static IReadOnlyList<Signature> Initials => [.. All.Where(s => s.Type == Signature.Kind.Initials)];

    public static void Add(Signature signature)
    {
        s_all = [.. All, signature];
        Save();
        Changed?.Invoke();
    }

    public static void Remove(Signature signature)
    {
        s_all = [.. All.Where(s => s.Id != signature.Id)];
        Save();
        Changed?.Invoke();
    }

    static List<Signature> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<Signature>>(File.ReadAllBytes(FilePath), Json) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    static void Save()
    {
        Directory.CreateDirectory(Preferences.LocalFolder);
        // Written aside and moved in, so a crash never leaves half a file.
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(s_all, Json));
        File.Move(temp, FilePath, overwrite: true);
    }
}
