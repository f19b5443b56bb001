/*
 * Event data carrying one System.Drawing.Color, fixed at construction.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
    public class ColorEventArgs : EventArgs
    {
        public ColorEventArgs(Color Color) { this.Color = Color; }
        public Color Color { get; }
    }
}
