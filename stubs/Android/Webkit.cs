// Stand-in of Android.Webkit from Mono.Android: a WebView that records the URL it loads.
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
	public class WebView : View
	{
		public WebView (Context context) : base (context)
		{
		}

		public WebView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public WebSettings Settings { get; } = new WebSettings ();

		public string Url { get; private set; }

		/// <summary>
		/// The client is dropped, so its ShouldOverrideUrlLoading is never called, unlike in a real
		/// WebView.
		/// </summary>
		public void SetWebViewClient (WebViewClient client)
		{
		}

		public void LoadUrl (string url)
		{
			Url = url;
			ActivityThread.Record ("URL opened: " + url);
		}
	}

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; }

		public void SetSupportZoom (bool support)
		{
		}
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading (WebView view, string url)
		{
			return false;
		}
	}
}
