namespace fenritor.Client;

/// <summary>
/// Checks the URLs the client is configured with or handed by the service.
/// </summary>
public static class Endpoints
{
    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> for a URL the client refuses: plain http
    /// unless <paramref name="allowInsecureHttp"/>, and any scheme other than http and https.
    /// </summary>
    /// <param name="uri">The absolute URL.</param>
    /// <param name="allowInsecureHttp">Whether plain http is allowed.</param>
    /// <param name="what">What the URL is, for the message.</param>
    public static void EnsureAllowed(Uri uri, bool allowInsecureHttp, string what)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && allowInsecureHttp))
            return;

        throw new InvalidOperationException(uri.Scheme == Uri.UriSchemeHttp
            ? $"{what} uses plain http; set AllowInsecureHttp to allow it."
            : $"{what} must be an http or https URL, not '{uri.Scheme}'.");
    }
}
