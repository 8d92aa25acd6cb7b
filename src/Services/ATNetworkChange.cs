/*
 * Re-raises the static network-address, network-availability and power-mode events as instance
 * events whose sender is this object. The constructor subscribes and Dispose unsubscribes. Until
 * Dispose runs, the static events hold this object alive and keep forwarding.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace CALBEREL.Atlas.Services
{
    /// <summary>
    /// Changes of the network and of the power mode, while the object lives.
    /// </summary>
    public class ATNetworkChange : IDisposable
    {
        public ATNetworkChange()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        public event EventHandler NetworkAddressChanged;

        public event EventHandler NetworkAvailabilityChanged;

        public event PowerModeChangedEventHandler PowerModeChanged;

        /// <summary>
        /// The sender is replaced by this, and the event args pass through unchanged.
        /// </summary>
        private void OnNetworkAddressChanged(object a_sender, EventArgs a_e) => NetworkAddressChanged?.Invoke(this, a_e);

        private void OnNetworkAvailabilityChanged(object a_sender, NetworkAvailabilityEventArgs a_e) => NetworkAvailabilityChanged?.Invoke(this, a_e);

        private void OnPowerModeChanged(object a_sender, PowerModeChangedEventArgs a_e) => PowerModeChanged?.Invoke(this, a_e);

        /// <summary>
        /// Calling Dispose more than once does no harm, because removing a handler that is no
        /// longer attached has no effect.
        /// </summary>
        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
    }
}
