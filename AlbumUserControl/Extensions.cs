/*
 * Maps the phone page orientation onto the AlbumComp orientation of the same name, case by case.
 */
namespace AlbumUserControl
{
    public static class Extensions
    {
        public static AlbumComp.Orientation SinglePhotoViewerCompOrientation(this Microsoft.Phone.Controls.PageOrientation pageOrientation)
        {
            // Starts at None, so any PageOrientation value not listed in the switch maps to None.
            AlbumComp.Orientation compOrientation = AlbumComp.Orientation.None;

            switch (pageOrientation)
            {
                case Microsoft.Phone.Controls.PageOrientation.None:
                    compOrientation = AlbumComp.Orientation.None;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.Portrait:
                    compOrientation = AlbumComp.Orientation.Portrait;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.PortraitUp:
                    compOrientation = AlbumComp.Orientation.PortraitUp;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.PortraitDown:
                    compOrientation = AlbumComp.Orientation.PortraitDown;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.Landscape:
                    compOrientation = AlbumComp.Orientation.Landscape;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.LandscapeLeft:
                    compOrientation = AlbumComp.Orientation.LandscapeLeft;
                    break;
                case Microsoft.Phone.Controls.PageOrientation.LandscapeRight:
                    compOrientation = AlbumComp.Orientation.LandscapeRight;
                    break;
            }

            return compOrientation;
        }
    }
}
