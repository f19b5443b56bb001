namespace BasicsWinCtrl
{
    /// <summary>
    /// Dialog that selects a plane through an image cube; its client control is a
    /// <see cref="Plane3DPerpendicularSelectorWinCtrl"/>, which provides the interpolated image.
    /// </summary>
    public class Plane3DPerpendicularSelectorDialog : InputDialog
    {
        public Plane3DPerpendicularSelectorDialog()
          : base(new Plane3DPerpendicularSelectorWinCtrl(), "The file holds a 3D image cube. Select the plane whose image is interpolated.")
        {
        }
    }
}
