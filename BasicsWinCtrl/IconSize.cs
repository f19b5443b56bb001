namespace BasicsWinCtrl
{
    /// <summary>
    /// Square icon sizes; the value of each name is its edge length in pixels, so ToInt and
    /// ToSize (DrawingFormsExtensions) read the size straight from the value. Several names stand
    /// for the same edge length because the callers name them differently.
    /// </summary>
    public enum IconSize
    {
        Small = 16,
        Size16 = 16,
        Size16x16 = 16,
        x16 = 16,
        ButtonSmall = 16,
        Controls = 16,
        Bitmap = 16,
        Medium = 24,
        Size32x32 = 32,
        s48 = 48,
        Size057 = 57,
        Small64 = 64,
        S256 = 256,
        ClasDefaultHugeSize = 256,
    }
}
