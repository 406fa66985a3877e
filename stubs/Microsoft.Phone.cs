// Stand-in for the phone platform's pages (Microsoft.Phone.Controls, System.Windows.Navigation), as far as the built
// code uses them: a page and its navigation service, which remembers where it was sent.
using System;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public sealed class NavigationService
    {
        /// <summary>The page navigated to last.</summary>
        public Uri Source { get; private set; }

        public bool Navigate(Uri source)
        {
            Source = source;
            return true;
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage
    {
        public PhoneApplicationPage()
        {
            NavigationService = new NavigationService();
        }

        public NavigationService NavigationService { get; private set; }
    }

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
