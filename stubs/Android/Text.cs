// Stand-in of Android.Text and Android.Text.Util from Mono.Android, and the namespaces the app names without using anything in them.
using System;
using System.Collections.Generic;

namespace Android.Text
{
	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs (IEnumerable<char> text, int start, int before, int after)
		{
			Text = text;
			Start = start;
			BeforeCount = before;
			AfterCount = after;
		}

		public IEnumerable<char> Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}
}

namespace Android.Text.Util
{
	[Flags]
	public enum MatchOptions
	{
		WebUrls = 1,
		EmailAddresses = 2,
		PhoneNumbers = 4,
		MapAddresses = 8,
		All = 15,
	}

	// The device's text has no links to tap.
	public static class Linkify
	{
		/// <summary>
		/// Adds no links and always returns false. Android's Linkify returns true when the text
		/// matches the mask.
		/// </summary>
		public static bool AddLinks (Android.Widget.TextView text, MatchOptions mask)
		{
			return false;
		}
	}
}

namespace Android.Text.Method
{
	static class Placeholder
	{
	}
}

namespace Android.Text.Style
{
	static class Placeholder
	{
	}
}

namespace Android.Support.V4.View
{
	static class Placeholder
	{
	}
}

namespace Android.Telephony
{
	static class Placeholder
	{
	}
}

namespace Android.Content.Res
{
	static class Placeholder
	{
	}
}

namespace Java.Security
{
	static class Placeholder
	{
	}
}

namespace Javax.Crypto
{
	static class Placeholder
	{
	}
}

namespace Javax.Crypto.Spec
{
	static class Placeholder
	{
	}
}

namespace Xamarin.ActionbarSherlockBinding.Widget
{
	static class Placeholder
	{
	}
}

namespace SharedListView
{
	static class Placeholder
	{
	}
}
