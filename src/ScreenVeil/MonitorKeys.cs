namespace ScreenVeil;

/// <summary>How a screen is known across restarts, so that the screens a user chose stay chosen.</summary>
internal static class MonitorKeys
{
    /// <summary>
    /// The monitor's model from its device path (<c>\\?\DISPLAY#DEL40F3#...</c> gives DEL40F3), which
    /// stays the same across restarts; without a path, the temporary name (<c>\\.\DISPLAY2</c> gives
    /// DISPLAY2).
    /// </summary>
    public static string For(string path, string name)
    {
        var parts = (path ?? "").Split('#');
        if (parts.Length > 1 && parts[1].Length > 0) return parts[1];
        return (name ?? "").TrimStart('\\', '.');
    }

    /// <summary>The keys in order, a repeat numbered by its place among its like: DEL40F3, DEL40F3 (2).</summary>
    public static IReadOnlyList<string> Unique(IReadOnlyList<string> keys)
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var labels = new List<string>(keys.Count);
        foreach (var key in keys)
        {
            seen[key] = seen.TryGetValue(key, out var n) ? n + 1 : 1;
            labels.Add(seen[key] == 1 ? key : $"{key} ({seen[key]})");
        }
        return labels;
    }
}
