// Stand-in for Atalasoft.Imaging.ImageProcessing.ChannelFlags (Atalasoft DotImage).
using System;

namespace Atalasoft.Imaging.ImageProcessing
{
  [Flags]
  public enum ChannelFlags { Blue = 1, Green = 2, Red = 4, Alpha = 8 }
}
