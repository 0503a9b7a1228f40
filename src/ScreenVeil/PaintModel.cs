namespace ScreenVeil;

/// <summary>How the mask is painted.</summary>
public enum PaintModel
{
    /// <summary>
    /// Two ways of painting; which fits depends on the platform.
    /// </summary>
    Picture,
    Surface
}
