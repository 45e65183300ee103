// Stand-in of Android.OS from Mono.Android: Bundle, Build and IBinder.
using System.Collections.Generic;

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> map = new Dictionary<string, object> ();

		public void PutString (string key, string value)
		{
			map [key] = value;
		}

		public string GetString (string key)
		{
			return map.TryGetValue (key, out object v) ? v as string : null;
		}
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// Always reports API 23, whatever the device runs.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.M;

			public static string Release => "6.0";
		}
	}

	public enum BuildVersionCodes
	{
		Lollipop = 21,
		LollipopMr1 = 22,
		M = 23,
	}

	public interface IBinder
	{
	}
}
