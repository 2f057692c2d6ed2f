using System;

namespace FTM.Connectivity
{
    public enum ConnectionState
    {
        Unavailable = 0,
        Available
    }

    /// <summary>
    /// Raised by the host when the online service becomes reachable or unreachable.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState currentState)
        {
            CurrentState = currentState;
        }

        public ConnectionState CurrentState { get; }
    }
}
