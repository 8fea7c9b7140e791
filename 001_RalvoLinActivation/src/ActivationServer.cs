namespace RalvoLin.Activation;

/// <summary>
/// Resolves the activation server's base URL from an environment override, a build value, or the
/// built-in default.
/// </summary>
public static class ActivationServer
{
    /// <summary>The server built into release RalvoLin executables.</summary>
    public const string DefaultUrl = "https://www.activation-vendor.example";

    /// <summary>The first usable absolute URL among the <c>RALVOLIN_SERVER_URL</c> environment
    /// value, <paramref name="infoValue"/> and <see cref="DefaultUrl"/>. Plain HTTP is accepted only
    /// for a local address. Null when none is usable.</summary>
    public static Uri? Resolve(
        IReadOnlyDictionary<string, string?>? environment = null,
        string? infoValue = null)
    {
        // Without an injected dictionary, the process environment is read with case-insensitive
        // keys, so any casing of RALVOLIN_SERVER_URL matches.
        environment ??= Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(
                entry => (string)entry.Key,
                entry => entry.Value as string,
                StringComparer.OrdinalIgnoreCase);

        string? fromEnvironment = null;
        if (environment.TryGetValue("RALVOLIN_SERVER_URL", out var configured))
            fromEnvironment = configured;

        // The environment wins over the build value, which wins over the default.
        foreach (var candidate in new[] { fromEnvironment, infoValue, DefaultUrl })
        {
            // Whitespace around a value is ignored; a blank or relative value falls through to the
            // next candidate.
            var text = candidate?.Trim();
            if (string.IsNullOrEmpty(text) ||
                !Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                string.IsNullOrEmpty(uri.Host))
                continue;
            // Lowercased because IsLocal compares with ordinal, case-sensitive checks.
            var host = uri.Host.ToLowerInvariant();
            // A remote host over plain HTTP, or any other scheme, is skipped rather than rejected
            // outright, so a later candidate can still win.
            if (uri.Scheme != Uri.UriSchemeHttps &&
                !(uri.Scheme == Uri.UriSchemeHttp && IsLocal(host)))
                continue;
            // A base URL without a trailing slash.
            return new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') }.Uri;
        }
        // Reached only when no candidate qualifies, including the built-in default.
        return null;
    }

    /// <summary>Whether a host is an address nobody else can reach — plain HTTP may open it, since
    /// its traffic cannot leave the machine or the network it serves.</summary>
    public static bool IsLocal(string host)
    {
        // Names ending in .local count as local; the match is on the lowercased host text alone.
        if (host == "localhost" || host == "127.0.0.1" || host == "::1" ||
            host.EndsWith(".local", StringComparison.Ordinal)) return true;
        var parts = host.Split('.');
        // Needs exactly four numeric parts, so IPv6 forms other than ::1 are never local.
        if (parts.Length != 4 || !parts.All(part => int.TryParse(part, out _))) return false;
        var octets = parts.Select(int.Parse).ToArray();
        return octets[0] == 10 ||
               (octets[0] == 192 && octets[1] == 168) ||
               (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31);
    }
}
