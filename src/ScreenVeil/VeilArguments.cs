namespace ScreenVeil;

/// <summary>The switches a start is given.</summary>
internal static class VeilArguments
{
    public static bool Has(IEnumerable<string> args, string name)
        => args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
}
