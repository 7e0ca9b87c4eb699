namespace FennoVo;

/// <summary>Where a viewer connects: a relay ID, or a LAN address and port.</summary>
internal sealed record RemoteDestination(bool Internet, string Relay, string Target, int Port, string Fingerprint)
{
    /// <summary>One key per destination; the fingerprint is not part of it.</summary>
    public string Key => Internet ? "ID|" + Relay.ToLowerInvariant() + "|" + Target : "LAN|" + Target + "|" + Port;

    /// <summary>The text the target box takes for this destination: the grouped ID or the address.</summary>
    public string Display => Internet && Target.Length == 10 ? DeviceIdentity.Display(Target) : Target;
}

/// <summary>One outbound connection of the viewer, from the first attempt until it ends.</summary>
internal sealed class OutboundSession(RemoteDestination request, string password) : IDisposable
{
    private string? password = password;

    public RemoteDestination Request { get; } = request;
    public CancellationTokenSource Stop { get; } = new();
    public Task Completion { get; set; } = Task.CompletedTask;

    /// <summary>Hands the password over once; later calls get an empty string.</summary>
    public string TakePassword()
    {
        var value = password ?? "";
        password = null;
        return value;
    }

    public void Cancel()
    {
        try { Stop.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose() => Stop.Dispose();
}
