using Microsoft.AspNetCore.Builder;

namespace DcmBurner.Runtime;

/// <summary>Configuration of the runtime.</summary>
public sealed class RuntimeOptions
{
    /// <summary>Where everything is stored.</summary>
    public required DcmBurner.Core.Storage.AppPaths Paths { get; init; }

    /// <summary>
    /// Default version text when the host sets none.
    /// </summary>
    public string Version { get; init; } = "7.2.5";

    /// <summary>Address the browser operation server listens on.</summary>
    public string WebUrl { get; init; } = "https://127.0.0.1:8088";

    /// <summary>Receives the service's log lines.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Extra configuration of the browser server's builder.</summary>
    public Action<WebApplicationBuilder>? ConfigureWeb { get; init; }

    /// <summary>
    /// Passed to the runtime as given; zero when not set.
    /// </summary>
    public int MinimumRegistrationDate { get; init; }
}
