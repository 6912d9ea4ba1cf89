// Stand-in for Xamarin.Essentials Connectivity: the answer comes from this machine's network
// state, and a change of it raises ConnectivityChanged.
using System;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        None,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        internal ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        static EventHandler<ConnectivityChangedEventArgs> changed;
        static NetworkAccess lastAccess;

        /// <summary>
        /// Internet while an interface other than loopback is up, as a device counts a connected
        /// network.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                // The machine is watched only while someone listens.
                if (changed == null)
                {
                    lastAccess = NetworkAccess;
                    NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                }
                changed += value;
            }
            remove
            {
                changed -= value;
                if (changed == null)
                    NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
        }

        static void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // An address change that leaves the access as it was is not a connectivity change.
            NetworkAccess access = NetworkAccess;
            if (access == lastAccess)
                return;
            lastAccess = access;
            changed?.Invoke(null, new ConnectivityChangedEventArgs(access));
        }
    }
}
