using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evralix.Update;

/// <summary>
/// Small helpers for building compact JSON objects whose property order
/// is the order given. Objects are <see cref="JsonObject"/>.
/// </summary>
public static class J
{
    /// <summary>Serialises an insertion-ordered object, compact (no
    /// indentation).</summary>
    public static string O(params (string K, object? V)[] props) =>
        Obj(props).ToJsonString();

    public static JsonObject Obj(params (string K, object? V)[] props)
    {
        var o = new JsonObject();
        // A repeated key replaces the earlier value instead of adding a second property.
        foreach (var (k, v) in props) o[k] = Node(v);
        return o;
    }

    /// <summary>
    /// The order of arms matters. string and JsonNode are also IEnumerable, so they must match
    /// before the IEnumerable arm. A null value still writes the property as JSON null.
    /// </summary>
    public static JsonNode? Node(object? v) => v switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        JsonNode n => n, // already a node
        JsonElement el => JsonNode.Parse(el.GetRawText()),
        System.Collections.IEnumerable e => ToArray(e),
        _ => throw new NotSupportedException("J.Node: " + v.GetType().Name),
    };

    private static JsonArray ToArray(System.Collections.IEnumerable seq)
    {
        var a = new JsonArray();
        foreach (var item in seq) a.Add(Node(item));
        return a;
    }
}
