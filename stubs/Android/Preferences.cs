// Stand-in of Android's SharedPreferences (one XML file each under the device's data folder) and of Android.Preferences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Content
{
	sealed class SharedPreferences : ISharedPreferences
	{
		readonly string file;
		readonly Dictionary<string, object> map = new Dictionary<string, object> ();

		public SharedPreferences (string file)
		{
			this.file = file;
			if (!File.Exists (file))
				return;
			foreach (var e in XDocument.Load (file).Root.Elements ()) {
				string key = (string) e.Attribute ("name");
				string value = (string) e.Attribute ("value");
				switch (e.Name.LocalName) {
				case "string": map [key] = e.Value; break;
				case "boolean": map [key] = bool.Parse (value); break;
				case "int": map [key] = int.Parse (value, CultureInfo.InvariantCulture); break;
				case "long": map [key] = long.Parse (value, CultureInfo.InvariantCulture); break;
				}
			}
		}

		public bool Contains (string key)
		{
			lock (map)
				return map.ContainsKey (key);
		}

		/// <summary>
		/// A stored value of another type is converted, so a "5" saved as a string reads back as
		/// int 5, whereas Android throws ClassCastException.
		/// </summary>
		T Get<T> (string key, T defValue)
		{
			lock (map)
				return map.TryGetValue (key, out object v) ? (T) Convert.ChangeType (v, typeof (T), CultureInfo.InvariantCulture) : defValue;
		}

		public string GetString (string key, string defValue) => Get (key, defValue);
		public bool GetBoolean (string key, bool defValue) => Get (key, defValue);
		public int GetInt (string key, int defValue) => Get (key, defValue);
		public long GetLong (string key, long defValue) => Get (key, defValue);

		public ISharedPreferencesEditor Edit () => new Editor (this);

		void Apply (List<Action<Dictionary<string, object>>> changes)
		{
			lock (map) {
				foreach (var change in changes)
					change (map);
				var root = new XElement ("map");
				foreach (var pair in map) {
					if (pair.Value is string s) {
						root.Add (new XElement ("string", new XAttribute ("name", pair.Key), s));
					} else {
						string kind = pair.Value is bool ? "boolean" : pair.Value is int ? "int" : "long";
						string value = Convert.ToString (pair.Value, CultureInfo.InvariantCulture).ToLowerInvariant ();
						root.Add (new XElement (kind, new XAttribute ("name", pair.Key), new XAttribute ("value", value)));
					}
				}
				Directory.CreateDirectory (Path.GetDirectoryName (file));
				root.Save (file + ".tmp");
				File.Move (file + ".tmp", file, true);
			}
		}

		sealed class Editor : ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly List<Action<Dictionary<string, object>>> changes = new List<Action<Dictionary<string, object>>> ();

			public Editor (SharedPreferences prefs)
			{
				this.prefs = prefs;
			}

			ISharedPreferencesEditor Put (string key, object value)
			{
				changes.Add (m => {
					if (value == null)
						m.Remove (key);
					else
						m [key] = value;
				});
				return this;
			}

			public ISharedPreferencesEditor PutString (string key, string value) => Put (key, value);
			public ISharedPreferencesEditor PutBoolean (string key, bool value) => Put (key, value);
			public ISharedPreferencesEditor PutInt (string key, int value) => Put (key, value);
			public ISharedPreferencesEditor PutLong (string key, long value) => Put (key, value);
			/// <summary>
			/// Changes run in call order, so a Remove after a Put of the same key removes it;
			/// Android applies all removals first, so there the put value would stay.
			/// </summary>
			public ISharedPreferencesEditor Remove (string key) => Put (key, null);

			public bool Commit ()
			{
				prefs.Apply (changes);
				changes.Clear ();
				// Always true; a failed write throws from Apply instead, whereas Android's Commit
				// returns false.
				return true;
			}
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences (Context context)
		{
			return context.GetSharedPreferences (context.PackageName + "_preferences", FileCreationMode.Private);
		}
	}

	/// <summary>Shows the CheckBoxPreferences of its XML, each bound to the default preferences.</summary>
	public class PreferenceActivity : Activity
	{
		// Key and title of each check box shown, in order.
		internal readonly List<KeyValuePair<string, string>> checkBoxes = new List<KeyValuePair<string, string>> ();

		// Null until preferences are added, as on Android.
		public PreferenceScreen PreferenceScreen { get; private set; }

		public void AddPreferencesFromResource (int preferencesResId)
		{
			PreferenceScreen = PreferenceScreen ?? new PreferenceScreen (checkBoxes);
			var prefs = PreferenceManager.GetDefaultSharedPreferences (this);
			var editor = prefs.Edit ();
			foreach (var e in ActivityThread.ResourceXml (preferencesResId).Descendants ("CheckBoxPreference")) {
				string key = ActivityThread.Attribute (e, "key");
				if (!prefs.Contains (key))
					editor.PutBoolean (key, ActivityThread.Attribute (e, "defaultValue") == "true");
				checkBoxes.Add (new KeyValuePair<string, string> (key, ActivityThread.Attribute (e, "title")));
			}
			editor.Commit ();
		}
	}

	/// <summary>The preferences shown; added ones come after those already there, as on Android.</summary>
	public class PreferenceScreen : Java.Lang.Object
	{
		readonly List<KeyValuePair<string, string>> checkBoxes;

		internal PreferenceScreen (List<KeyValuePair<string, string>> checkBoxes)
		{
			this.checkBoxes = checkBoxes;
		}

		public void RemoveAll ()
		{
			checkBoxes.Clear ();
		}
	}
}
