using System;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Update and catalog addresses are absolute HTTPS URLs, or HTTP ones where signed HTTP updates
    /// are allowed; nothing else.
    /// </summary>
    internal static class UpdateUriPolicy
    {
        public static bool TryCreate(string url, bool allowHttp, out Uri uri)
        {
            if (!string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && !string.IsNullOrEmpty(uri.Host)
                && (uri.Scheme == Uri.UriSchemeHttps || (allowHttp && uri.Scheme == Uri.UriSchemeHttp)))
            {
                return true;
            }

            uri = null;
            return false;
        }

        public static Uri Require(string url, string description, bool allowHttp)
        {
            if (!TryCreate(url, allowHttp, out Uri uri))
                throw new UpdateSecurityException("The " + description + " URL must use HTTPS" + (allowHttp ? " or HTTP." : "."));
            return uri;
        }
    }
}
