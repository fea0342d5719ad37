#nullable disable

namespace Ralnelor.Core.Settings
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// JSON serializer context for Ralnelor settings files.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(RalnelorSettings))]
    internal sealed partial class RalnelorSettingsJsonContext : JsonSerializerContext
    {
    }
}
