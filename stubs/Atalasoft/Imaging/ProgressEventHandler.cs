// Stand-in for Atalasoft.Imaging.ProgressEventHandler (Atalasoft DotImage): progress of a long operation.
namespace Atalasoft.Imaging
{
  public delegate void ProgressEventHandler(object sender, System.EventArgs e);
}
