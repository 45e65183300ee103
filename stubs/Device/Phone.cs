// Stand-in of the phone: runs the app in its own load context, takes the user's commands and prints the screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Views;

namespace BraleLio.Device
{
	/// <summary>
	/// The phone. Start it, then Do one command line at a time: each returns the screen after the app settled.
	/// One phone at a time per process: the platform stand-in is static, as a device's is.
	/// </summary>
	public class Phone
	{
		public string DataDir { get; private set; }

		/// <summary>Boots the phone with its data folder (kept: preferences, cache, token) and starts the app's launcher.</summary>
		public void Start (string dataDir)
		{
			NotificationManager.Clear ();
			ActivityThread.TakeRecorded ();
			DataDir = Path.GetFullPath (dataDir);
			idleBusy = BusyThreads ();
			Launch ();
		}

		/// <summary>The app's process ends and the phone is off; notifications go.</summary>
		public void Stop ()
		{
			ActivityThread.Stop ();
			NotificationManager.Clear ();
		}

		// A fresh process: the app's assembly loaded again, so its statics start over; the platform stand-in is shared.
		void Launch ()
		{
			ActivityThread.DataDir = DataDir;
			var app = new AppLoadContext ().LoadFromAssemblyPath (Path.Combine (AppContext.BaseDirectory, "BraleLio.dll"));
			ActivityThread.Start (app);
			var launcher = app.GetTypes ().First (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true);
			ActivityThread.StartActivity (null, new Intent (null, launcher), -1);
			Settle ();
		}

		sealed class AppLoadContext : AssemblyLoadContext
		{
			public AppLoadContext () : base ("BraleLio")
			{
			}

			// Mono.Android, Newtonsoft.Json and the framework come from the default context.
			protected override Assembly Load (AssemblyName name) => null;
		}

		// Thread-pool threads busy before the app started (the caller's own, a test runner's).
		int idleBusy;

		static int BusyThreads ()
		{
			ThreadPool.GetMaxThreads (out int max, out _);
			ThreadPool.GetAvailableThreads (out int available, out _);
			return max - available;
		}

		/// <summary>Waits until the UI thread has nothing queued and the thread pool was no busier than before the app started for 100 ms (10 s at most).</summary>
		public void Settle ()
		{
			var clock = System.Diagnostics.Stopwatch.StartNew ();
			long quietSince = 0;
			while (clock.ElapsedMilliseconds < 10000) {
				Thread.Sleep (20);
				if (!ActivityThread.IsIdle || ThreadPool.PendingWorkItemCount > 0 || BusyThreads () > idleBusy)
					quietSince = clock.ElapsedMilliseconds;
				else if (clock.ElapsedMilliseconds - quietSince >= 100)
					return;
			}
		}

		/// <summary>Runs one command line, lets the app settle and returns the screen (after a one-line error if the command failed).</summary>
		public string Do (string commandLine)
		{
			string error = null;
			try {
				Run (commandLine.Trim ());
			} catch (CommandException e) {
				error = "error: " + e.Message;
			} catch (Exception e) {
				error = "error: " + ActivityThread.Describe (e);
			}
			Settle ();
			return (error != null ? error + "\n" : "") + Screen ();
		}

		sealed class CommandException : Exception
		{
			public CommandException (string message) : base (message)
			{
			}
		}

