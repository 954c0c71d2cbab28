namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>Published status of the local relay agent.</summary>
public enum RelayAgentState
{
    /// <summary>Not enabled, or stopped.</summary>
    Idle,

    /// <summary>Hub connection open.</summary>
    Connected,

    /// <summary>Connection lost.</summary>
    Disconnected,

    /// <summary>The API key was rejected.</summary>
    Unauthorized,

    /// <summary>The REST API feature isn't on the active license.</summary>
    LicenseInactive,

    /// <summary>Stopping.</summary>
    Stopped
}
