namespace WindowsMasterUI;

using System.Reflection;

/// <summary>
/// What the program reports of itself to the basic service and telemetry.
/// </summary>
public class AppTelemetry
{
    public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
}
