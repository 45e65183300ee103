// Stand-in of Android.Content and Android.Content.PM from Mono.Android: contexts, intents, broadcasts, preferences and the package manager.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification";
		public const string LayoutInflaterService = "layout_inflater";
		public const string InputMethodService = "input_method";
		public const string ConnectivityService = "connectivity";

		// The UI thread of the process this context belongs to.
		internal readonly ActivityThread.Looper looper = ActivityThread.CurrentLooper;

		public string PackageName => ActivityThread.PackageName;

		public PackageManager PackageManager => new PackageManager ();

		public Context ApplicationContext => ActivityThread.Application ?? this;

		public ContentResolver ContentResolver => new ContentResolver ();

		public Java.IO.File CacheDir {
			get {
				string dir = Path.Combine (ActivityThread.DataDir, "cache");
				Directory.CreateDirectory (dir);
				return new Java.IO.File (dir);
			}
		}

		public ISharedPreferences GetSharedPreferences (string name, FileCreationMode mode)
		{
			return ActivityThread.Preferences (name);
		}

		public Java.Lang.Object GetSystemService (string name)
		{
			switch (name) {
			case NotificationService:
				return new NotificationManager ();
			case ConnectivityService:
				return new Android.Net.ConnectivityManager ();
			case LayoutInflaterService:
				return Android.Views.LayoutInflater.From (this);
			case InputMethodService:
				return new Android.Views.InputMethods.InputMethodManager ();
			default:
				return null;
			}
		}

		public void StartActivity (Type type)
		{
			StartActivity (new Intent (this, type));
		}

		public void StartActivity (Intent intent)
		{
			ActivityThread.StartActivity (this, intent, -1);
		}

		public void StartService (Intent intent)
		{
			ActivityThread.StartService (intent);
		}

		public void SendBroadcast (Intent intent)
		{
			ActivityThread.SendBroadcast (this, intent);
		}

		/// <summary>
		/// Always null here; Android returns the current sticky broadcast that matches the filter,
		/// if there is one.
		/// </summary>
		public Intent RegisterReceiver (BroadcastReceiver receiver, IntentFilter filter)
		{
			ActivityThread.RegisterReceiver (this, receiver, filter);
			return null;
		}

		public void UnregisterReceiver (BroadcastReceiver receiver)
		{
			ActivityThread.UnregisterReceiver (receiver);
		}

	}

	public class ContextWrapper : Context
	{
	}

	public enum FileCreationMode
	{
		Private = 0,
	}

	[Flags]
	public enum ActivityFlags
	{
		NewTask = 0x10000000,
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryHome = "android.intent.category.HOME";

		readonly Bundle extras = new Bundle ();
		readonly List<string> categories = new List<string> ();
		string type;
		Intent target;
		string chooserTitle;

		public Intent ()
		{
		}

		public Intent (string action)
		{
			Action = action;
		}

		public Intent (string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent (Context packageContext, System.Type type)
		{
			Component = type;
		}

		/// <summary>The activity or service class; null for an intent that only another app answers.</summary>
		internal System.Type Component { get; }

		public string Action { get; set; }

		public Android.Net.Uri Data { get; set; }

		public ActivityFlags Flags { get; set; }

		public Intent SetAction (string action)
		{
			Action = action;
			return this;
		}

		public Intent SetType (string type)
		{
			this.type = type;
			return this;
		}

		public Intent SetFlags (ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		public Intent AddCategory (string category)
		{
			categories.Add (category);
			return this;
		}

		public static Intent CreateChooser (Intent target, string title)
		{
			return new Intent (ActionChooser) { target = target, chooserTitle = title };
		}

		public Intent PutExtra (string name, string value) => Put (name, value);
		public Intent PutExtra (string name, bool value) => Put (name, value);
		public Intent PutExtra (string name, int value) => Put (name, value);
		public Intent PutExtra (string name, long value) => Put (name, value);
		public Intent PutExtra (string name, double value) => Put (name, value);
		public Intent PutExtra (string name, long[] value) => Put (name, value);

		Intent Put (string name, object value)
		{
			extras.map [name] = value;
			return this;
		}

		public string GetStringExtra (string name) => extras.GetString (name);

		/// <summary>
		/// A stored value of another type is converted (an int 1 gives true), whereas Android
		/// returns the default when the extra's type does not match.
		/// </summary>
		public bool GetBooleanExtra (string name, bool defaultValue) => extras.map.TryGetValue (name, out object v) ? Convert.ToBoolean (v) : defaultValue;

		public long GetLongExtra (string name, long defaultValue) => extras.map.TryGetValue (name, out object v) ? Convert.ToInt64 (v) : defaultValue;

		public double GetDoubleExtra (string name, double defaultValue) => extras.map.TryGetValue (name, out object v) ? Convert.ToDouble (v) : defaultValue;

		public long[] GetLongArrayExtra (string name) => extras.map.TryGetValue (name, out object v) ? v as long[] : null;

		// As the device shows an intent that no activity of the app answers.
		public override string ToString ()
		{
			var parts = new List<string> ();
			parts.Add (Action ?? "(no action)");
			if (Data != null)
				parts.Add (Data.ToString ());
			if (type != null)
				parts.Add ("type " + type);
			foreach (string category in categories)
				parts.Add ("category " + category);
			if (chooserTitle != null)
				parts.Add ("\"" + chooserTitle + "\"");
			if (target != null)
				parts.Add ("(" + target + ")");
			return string.Join (" ", parts);
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		internal readonly List<string> actions = new List<string> ();

		public IntentFilter (string action)
		{
			actions.Add (action);
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive (Context context, Intent intent);
	}

	public interface ISharedPreferences
	{
		bool Contains (string key);
		string GetString (string key, string defValue);
		bool GetBoolean (string key, bool defValue);
		int GetInt (string key, int defValue);
		long GetLong (string key, long defValue);
		ISharedPreferencesEditor Edit ();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString (string key, string value);
		ISharedPreferencesEditor PutBoolean (string key, bool value);
		ISharedPreferencesEditor PutInt (string key, int value);
		ISharedPreferencesEditor PutLong (string key, long value);
		ISharedPreferencesEditor Remove (string key);
		bool Commit ();
	}
}

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object
	{
		// Only this app is installed on the device.
		public PackageInfo GetPackageInfo (string packageName, int flags)
		{
			if (packageName != ActivityThread.PackageName)
				throw new NameNotFoundException (packageName);
			return new PackageInfo {
				VersionName = ActivityThread.VersionName,
				VersionCode = ActivityThread.VersionCode,
			};
		}

		public class NameNotFoundException : Exception
		{
			public NameNotFoundException (string name) : base (name)
			{
			}
		}
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1,
	}
}
