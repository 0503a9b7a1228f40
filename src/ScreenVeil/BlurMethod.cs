namespace ScreenVeil;

/// <summary>How the app paints a blurred area.</summary>
public enum BlurMethod
{
    Acrylic,
    Blur,
    SystemAcrylic,
    /// <summary>
    /// Solid paints without a blur effect.
    /// </summary>
    Solid
}
