/*
 * The build configuration embedded as Calvino.Build.config, Key=Value lines, and the reply shape
 * of the activation service that Licensing.Activate reads.
 */
using System.IO;

namespace ObleTix;

internal sealed class AppBuild
{
    public string LicenseUrl { get; private set; } = string.Empty;

    public static AppBuild FromEmbeddedConfiguration()
    {
        AppBuild build = new();
        using Stream stream = typeof(AppBuild).Assembly.GetManifestResourceStream("Calvino.Build.config")!;
        using StreamReader reader = new(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
            if (line.StartsWith("LicenseUrl=")) build.LicenseUrl = line.Substring("LicenseUrl=".Length).Trim().TrimEnd('/');
        return build;
    }
}

internal sealed class ActivationResult
{
    public bool ok { get; set; }
    public string? license { get; set; }
    public string? message { get; set; }
}
