namespace RalvoLin.Activation;

/// <summary>
/// Where RalvoLin's purchase page lives: a build's own product URL, a local site's page, or the
/// store page.
/// </summary>
public static class PurchasePage
{
    /// <summary>This product's page path on a site.</summary>
    public const string Path = "/products/ralvolin";

    /// <summary>The store page opened when neither the build nor a local server names
    /// another.</summary>
    public static readonly Uri DefaultUrl = new("https://www.store-site.example/products/ralvolin");

    /// <summary>
    /// The page a shortcut opens: the build's own product URL first, then a local server's page,
    /// then the store page. An unreadable value, or plain HTTP to a non-local host, is ignored — it
    /// can never become a shortcut target.
    /// </summary>
    /// <param name="server">The resolved activation-server URL, or null.</param>
    public static Uri Resolve(string? infoValue = null, Uri? server = null)
    {
        // The build value is checked against the same HTTPS-or-local-HTTP rule as server URLs.
        var build = infoValue?.Trim();
        if (!string.IsNullOrEmpty(build) &&
            Uri.TryCreate(build, UriKind.Absolute, out var stamped) && IsAllowed(stamped))
            return stamped;

        // Local shortcuts may open the site's own page over plain HTTP — its traffic never leaves
        // the machine, which is what activating against a loopback server already relies on.
        if (server is not null && server.Scheme == Uri.UriSchemeHttp &&
            ActivationServer.IsLocal(server.Host.ToLowerInvariant()) &&
            Uri.TryCreate(server.GetLeftPart(UriPartial.Authority) + Path, UriKind.Absolute, out var local))
            return local;

        // Used when the build value is unusable and the server is HTTPS, remote, or null; an HTTPS
        // local server still lands here.
        return DefaultUrl;
    }

    /// <summary>A usable target: HTTPS anywhere, or HTTP to a local address — never plain HTTP to a
    /// remote host.</summary>
    private static bool IsAllowed(Uri url)
        => !string.IsNullOrEmpty(url.Host) &&
           (url.Scheme == Uri.UriSchemeHttps ||
            (url.Scheme == Uri.UriSchemeHttp &&
             ActivationServer.IsLocal(url.Host.ToLowerInvariant())));
}
