using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>Contour levels with their colours; a value gets the colour of the highest level it reaches.</summary>
  [Serializable]
  public class ContourLevelPalette : ICloneable
  {
    public double[] Levels { get; private set; }
    public Color[]  Colors { get; private set; }

    public ContourLevelPalette(double[] Levels, Color[] Colors)
    {
      if (Levels.Length != Colors.Length) throw new ArgumentException("ContourLevelPalette: " + Levels.Length + " levels but " + Colors.Length + " colours.");
      int[] order = new int[Levels.Length];
      for (int i = 0; i < order.Length; i++) order[i] = i;
      double[] L = (double[])Levels.Clone();
      Array.Sort(L, order);
      this.Levels = L;
      this.Colors = Array.ConvertAll(order, ix => Colors[ix]);
    }

    /// <summary>The colour of the value; Color.Empty below the lowest level.</summary>
    public Color ColorOf(double Value)
    {
      Color c = Color.Empty;
      for (int i = 0; i < Levels.Length && Value >= Levels[i]; i++) c = Colors[i];
      return c;
    }

    public object Clone() { return new ContourLevelPalette(Levels, Colors); }
  }
}
