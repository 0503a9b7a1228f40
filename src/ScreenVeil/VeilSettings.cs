using System.Text;
using System.Text.Json;

namespace ScreenVeil;

/// <summary>What the user chose, kept in one JSON file beside the history.</summary>
public sealed class VeilSettings
{
    public string Look { get; set; } = Looks.Dark;
    public string Scope { get; set; } = Scopes.All;
    /// <summary>The screens' keys that the "chosen" scope covers.</summary>
    public List<string> Chosen { get; set; } = [];
    public int Strength { get; set; } = ScreenVeil.Strength.Default;
    /// <summary>The recipe the blur check saw working, as BlurRecipe writes it; null before any check.</summary>
    public string? Verified { get; set; }
    /// <summary>The floating button's size, as ButtonSizes numbers it.</summary>
    public int ButtonSize { get; set; } = 1;
    /// <summary>How solid the floating button draws while idle, in percent.</summary>
    public int IdlePercent { get; set; } = (int)Math.Round(VeilLook.IdleOpacity * 100);
    public ButtonSpot Spot { get; set; } = ButtonSpot.Default;
    /// <summary>The two shortcuts, as VeilKeys names them.</summary>
    public uint ToggleModifiers { get; set; } = VeilKeys.ToggleModifiers;
    public uint ToggleKey { get; set; } = VeilKeys.ToggleKey;
    public uint ShowModifiers { get; set; } = VeilKeys.ModControl;
    public uint ShowKey { get; set; } = VeilKeys.EscapeKey;
    /// <summary>Camera watching: on or off, which camera (empty takes any), and how it judges.</summary>
    public bool Camera { get; set; }
    public string CameraId { get; set; } = "";
    public string Sensitivity { get; set; } = ScreenVeil.Sensitivity.Maximum;
    public bool ShowAgain { get; set; } = true;
    public bool CoverGesture { get; set; }
    /// <summary>What a veil quiets, and the device it muted and has not given back yet.</summary>
    public bool Mute { get; set; } = true;
    public bool Pause { get; set; } = true;
    public bool PlayAgain { get; set; } = true;
    public string? MutedDevice { get; set; }

    /// <summary>A missing or unreadable file gives the defaults; every value comes back in range.</summary>
    public static VeilSettings Load(string file)
    {
        VeilSettings? settings = null;
        try
        {
            if (File.Exists(file))
                settings = JsonSerializer.Deserialize<VeilSettings>(File.ReadAllText(file, Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }
        settings ??= new VeilSettings();
        settings.Look = Looks.Normalize(settings.Look);
        settings.Scope = Scopes.Normalize(settings.Scope);
        settings.Chosen ??= [];
        settings.Strength = ScreenVeil.Strength.Clamp(settings.Strength);
        settings.ButtonSize = ButtonSizes.Normalize(settings.ButtonSize);
        settings.IdlePercent = ButtonSizes.ClampIdle(settings.IdlePercent);
        settings.Spot = (settings.Spot ?? ButtonSpot.Default).Normalized();
        settings.CameraId ??= "";
        settings.Sensitivity = ScreenVeil.Sensitivity.Normalize(settings.Sensitivity);
        return settings;
    }

    public void Save(string file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A side file moved over the settings, so a failed write leaves the old settings whole.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            File.Move(tmp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
