/*
 * Delegate type for events reporting a colour through ColorEventArgs.
 */
namespace BasicsWinCtrl
{
    public delegate void ColorEventHandler(object sender, ColorEventArgs e);
}
