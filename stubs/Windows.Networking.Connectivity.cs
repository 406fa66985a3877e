// Stand-in for WinRT's network information (Windows.Networking.Connectivity): this machine always reports internet
// access, and its status never changes.
namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3,
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public sealed class ConnectionProfile
    {
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return NetworkConnectivityLevel.InternetAccess;
        }
    }

    public static class NetworkInformation
    {
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            // Handlers are discarded in this stub, whereas WinRT keeps them and calls them.
            add { }
            remove { }
        }

        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return new ConnectionProfile();
        }
    }
}
