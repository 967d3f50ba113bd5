// Stand-in for the maker's Dravario.Base.Utils JsonSettingsStore: lays saved JSON settings over an object.
using System.Reflection;
using System.Text.Json;

namespace Dravario.Base.Utils;

public static class JsonSettingsStore
{
    /// <summary>
    /// Properties present in the JSON file overwrite the target's public settable properties of
    /// the same name; JSON objects go into the existing nested object. No file, no change.
    /// </summary>
    public static void OverlayFromFile(string path, object target)
    {
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Overlay(doc.RootElement, target);
    }

    private static void Overlay(JsonElement json, object target)
    {
        if (json.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in json.EnumerateObject())
        {
            var pi = target.GetType().GetProperty(prop.Name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (pi is null || pi.GetIndexParameters().Length > 0) continue;
            var current = pi.CanRead ? pi.GetValue(target) : null;
            if (prop.Value.ValueKind == JsonValueKind.Object && current is not null && pi.PropertyType.IsClass)
                Overlay(prop.Value, current);
            else if (pi.CanWrite && pi.SetMethod!.IsPublic)
                pi.SetValue(target, prop.Value.Deserialize(pi.PropertyType));
        }
    }
}
