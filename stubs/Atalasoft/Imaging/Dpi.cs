// Stand-in for Atalasoft.Imaging.Dpi (Atalasoft DotImage): an image resolution and its unit.
using System;

namespace Atalasoft.Imaging
{
  [Serializable]
  public struct Dpi
  {
    public double X { get; set; }
    public double Y { get; set; }
    public ResolutionUnit Units { get; set; }

    public Dpi(double X, double Y, ResolutionUnit Units) : this()
    {
      this.X = X; this.Y = Y; this.Units = Units;
    }

    /// <summary>The resolution in dots per inch.</summary>
    public Dpi ToDotsPerInch()
    { return Units == ResolutionUnit.DotsPerCentimeter ? new Dpi(X * 2.54, Y * 2.54, ResolutionUnit.DotsPerInch) : new Dpi(X, Y, ResolutionUnit.DotsPerInch); }

    public override string ToString() { return X + " x " + Y + " " + Units; }
  }
}