		void Run (string line)
		{
			int space = line.IndexOf (' ');
			string verb = space < 0 ? line : line.Substring (0, space);
			string rest = space < 0 ? "" : line.Substring (space + 1).Trim ();
			string[] args = rest.Split (' ', StringSplitOptions.RemoveEmptyEntries);
			switch (verb) {
			case "":
				return;
			case "type":
				OnUi (() => Type (rest));
				return;
			case "tap":
				OnUi (() => Tap (args));
				return;
			case "item":
			case "hold":
				OnUi (() => {
					var list = List (args, 1);
					int n = Row (list, args [args.Length - 1]);
					var row = list.Adapter.GetView (n, null, list);
					if (verb == "item")
						list.PerformItemClick (row, n);
					else
						list.PerformItemLongClick (row, n);
				});
				return;
			case "choose":
				OnUi (() => {
					var d = Dialog (true);
					if (d.items == null || args.Length != 1 || !int.TryParse (args [0], out int n) || n < 0 || n >= d.items.Length)
						throw new CommandException ("no item " + rest + " in the dialog");
					d.itemHandler?.Invoke (d, new DialogClickEventArgs (n));
					d.Dismiss ();
				});
				return;
			case "ok":
				OnUi (() => {
					var d = Dialog (true);
					if (d.positive == null)
						throw new CommandException ("the dialog has no OK button");
					d.positiveHandler?.Invoke (d, new DialogClickEventArgs (-1));
					d.Dismiss ();
				});
				return;
			case "cancel":
				OnUi (() => {
					var d = Dialog (true);
					if (d.negative != null)
						d.negativeHandler?.Invoke (d, new DialogClickEventArgs (-2));
					else if (!d.cancelable)
						throw new CommandException ("the dialog has no Cancel button");
					d.Dismiss ();
				});
				return;
			case "menu":
				OnUi (() => {
					// Only visibility is checked before selecting. Android also refuses a menu
					// item that is disabled, so this command can send OnOptionsItemSelected an
					// item a user could not tap.
					var item = Menu ().items.FirstOrDefault (i => i.IsVisible && i.idName == rest);
					if (item == null)
						throw new CommandException ("no menu item " + rest);
					Sherlock ().OnOptionsItemSelected (item);
				});
				return;
			case "home":
				OnUi (() => Sherlock ().OnOptionsItemSelected (new MenuItem (Android.Resource.Id.Home, "home", "Home")));
				return;
			case "back":
				OnUi (() => {
					var d = Dialog (false);
					if (d == null)
						Top ().OnBackPressed ();
					else if (d.cancelable)
						d.Dismiss ();
				});
				return;
			case "search":
				OnUi (() => Top ().OnSearchRequested ());
				return;
			case "pick":
				if (rest == "")
					throw new CommandException ("pick PATH");
				OnUi (() => {
					var activity = ActivityThread.PendingResult ?? throw new CommandException ("no app is waiting for a file");
					ActivityThread.PendingResult = null;
					var data = new Intent { Data = Android.Net.Uri.Parse ("file://" + Path.GetFullPath (rest)) };
					activity.PerformActivityResult (ActivityThread.PendingRequestCode, Result.Ok, data);
				});
				return;
			case "push":
				var bundle = new Bundle ();
				string key = null;
				foreach (string word in args) {
					int eq = word.IndexOf ('=');
					if (eq > 0) {
						key = word.Substring (0, eq);
						bundle.PutString (key, word.Substring (eq + 1));
					} else if (key != null) {
						bundle.PutString (key, bundle.GetString (key) + " " + word);
					}
				}
				var gcm = (Android.Gms.Gcm.GcmListenerService) Service ("com.google.android.c2dm.intent.RECEIVE");
				// The sender passed is always "gcm", whereas GCM passes the sender id or topic the
				// message came from. Every value in the bundle is a string, as in GCM data
				// messages.
				InBackground (() => gcm.OnMessageReceived ("gcm", bundle));
				return;
			case "refresh-token":
				var iid = (Android.Gms.Gcm.Iid.InstanceIDListenerService) Service ("com.google.android.gms.iid.InstanceID");
				InBackground (() => {
					Android.Gms.Gcm.Iid.InstanceID.Reset ();
					iid.OnTokenRefresh ();
				});
				return;
			case "notification":
				var shown = NotificationManager.Shown;
				if (args.Length != 1 || !int.TryParse (args [0], out int index) || index < 0 || index >= shown.Count)
					throw new CommandException ("no notification " + rest);
				var intent = shown [index].Value.ContentIntent ?? throw new CommandException ("notification " + index + " does nothing");
				OnUi (() => intent.Send ());
				return;
			case "wait":
				if (!double.TryParse (rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
					throw new CommandException ("wait SECONDS");
				Thread.Sleep (TimeSpan.FromSeconds (seconds));
				return;
			case "restart":
				ActivityThread.Stop ();
				Launch ();
				return;
			case "quit":
				Stop ();
				return;
			default:
				throw new CommandException ("unknown command " + verb);
			}
		}

		static void OnUi (Action action) => ActivityThread.Invoke (action);

		static void InBackground (Action action)
		{
			ThreadPool.QueueUserWorkItem (o => {
				try {
					action ();
				} catch (Exception e) {
					// An exception from the app's push or token handler is caught and recorded for
					// the next screen. On Android, an uncaught exception on a worker thread ends
					// the app's process.
					ActivityThread.Record ("exception: " + ActivityThread.Describe (e));
				}
			});
		}

		static Service Service (string action)
		{
			var type = ActivityThread.App?.GetTypes ().FirstOrDefault (t => t.GetCustomAttributes<IntentFilterAttribute> ().Any (f => f.Actions.Contains (action)));
			if (type == null)
				throw new CommandException ("the app has no service for " + action);
			// A new instance is made by reflection for each push or refresh-token command, and no
			// OnCreate is called here. Android instead keeps one running service object and calls
			// OnCreate before delivering anything to it.
			return (Service) Activator.CreateInstance (type, true);
		}

		static Activity Top () => ActivityThread.Top ?? throw new CommandException ("no activity is open");

		static SherlockActivity Sherlock () => Top () as SherlockActivity ?? throw new CommandException ("this screen has no action bar");

		static MenuBuilder Menu () => Sherlock ().menu;

		// The dialog on top of the open activity.
		static AlertDialog Dialog (bool required)
		{
			var d = Top ().dialogs.LastOrDefault () as AlertDialog;
			if (d == null && required)
				throw new CommandException ("no dialog is open");
			return d;
		}

		void Type (string rest)
		{
			int space = rest.IndexOf (' ');
			string id = space < 0 ? rest : rest.Substring (0, space);
			var field = Find (Top ().content, id) as TextView;
			string text = space < 0 ? "" : rest.Substring (space + 1);
			if (field == null) {
				field = Dialog (false)?.view as EditText ?? throw new CommandException ("no text field " + id);
				text = rest;
			}
			if (!(field is EditText))
				throw new CommandException (id + " is not a text field");
			if (!field.Enabled)
				throw new CommandException (id + " is disabled");
			field.RequestFocus ();
			field.Text = text;
		}

		void Tap (string[] args)
		{
			var top = Top ();
			View view;
			if (args.Length == 1) {
				if (top is PreferenceActivity settings && settings.checkBoxes.Any (p => p.Key == args [0])) {
					var prefs = PreferenceManager.GetDefaultSharedPreferences (settings);
					// The stored boolean is flipped and committed directly, with no change
					// listener asked first. On Android, a CheckBoxPreference click calls its
					// OnPreferenceChangeListener, which can refuse the new value.
					prefs.Edit ().PutBoolean (args [0], !prefs.GetBoolean (args [0], false)).Commit ();
					return;
				}
				view = Find (top.content, args [0]) ?? throw new CommandException ("no view " + args [0]);
			} else {
				var list = List (args, 2);
				int n = Row (list, args [args.Length - 2]);
				string id = args [args.Length - 1];
				view = Find (list.Adapter.GetView (n, null, list), id) ?? throw new CommandException ("no view " + id + " in row " + n);
			}
			if (!view.Enabled)
				throw new CommandException ((view.idName ?? "the view") + " is disabled");
			view.PerformClick ();
		}

		// The list named by the first of args when there are more than count, else the first visible one.
		ListView List (string[] args, int count)
		{
			if (args.Length < count || args.Length > count + 1)
				throw new CommandException ("which row?");
			var lists = Visible (Top ().content).OfType<ListView> ();
			var list = args.Length > count ? lists.FirstOrDefault (l => l.idName == args [0]) : lists.FirstOrDefault ();
			return list ?? throw new CommandException ("no list " + (args.Length > count ? args [0] : "is shown"));
		}

		static int Row (ListView list, string arg)
		{
			if (!int.TryParse (arg, out int n) || n < 0 || n >= list.Count)
				throw new CommandException ("no row " + arg + " in " + list.idName);
			return n;
		}

		static View Find (View root, string idName) => Visible (root).FirstOrDefault (v => v.idName == idName);

		// The views that show, in the order they are drawn (a list's rows excluded).
		static IEnumerable<View> Visible (View view)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				yield break;
			yield return view;
			if (view is ViewGroup group && !(view is ListView))
				foreach (var child in group.children)
					foreach (var v in Visible (child))
						yield return v;
		}

		/// <summary>What the phone shows now, and what was recorded since the last screen.</summary>
		public string Screen ()
		{
			var s = new StringBuilder ();
			if (ActivityThread.CurrentLooper != null)
				OnUi (() => DrawActivity (s));
			else
				s.AppendLine ("== (phone off)");
			var shown = NotificationManager.Shown;
			for (int i = 0; i < shown.Count; i++) {
				var n = shown [i].Value;
				string sound = n.Sound?.ToString ();
				if (sound != null && sound.StartsWith ("android.resource://", StringComparison.Ordinal) && int.TryParse (n.Sound.LastPathSegment, out int resId))
					sound = ActivityThread.ResourceName (resId);
				s.AppendLine ("notification " + i + ": id " + shown [i].Key + " " + Quote (n.ContentTitle) + " " + Quote (n.ContentText)
					+ " sound " + (string.IsNullOrEmpty (sound) ? "none" : sound) + " icon " + (n.LargeIcon != null ? "yes" : "no"));
			}
			foreach (string record in ActivityThread.TakeRecorded ())
				s.AppendLine ("* " + record);
			return s.ToString ();
		}

		static void DrawActivity (StringBuilder s)
		{
			var top = ActivityThread.Top;
			if (top == null) {
				s.AppendLine ("== (no activity)");
				return;
			}
			s.AppendLine ("== " + top.GetType ().Name + " " + Quote (top.Title) + (top.ActionBar.background != null ? " bar " + top.ActionBar.background : ""));
			var items = top.menu?.items.Where (i => i.IsVisible).Select (i => i.idName + " " + Quote (i.title)).ToList ();
			if (items?.Count > 0)
				s.AppendLine ("menu: " + string.Join (" | ", items));
			foreach (var view in Visible (top.content)) {
				if (view is ListView list) {
					s.AppendLine (list.idName + ": " + list.Count + " rows");
					for (int i = 0; i < list.Count; i++)
						s.AppendLine ("  " + i + ": " + string.Join (" | ", Visible (list.Adapter.GetView (i, null, list)).Select (v => Describe (v, top)).Where (d => d != null)));
				} else {
					string d = Describe (view, top);
					if (d != null)
						s.AppendLine (d);
				}
			}
			if (top is PreferenceActivity settings) {
				var prefs = PreferenceManager.GetDefaultSharedPreferences (settings);
				foreach (var p in settings.checkBoxes)
					s.AppendLine ("pref " + p.Key + " " + (prefs.GetBoolean (p.Key, false) ? "[x]" : "[ ]") + " " + Quote (p.Value));
			}
			foreach (var dialog in top.dialogs.OfType<AlertDialog> ()) {
				s.AppendLine ("dialog" + (dialog.title != null ? " " + Quote (dialog.title) : ""));
				if (dialog.message != null)
					s.AppendLine ("  message " + Quote (dialog.message));
				for (int i = 0; dialog.items != null && i < dialog.items.Length; i++)
					s.AppendLine ("  " + i + ": " + dialog.items [i]);
				if (dialog.view != null)
					s.AppendLine ("  " + Describe (dialog.view, top));
				if (dialog.positive != null || dialog.negative != null)
					s.AppendLine ("  buttons:" + (dialog.positive != null ? " ok " + Quote (dialog.positive) : "") + (dialog.negative != null ? " cancel " + Quote (dialog.negative) : ""));
			}
		}

		// One line for a view that shows something: its id, then its text or state; null for a layout.
		static string Describe (View view, Activity top)
		{
			string s;
			switch (view) {
			case CompoundButton check:
				s = (check.Checked ? "[x] " : "[ ] ") + Quote (check.Text);
				break;
			case EditText edit:
				s = "[" + Escape (edit.Text) + "]" + (edit.Text == "" && edit.Hint != null ? " hint " + Quote (edit.Hint) : "");
				break;
			case TextView text:
				s = Quote (text.Text);
				break;
			case ImageView image:
				s = image.bitmap != null ? "image" : image.resource != 0 ? "image " + ActivityThread.ResourceName (image.resource) : "no image";
				break;
			case WebView web:
				s = "web " + (web.Url ?? "(blank)");
				break;
			case ViewGroup group:
				if (group.background == null)
					return null;
				s = "";
				break;
			default:
				s = "view";
				break;
			}
			if (view.idName != null)
				s = view.idName + ": " + s;
			if (view is TextView t) {
				if (t.textColor != null)
					s += " color " + t.textColor;
				if (t.PaintFlags != 0)
					s += " " + t.PaintFlags;
			}
			if (view.background != null)
				s += " bg " + view.background;
			if (!view.Enabled)
				s += " (disabled)";
			if (top.focus == view)
				s += " (focus)";
			return s.Trim ();
		}

		static string Quote (string text) => text == null ? "\"\"" : "\"" + Escape (text) + "\"";

		static string Escape (string text) => (text ?? "").Replace ("\r\n", "\\n").Replace ("\n", "\\n");
	}
}
