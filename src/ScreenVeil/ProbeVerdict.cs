namespace ScreenVeil;

/// <summary>What one sample of the captured area showed.</summary>
public enum ProbeVerdict
{
    /// <summary>
    /// Unsure is distinct from NotBlurred and should not be treated as either outcome.
    /// </summary>
    Blurred,
    NotBlurred,
    Unsure
}
