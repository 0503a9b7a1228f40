using System.Runtime.InteropServices;

namespace ScreenVeil;

/// <summary>One layer of the veil over one screen.</summary>
internal sealed class VeilWindow : OverlayWindow
{
    private const int AccentBlur = 3, AccentAcrylic = 4, AccentDrawAllBorders = 2;
    private const int WcaAccentPolicy = 19, DwmSystemBackdropType = 38, DwmTransientWindow = 3;

    private readonly uint _fill;

    /// <summary>Covers the bounds with the first recipe that applies to this window; the solid cover always does.</summary>
    public VeilWindow(PixelRect bounds, IReadOnlyList<BlurRecipe> recipes, uint tint, byte opacity)
    {
        Text = "Screen Veil";
        Bounds = new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        Opacity = opacity / 255.0;
        Recipe = recipes.Where(r => Applies(r, BlurPlan.Fill(r.Method, tint))).DefaultIfEmpty(BlurRecipe.SolidCover).First();
        _fill = BlurPlan.Fill(Recipe.Method, tint);
        BackColor = Recipe.IsSolid ? Color.FromArgb(unchecked((int)_fill)) : Color.Black;
        Window = Handle;
    }

    public BlurRecipe Recipe { get; }

    /// <summary>The handle, kept for hiding the window from any thread.</summary>
    public IntPtr Window { get; }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The blurs let black through as the blur behind; the tint is painted over it unless the
        // recipe hands the tint to Windows as a picture.
        base.OnPaintBackground(e);
        if (!Recipe.IsSolid && Recipe.Paint == PaintModel.Surface)
        {
            using var brush = new SolidBrush(Color.FromArgb(unchecked((int)_fill)));
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }

    private bool Applies(BlurRecipe recipe, uint fill)
    {
        try
        {
            return recipe.Method switch
            {
                BlurMethod.Solid => true,
                BlurMethod.SystemAcrylic => SystemBackdrop(),
                _ => Accent(recipe.Method == BlurMethod.Acrylic ? AccentAcrylic : AccentBlur,
                    recipe.Paint == PaintModel.Picture ? VeilLook.ToAbgr(fill) : VeilLook.AcrylicAccentAbgr),
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private bool SystemBackdrop()
    {
        var type = DwmTransientWindow;
        return Native.DwmSetWindowAttribute(Handle, DwmSystemBackdropType, ref type, sizeof(int)) == 0;
    }

    private bool Accent(int state, uint gradientAbgr)
    {
        var accent = new Native.AccentPolicy { AccentState = state, AccentFlags = AccentDrawAllBorders, GradientColor = gradientAbgr };
        var size = Marshal.SizeOf<Native.AccentPolicy>();
        var memory = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, memory, false);
            var data = new Native.WindowCompositionAttributeData { Attribute = WcaAccentPolicy, Data = memory, SizeOfData = size };
            return Native.SetWindowCompositionAttribute(Handle, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }
}
