using System;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// A STUN or TURN server URI (RFC 7064, RFC 7065): "stun:host[:port]", "stuns:…", "turn:…",
    /// "turns:…", a TURN URI optionally with "?transport=udp|tcp". The text is kept as given;
    /// Kind, Host and Port are set when it is valid. Port is 0 when not given.
    /// </summary>
    public class ATUri
    {
        public enum UriKind
        {
            Stun,
            Stun_Secure,
            Turn,
            Turn_Secure
        }

        private static readonly Regex s_pattern = new Regex(@"^(?<scheme>stuns?|turns?):(?:\[(?<host>[0-9a-fA-F:.]+)\]|(?<host>[^:?\[\]/\s]+))(?::(?<port>[0-9]{1,5}))?(?<query>\?transport=(?:udp|tcp))?$", RegexOptions.IgnoreCase);

        public ATUri(string a_uri)
        {
            Text = a_uri;
            Match match = s_pattern.Match(a_uri ?? string.Empty);
            int port = 0;
            if (!match.Success || (match.Groups["port"].Success && (port = int.Parse(match.Groups["port"].Value)) > UInt16.MaxValue))
            {
                return;
            }

            string scheme = match.Groups["scheme"].Value.ToLowerInvariant();
            if (match.Groups["query"].Success && !scheme.StartsWith("turn"))
            {
                return;
            }
            Kind = scheme == "stun" ? UriKind.Stun : scheme == "stuns" ? UriKind.Stun_Secure : scheme == "turn" ? UriKind.Turn : UriKind.Turn_Secure;
            Host = match.Groups["host"].Value;
            Port = port;
        }

        public string Text { get; }

        /// <summary>
        /// Null when the text is no valid STUN or TURN URI.
        /// </summary>
        public UriKind? Kind { get; }

        public string Host { get; }

        public int Port { get; }

        public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

        /// <summary>
        /// True when a_uri is a valid URI of a_kind. With a_checkHost the host must also be an IP
        /// address or a well-formed DNS name.
        /// </summary>
        public static bool IsUriValidAndNotEmpty(ATUri a_uri, UriKind a_kind, bool a_checkHost)
        {
            return a_uri != null && !a_uri.IsEmpty && a_uri.Kind == a_kind
                && (!a_checkHost || Uri.CheckHostName(a_uri.Host) != UriHostNameType.Unknown);
        }

        public override string ToString() => Text;
    }
}
