// Stand-in for WinRT Windows.Networking.Connectivity: reports whether this machine has a network
// connection at all. Only the members LogiOn calls.
namespace Windows.Networking.Connectivity;

public enum NetworkConnectivityLevel { None, LocalAccess, ConstrainedInternetAccess, InternetAccess }

public sealed class ConnectionProfile
{
    public NetworkConnectivityLevel GetNetworkConnectivityLevel() => NetworkConnectivityLevel.InternetAccess;
}

public static class NetworkInformation
{
    /// <summary>No profile when no network interface is up.</summary>
    public static ConnectionProfile? GetInternetConnectionProfile() =>
        System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
}
