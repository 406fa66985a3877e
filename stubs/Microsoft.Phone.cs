// Stand-in for the phone platform's Microsoft.Phone.Controls page types, as far as the built code uses them.
namespace Microsoft.Phone.Controls
{
    /// <summary>The platform's page orientations, with the platform's values.</summary>
    [System.Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34,
    }
}
