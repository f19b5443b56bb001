// Stand-in for Atalasoft.Imaging.ResolutionUnit (Atalasoft DotImage).
namespace Atalasoft.Imaging
{
  public enum ResolutionUnit { Undefined = 0, DotsPerInch = 1, DotsPerCentimeter = 2 }
}
