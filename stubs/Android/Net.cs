// Stand-in of Android.Net from Mono.Android: Uri, and a ConnectivityManager whose network is always connected.
using System;

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string uriString;

		Uri (string uriString)
		{
			this.uriString = uriString;
			int end = uriString.IndexOfAny (new [] { '/', '?', '#' });
			int colon = uriString.IndexOf (':');
			if (colon > 0 && (end == -1 || colon < end))
				Scheme = uriString.Substring (0, colon);
			string rest = Scheme != null ? uriString.Substring (colon + 1) : uriString;
			// An opaque uri ("mailto:x") has no path, as on Android
			if (Scheme != null && !rest.StartsWith ("/", StringComparison.Ordinal))
				return;
			int stop = rest.IndexOfAny (new [] { '?', '#' });
			if (stop != -1)
				rest = rest.Substring (0, stop);
			if (rest.StartsWith ("//", StringComparison.Ordinal)) {
				int slash = rest.IndexOf ('/', 2);
				rest = slash == -1 ? "" : rest.Substring (slash);
			}
			Path = System.Uri.UnescapeDataString (rest);
		}

		public static Uri Parse (string uriString)
		{
			if (uriString == null)
				throw new ArgumentNullException (nameof (uriString));
			return new Uri (uriString);
		}

		public string Scheme { get; }

		/// <summary>The decoded path; null for an opaque uri.</summary>
		public string Path { get; }

		public string LastPathSegment {
			get {
				if (Path == null)
					return null;
				var segments = Path.Split (new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				return segments.Length == 0 ? null : segments [segments.Length - 1];
			}
		}

		public override string ToString () => uriString;
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		/// <summary>
		/// Android gives null when there is no active network; here there is always one.
		/// </summary>
		public NetworkInfo ActiveNetworkInfo => new NetworkInfo ();
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public bool IsConnected => true;
	}
}
