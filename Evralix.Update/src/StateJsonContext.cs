using System.Text.Json.Serialization;

namespace Evralix.Update;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    Converters = [typeof(PhaseJson), typeof(ModeJson)])]
[JsonSerializable(typeof(UpdateState))]
internal sealed partial class StateJsonContext : JsonSerializerContext;
