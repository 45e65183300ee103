// Stand-in of the device's process for the app: its main (UI) thread, activity stack, resources and records.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Views;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo ("Device")]

namespace Android.App
{
	public static partial class ActivityThread
	{
		internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

		static readonly List<string> recorded = new List<string> ();
		static readonly List<Activity> stack = new List<Activity> ();
		static readonly List<(Context owner, BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(Context, BroadcastReceiver, IntentFilter)> ();
		static readonly Dictionary<string, ISharedPreferences> preferences = new Dictionary<string, ISharedPreferences> ();
		static Dictionary<int, string> names = new Dictionary<int, string> ();
		static Dictionary<string, int> ids = new Dictionary<string, int> ();
		static string resourcesDir;

		/// <summary>The device's data folder: preferences, cache, tokens.</summary>
		public static string DataDir { get; set; } = System.IO.Path.Combine (System.IO.Path.GetTempPath (), "bralelio-device");

		/// <summary>The app's assembly, as the device loaded it.</summary>
		public static Assembly App { get; private set; }

		public static string PackageName { get; private set; }

		internal static string VersionName { get; private set; }

		internal static int VersionCode { get; private set; }

		internal static Looper CurrentLooper { get; private set; }

		internal static Application Application { get; private set; }

		internal static Activity Top => stack.Count > 0 ? stack [stack.Count - 1] : null;

		// The activity waiting for a StartActivityForResult that no activity of the app answers.
		internal static Activity PendingResult { get; set; }

		internal static int PendingRequestCode { get; private set; }

		/// <summary>Things the device shows that the app cannot draw itself: URL opened, sound played, service started.</summary>
		public static void Record (string what)
		{
			lock (recorded) {
				recorded.Add (what);
			}
		}

		public static List<string> TakeRecorded ()
		{
			lock (recorded) {
				var copy = new List<string> (recorded);
				recorded.Clear ();
				return copy;
			}
		}

		/// <summary>A new process for the app: its resources and manifest read, a UI thread started, nothing on the stack.</summary>
		public static void Start (Assembly app)
		{
			Stop ();
			App = app;
			string dir = Path.GetDirectoryName (app.Location);
			resourcesDir = Path.Combine (dir, "Resources");

			var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute> ();
			names = new Dictionary<int, string> ();
			ids = new Dictionary<string, int> ();
			foreach (var kind in app.GetType (designer.FullName, true).GetNestedTypes ()) {
				string folder = kind.Name == "Animation" ? "anim" : kind.Name.ToLowerInvariant ();
				foreach (var field in kind.GetFields (BindingFlags.Public | BindingFlags.Static)) {
					if (field.FieldType != typeof (int))
						continue;
					int value = (int) (field.IsLiteral ? field.GetRawConstantValue () : field.GetValue (null));
					names.TryAdd (value, folder + "/" + field.Name);
					ids.TryAdd (folder + "/" + field.Name, value);
				}
			}

			var manifest = XDocument.Load (Path.Combine (dir, "Properties", "AndroidManifest.xml")).Root;
			PackageName = (string) manifest.Attribute ("package");
			VersionName = (string) manifest.Attribute (AndroidNs + "versionName");
			VersionCode = (int?) manifest.Attribute (AndroidNs + "versionCode") ?? 0;

			Directory.CreateDirectory (DataDir);
			CurrentLooper = new Looper ();
			Application = new Application ();
		}

		/// <summary>The user leaves the app (its top activity stops), then its process ends: the UI thread takes no more work.</summary>
		public static void Stop ()
		{
			if (CurrentLooper != null) {
				try {
					Invoke (() => Top?.PerformStop ());
				} catch (Exception e) {
					Record ("exception: " + Describe (e));
				}
				CurrentLooper.Quit ();
			}
			CurrentLooper = null;
			stack.Clear ();
			lock (receivers)
				receivers.Clear ();
			lock (preferences)
				preferences.Clear ();
			PendingResult = null;
		}

		/// <summary>True when the UI thread has nothing to run.</summary>
		public static bool IsIdle => CurrentLooper == null || CurrentLooper.Idle;

		/// <summary>Runs the action on the UI thread and waits for it; its exception is thrown here.</summary>
		public static void Invoke (Action action)
		{
			var looper = CurrentLooper ?? throw new InvalidOperationException ("the app is not running");
			if (looper.IsCurrent) {
				action ();
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim ()) {
				looper.Post (() => {
					try {
						action ();
					} catch (Exception e) {
						error = e;
					} finally {
						done.Set ();
					}
				});
				if (!done.Wait (TimeSpan.FromSeconds (30)))
					throw new TimeoutException ("the UI thread did not answer in 30 s");
			}
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (error).Throw ();
		}

		internal static void Post (Action action) => CurrentLooper?.Post (action);

		/// <summary>"raw/pnreceive" for Resource.Raw.pnreceive; the number itself when it is no resource of the app.</summary>
		public static string ResourceName (int id)
		{
			return names.TryGetValue (id, out string name) ? name : id.ToString ();
		}

		/// <summary>The value of Resource.Id.x for "id/x"; 0 when there is none.</summary>
		public static int ResourceId (string name)
		{
			return ids.TryGetValue (name, out int id) ? id : 0;
		}

		internal static XElement ResourceXml (int id)
		{
			return XDocument.Load (Path.Combine (resourcesDir, ResourceName (id) + ".xml")).Root;
		}

		internal static string Describe (Exception e)
		{
			while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
				e = e.InnerException;
			string where = e.StackTrace?.Split ('\n') [0].Trim ();
			return e.GetType ().Name + ": " + e.Message + (string.IsNullOrEmpty (where) ? "" : " (" + where + ")");
		}

		// Activities

		internal static void StartActivity (Context from, Intent intent, int requestCode)
		{
			// An intent naming no component is only recorded here and starts nothing, unlike
			// Android, which resolves an implicit intent to a matching activity; a caller asking
			// for a result is kept as PendingResult rather than answered.
			if (intent.Component == null) {
				Record ("intent: " + intent);
				if (requestCode >= 0 && from is Activity activity) {
					PendingResult = activity;
					PendingRequestCode = requestCode;
				}
				return;
			}
			Post (() => Launch (intent));
		}

		static Type AppType (Type type)
		{
			// A component named by an earlier process of the app (a notification's intent) is the same class in this one.
			return type.Assembly == App ? type : App.GetType (type.FullName, true);
		}

		static void Launch (Intent intent)
		{
			var type = AppType (intent.Component);
			var activity = (Activity) Activator.CreateInstance (type, true);
			activity.Intent = intent;
			activity.Title = type.GetCustomAttribute<ActivityAttribute> ()?.Label ?? type.Name;
			var previous = Top;
			stack.Add (activity);
			activity.PerformCreate ();
			activity.PerformStart ();
			activity.CreateOptionsMenu ();
			if (previous != null && stack.Contains (previous)) {
				previous.PerformStop ();
				if (previous.GetType ().GetCustomAttribute<ActivityAttribute> ()?.NoHistory == true)
					Remove (previous);
			}
		}

		internal static void Finish (Activity activity)
		{
			int index = stack.IndexOf (activity);
			if (index < 0)
				return;
			bool wasTop = index == stack.Count - 1;
			Remove (activity);
			if (wasTop)
				Top?.PerformStart ();
		}

		static void Remove (Activity activity)
		{
			activity.PerformStop ();
			stack.Remove (activity);
			activity.IsFinishing = true;
			activity.dialogs.Clear ();
			activity.PerformDestroy ();
			// As on Android, a receiver the activity left registered is reported and dropped.
			lock (receivers)
				if (receivers.RemoveAll (r => r.owner == activity) > 0)
					Record ("leaked IntentReceiver: " + activity.GetType ().Name + " did not unregister its receivers");
			if (PendingResult == activity)
				PendingResult = null;
		}

		// Broadcasts and services

		internal static void RegisterReceiver (Context owner, BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (receivers)
				receivers.Add ((owner, receiver, filter));
		}

		internal static void UnregisterReceiver (BroadcastReceiver receiver)
		{
			lock (receivers)
				if (receivers.RemoveAll (r => r.receiver == receiver) == 0)
					throw new ArgumentException ("Receiver not registered: " + receiver.GetType ().Name);
		}

		internal static void SendBroadcast (Context from, Intent intent)
		{
			if (from.looper != CurrentLooper)
				return;
			(Context owner, BroadcastReceiver receiver, IntentFilter filter)[] all;
			lock (receivers)
				all = receivers.ToArray ();
			// Receivers are matched on the action alone, whereas Android's IntentFilter also
			// checks categories and data; only receivers registered at run time are reached, while
			// Android also delivers to receivers declared in the manifest.
			foreach (var r in all)
				if (r.filter.actions.Contains (intent.Action))
					Post (() => r.receiver.OnReceive (r.owner, intent));
		}

		internal static void StartService (Intent intent)
		{
			var type = AppType (intent.Component);
			Record ("service started: " + type.Name);
			// Only an IntentService is run here, with HandleIntent on a pool thread; any other
			// service class is created and recorded but gets no lifecycle calls, unlike Android,
			// which calls OnCreate and OnStartCommand on a started service.
			if (Activator.CreateInstance (type, true) is IntentService service)
				ThreadPool.QueueUserWorkItem (o => {
					try {
						service.HandleIntent (intent);
					} catch (Exception e) {
						Record ("exception: " + Describe (e));
					}
				});
		}

		internal static ISharedPreferences Preferences (string name)
		{
			lock (preferences) {
				if (!preferences.TryGetValue (name, out var prefs))
					preferences [name] = prefs = new SharedPreferences (Path.Combine (DataDir, "shared_prefs", name + ".xml"));
				return prefs;
			}
		}

		// Layouts

		internal static View Inflate (Context context, int layout, ViewGroup root, bool attachToRoot)
		{
			var view = Build (context, ResourceXml (layout));
			// A root given without attaching is ignored here, whereas Android uses it to build the
			// inflated view's layout params.
			if (root != null && attachToRoot) {
				root.AddView (view);
				return root;
			}
			return view;
		}

		/// <summary>
		/// Layouts are read here from plain XML files under Resources, whereas Android inflates
		/// compiled binary XML; include and merge tags get no special handling, so every element
		/// must name a View class or inflation throws.
		/// </summary>
		static View Build (Context context, XElement element)
		{
			var view = (View) Activator.CreateInstance (ViewType (element.Name.LocalName), context, new XmlAttributes (element));
			string id = Attribute (element, "id");
			if (id != null) {
				view.idName = id.Substring (id.IndexOf ('/') + 1);
				view.Id = ResourceId ("id/" + view.idName);
			}
			if (view is Android.Widget.TextView text) {
				text.Hint = Attribute (element, "hint");
				if (Attribute (element, "text") != null)
					text.Text = Attribute (element, "text");
			}
			if (view is Android.Widget.CompoundButton button)
				button.Checked = Attribute (element, "checked") == "true";
			string visibility = Attribute (element, "visibility");
			if (visibility == "gone")
				view.Visibility = ViewStates.Gone;
			else if (visibility == "invisible")
				view.Visibility = ViewStates.Invisible;
			if (view is ViewGroup group)
				foreach (var child in element.Elements ())
					group.AddView (Build (context, child));
			return view;
		}

		static Type ViewType (string name)
		{
			Type type = null;
			if (name.Contains ('.')) {
				type = App.GetType (name) ?? typeof (View).Assembly.GetType (name);
			} else {
				foreach (string ns in new [] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
					type = type ?? typeof (View).Assembly.GetType (ns + name);
			}
			if (type == null || !typeof (View).IsAssignableFrom (type))
				throw new InvalidOperationException ("Binary XML: Error inflating class " + name);
			return type;
		}

		internal static string Attribute (XElement element, string name)
		{
			return (string) element.Attribute (AndroidNs + name);
		}

		sealed class XmlAttributes : Android.Util.IAttributeSet
		{
			readonly XElement element;

			public XmlAttributes (XElement element)
			{
				this.element = element;
			}

			public string GetAttributeValue (string namespaceURI, string name)
			{
				return (string) element.Attribute (XName.Get (name, namespaceURI ?? ""));
			}
		}

		/// <summary>The UI thread: runs what is posted to it, one at a time, until the process ends.</summary>
		internal sealed class Looper
		{
			readonly BlockingCollection<Action> queue = new BlockingCollection<Action> ();
			readonly Thread thread;
			int pending;
			volatile bool quit;

			public Looper ()
			{
				thread = new Thread (Loop) { IsBackground = true, Name = "main" };
				thread.Start ();
			}

			public bool IsCurrent => Thread.CurrentThread == thread;

			public bool Idle => Volatile.Read (ref pending) == 0;

			public void Post (Action action)
			{
				Interlocked.Increment (ref pending);
				try {
					queue.Add (action);
				} catch (InvalidOperationException) {
					Interlocked.Decrement (ref pending);
				}
			}

			public void Quit ()
			{
				quit = true;
				queue.CompleteAdding ();
			}

			void Loop ()
			{
				foreach (var action in queue.GetConsumingEnumerable ()) {
					try {
						if (!quit)
							action ();
					} catch (Exception e) {
						Record ("exception: " + Describe (e));
					} finally {
						Interlocked.Decrement (ref pending);
					}
				}
			}
		}
	}
}
