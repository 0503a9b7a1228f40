namespace ScreenVeil;

/// <summary><c>double.IsFinite</c>, which .NET Framework lacks.</summary>
internal static class DoubleChecks
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
