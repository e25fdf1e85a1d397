using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObreVia.Engine.Sync;

/// <summary>The settings the engine carries to the folder and back.</summary>
public interface ISyncedSettings
{
    /// <summary>The values to write: those every PC shares, and those of this PC alone.</summary>
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export();

    /// <summary>Takes in what the folder holds: the shared values and this PC's own section.</summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}
