namespace PRIDENEX.Remote;
/// <summary>Presents connection details for a discovered LAN PRIDENEX server.</summary>
public sealed record PRIDENEXServerInfo(string Address, int Port, string Name, string Model)
{
    /// <summary>Gets the server base endpoint.</summary>
    public string Endpoint => $"{Address}:{Port}";
}
