using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Evralix.App;

/// <summary>
/// Connects the optional native modules without the agent depending on any of them: each module is
/// looked up by name and, if it is present, its Add* extension method is called on the service collection.
/// </summary>
public static class OptionalModules
{
    /// <summary>The assembly each module is looked up under, and the extension method that registers it.</summary>
    private static readonly (string Assembly, string Method)[] Modules =
    {
        ("Evralix.Capture", "AddEvralixCapture"),
        ("Evralix.Audio", "AddEvralixAudio"),
        ("Evralix.Input", "AddEvralixInput"),
    };

    /// <summary>
    /// Registers whichever of <see cref="Modules"/> are actually here, and returns the honest
    /// status of every one — because "not present" must never be the same line as "registered".
    /// </summary>
    public static List<string> Register(IServiceCollection services)
    {
        var status = new List<string>();
        foreach (var (assembly, method) in Modules)
        {
            try
            {
                var loaded = LoadAssembly(assembly);
                if (loaded is null) { status.Add($"{assembly}: not present"); continue; }

                var ext = FindExtension(loaded, method);
                if (ext is null) { status.Add($"{assembly}: no {method}() yet (inactive)"); continue; }

                var args = ext.GetParameters().Select((p, i) => i == 0 ? services
                    : p.HasDefaultValue ? p.DefaultValue
                    : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                ext.Invoke(null, args);
                status.Add($"{assembly}: active");
            }
            catch (Exception e)
            {
                var cause = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
                status.Add($"{assembly}: failed to register ({cause.GetType().Name})");
            }
        }
        return status;
    }

    /// <summary>Loads a module by name, or null when it is not here or cannot be loaded.</summary>
    static Assembly? LoadAssembly(string name)
    {
        try
        {
            return Assembly.Load(new AssemblyName(name));
        }
        catch (FileNotFoundException) { return null; }
        catch (FileLoadException) { return null; }
    }

    /// <summary>
    /// First public static extension with the given name whose first parameter is an
    /// <see cref="IServiceCollection"/> — not just the name.
    /// </summary>
    static MethodInfo? FindExtension(Assembly asm, string name)
    {
        Type[] types;
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t is not null).ToArray()!; }
        return types
            .Where(t => t.IsAbstract && t.IsSealed && t.IsPublic)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(m => m.Name == name
                && m.GetParameters().Length >= 1
                && m.GetParameters()[0].ParameterType == typeof(IServiceCollection));
    }
}
