namespace Valnovik.Common;

/// <summary>The direction text runs in.</summary>
public enum TextFlow
{
    /// <summary>
    /// Neutral carries no direction of its own.
    /// </summary>
    Neutral,
    LeftToRight,
    RightToLeft
}
