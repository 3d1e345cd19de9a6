/*
 * Finds an interface named IProfileStore in a loaded assembly whose name starts with Evralix,
 * resolves it from the service provider and calls its Update method with arguments built from the
 * JSON and the version. Any exception is logged as a warning and yields false.
 */
using System.Reflection;
using System.Text.Json;
using Evralix.Core;
using Microsoft.Extensions.Logging;

namespace Evralix.CloudClient;

/// <summary>
/// Forwards an applied profile document to the local IProfileStore by reflection. When no
/// store is registered the call does nothing and returns false.
/// </summary>
public static class ProfileStoreBridge
{
    public static bool TryPush(IServiceProvider sp, int version, string json, ILogger? log = null)
    {
        try
        {
            Type? iface = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!(a.GetName().Name ?? "").StartsWith("Evralix", StringComparison.Ordinal)) continue;
                iface = a.GetTypes().FirstOrDefault(t => t.IsInterface && t.Name == "IProfileStore");
                if (iface != null) break;
            }
            if (iface is null) return false;
            object? store = sp.GetService(iface);
            // GetMethod throws if Update is overloaded, and the catch below turns that into false.
            MethodInfo? update = iface.GetMethod("Update");
            if (store is null || update is null) return false;
            using JsonDocument doc = JsonDocument.Parse(json);
            var args = new List<object?>();
            foreach (ParameterInfo pi in update.GetParameters())
            {
                Type pt = pi.ParameterType;
                // Each parameter is filled by its type, in this order: a string gets the raw JSON,
                // an int or long gets the version, a JsonElement gets a clone that stays valid
                // after doc is disposed, a type with a Profiles property gets the whole document,
                // and anything else gets only the profiles member.
                if (pt == typeof(string)) args.Add(json);
                else if (pt == typeof(int)) args.Add(version);
                else if (pt == typeof(long)) args.Add((long)version);
                else if (pt == typeof(JsonElement)) args.Add(doc.RootElement.Clone());
                else if (pt.GetProperty("Profiles") is not null) args.Add(JsonSerializer.Deserialize(json, pt, EvralixJson.Options));
                else args.Add(JsonSerializer.Deserialize(doc.RootElement.GetProperty("profiles").GetRawText(), pt, EvralixJson.Options));
            }
            update.Invoke(store, args.ToArray());
            return true;
        }
        catch (Exception ex) { log?.LogWarning(ex, "Could not push profiles to IProfileStore ({Type})", ex.GetType().Name); return false; }
    }
}
