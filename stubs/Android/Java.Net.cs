// Stand-in of Java.Net from Mono.Android: URL whose OpenStream is a real HTTP GET.
using System;
using System.Net.Http;

namespace Java.Net
{
	public class URL : Java.Lang.Object
	{
		static readonly HttpClient client = new HttpClient ();

		readonly string spec;
		readonly System.Uri uri;

		public URL (string spec)
		{
			this.spec = spec;
			// Plain IOException here; Java throws MalformedURLException, its subclass.
			if (!System.Uri.TryCreate (spec, UriKind.Absolute, out uri))
				throw new System.IO.IOException ("Malformed URL: " + spec);
		}

		// The whole body, read at once; a failed request or a non-success status throws an IOException, as in Java.
		public System.IO.Stream OpenStream ()
		{
			try {
				using (var request = new HttpRequestMessage (HttpMethod.Get, uri))
				using (var response = client.Send (request)) {
					if (!response.IsSuccessStatusCode)
						throw new System.IO.IOException ("HTTP " + (int) response.StatusCode + " for " + uri);
					var body = new System.IO.MemoryStream ();
					using (var stream = response.Content.ReadAsStream ())
						stream.CopyTo (body);
					body.Position = 0;
					return body;
				}
			} catch (Exception e) when (e is HttpRequestException || e is System.Threading.Tasks.TaskCanceledException || e is InvalidOperationException) {
				throw new System.IO.IOException (e.Message, e);
			}
		}

		public override string ToString () => spec;
	}
}
