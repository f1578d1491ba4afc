// Stand-in for Mono.Android (Android.Net): Uri, and a ConnectivityManager whose Wi-Fi the device turns off and on.
using System;
using System.Linq;

namespace Android.Net
{
    public abstract class Uri : Java.Lang.Object
    {
        /// <summary>
        /// A null string gives an empty Uri here, unlike Android, whose Uri.Parse throws on null.
        /// </summary>
        public static Uri Parse(string uriString) => new StringUri(uriString ?? "");
        public static Uri FromFile(Java.IO.File file) => new StringUri("file:///" + file.Path.TrimStart('/'));
        public abstract string Scheme { get; }
        public abstract string Host { get; }
        public abstract string Path { get; }
        public abstract string Query { get; }
        public abstract string LastPathSegment { get; }
        public abstract string GetQueryParameter(string key);
        public static readonly Uri Empty = Parse("");

        sealed class StringUri : Uri
        {
            readonly string text;
            public StringUri(string text) { this.text = text; }
            public override string ToString() => text;
            public override bool Equals(object obj) => obj is StringUri u && u.text == text;
            public override int GetHashCode() => text.GetHashCode();
            int SchemeEnd => text.IndexOf(':') is int i && i > 0 && text.Substring(0, i).All(c => char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '.') ? i : -1;
            public override string Scheme => SchemeEnd < 0 ? null : text.Substring(0, SchemeEnd);
            string Rest => text.Substring(SchemeEnd + 1);
            string Hier { get { var r = Rest; int q = r.IndexOfAny(new[] { '?', '#' }); return q < 0 ? r : r.Substring(0, q); } }
            public override string Host
            {
                get
                {
                    var h = Hier;
                    if (!h.StartsWith("//")) return null;
                    h = h.Substring(2);
                    int s = h.IndexOf('/');
                    var auth = s < 0 ? h : h.Substring(0, s);
                    auth = auth.Substring(auth.IndexOf('@') + 1);
                    int c = auth.IndexOf(':');
                    return c < 0 ? auth : auth.Substring(0, c);
                }
            }
            public override string Path
            {
                get
                {
                    var h = Hier;
                    if (SchemeEnd < 0) h = text.Split('?', '#')[0];
                    else if (h.StartsWith("//")) { int s = h.IndexOf('/', 2); h = s < 0 ? "" : h.Substring(s); }
                    return System.Uri.UnescapeDataString(h);
                }
            }
            public override string Query { get { int q = text.IndexOf('?'); if (q < 0) return null; var s = text.Substring(q + 1); int f = s.IndexOf('#'); return f < 0 ? s : s.Substring(0, f); } }
            public override string LastPathSegment => Path.Split('/').LastOrDefault(p => p.Length > 0);
            public override string GetQueryParameter(string key)
            {
                foreach (var part in (Query ?? "").Split('&'))
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (System.Uri.UnescapeDataString(kv[0]) == key) return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
                return null;
            }
        }
    }

    public enum TransportType { Cellular = 0, Wifi = 1, Bluetooth = 2, Ethernet = 3, Vpn = 4 }
    public enum ConnectivityType { Mobile = 0, Wifi = 1, Ethernet = 9 }

    public class Network : Java.Lang.Object { }

    /// <summary>
    /// Every value is fixed to a connected, available Wi-Fi network, and NetworkCapabilities below
    /// claims only Wi-Fi for any network; Android reports the network's real state and transports.
    /// </summary>
    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => true;
        public bool IsConnectedOrConnecting => true;
        public bool IsAvailable => true;
        public ConnectivityType Type => ConnectivityType.Wifi;
    }

    public class NetworkCapabilities : Java.Lang.Object
    {
        public bool HasTransport(TransportType transportType) => transportType == TransportType.Wifi;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        static readonly Network network = new Network();
        internal static bool Connected = true;
        public NetworkInfo ActiveNetworkInfo => Connected ? new NetworkInfo() : null;
        public Network ActiveNetwork => Connected ? network : null;
        public NetworkCapabilities GetNetworkCapabilities(Network network) => network == null ? null : new NetworkCapabilities();
    }
}
