// Stand-in of Android.App from Mono.Android: activities, services, dialogs, the action bar and the attributes the app declares.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public class Activity : ContextWrapper
	{
		internal readonly List<Dialog> dialogs = new List<Dialog> ();
		internal View content;
		internal View focus;
		internal Xamarin.ActionbarSherlockBinding.Views.MenuBuilder menu;
		readonly List<Android.Database.ICursor> managedCursors = new List<Android.Database.ICursor> ();
		bool started;

		public Intent Intent { get; set; }

		public string Title { get; set; }

		public bool IsFinishing { get; internal set; }

		public ScreenOrientation RequestedOrientation { get; set; }

		public ActionBar ActionBar { get; } = new ActionBar ();

		public LayoutInflater LayoutInflater => LayoutInflater.From (this);

		protected virtual void OnCreate (Bundle savedInstanceState)
		{
		}

		protected virtual void OnStart ()
		{
		}

		protected virtual void OnStop ()
		{
		}

		protected virtual void OnDestroy ()
		{
		}

		protected virtual void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnBackPressed ()
		{
			Finish ();
		}

		public virtual bool OnSearchRequested ()
		{
			// Android's default starts the search UI and returns true; this stub starts nothing
			// and returns false.
			return false;
		}

		public void SetContentView (int layoutResID)
		{
			content = LayoutInflater.Inflate (layoutResID, null);
		}

		public View FindViewById (int id)
		{
			return content?.FindViewById (id);
		}

		public T FindViewById<T> (int id) where T : View
		{
			return FindViewById (id) as T;
		}

		// As on Android the activity goes once the UI thread is done with what it runs now.
		public void Finish ()
		{
			looper?.Post (() => ActivityThread.Finish (this));
		}

		public void RunOnUiThread (Action action)
		{
			if (looper == null || looper.IsCurrent)
				action ();
			else
				looper.Post (action);
		}

		public void StartActivityForResult (Intent intent, int requestCode)
		{
			ActivityThread.StartActivity (this, intent, requestCode);
		}

		public void InvalidateOptionsMenu ()
		{
			RunOnUiThread (CreateOptionsMenu);
		}

		/// <summary>
		/// Android sets the enter and exit animations for the next transition; this stub keeps
		/// neither.
		/// </summary>
		public void OverridePendingTransition (int enterAnim, int exitAnim)
		{
		}

		public Android.Database.ICursor ManagedQuery (Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			var cursor = ContentResolver.Query (uri, projection, selection, selectionArgs, sortOrder);
			managedCursors.Add (cursor);
			return cursor;
		}

		internal virtual void CreateOptionsMenu ()
		{
		}

		/// <summary>
		/// The saved state is always null, so each activity is created as if new, whereas Android
		/// passes the saved bundle when it recreates one.
		/// </summary>
		internal void PerformCreate () => OnCreate (null);

		internal void PerformActivityResult (int requestCode, Result resultCode, Intent data) => OnActivityResult (requestCode, resultCode, data);

		internal void PerformStart ()
		{
			if (!started) {
				started = true;
				// As on Android, the activity's managed cursors are requeried when it starts again.
				foreach (var cursor in managedCursors)
					if (!cursor.Requery ())
						throw new InvalidOperationException ("trying to requery an already closed cursor");
				OnStart ();
			}
		}

		internal void PerformStop ()
		{
			if (started) {
				started = false;
				OnStop ();
			}
		}

		/// <summary>
		/// Managed cursors are not closed here, whereas Android closes them when the activity is
		/// destroyed.
		/// </summary>
		internal void PerformDestroy () => OnDestroy ();
	}

	public class Application : ContextWrapper
	{
	}

	public class Service : ContextWrapper
	{
		public Service ()
		{
		}
	}

	public abstract class IntentService : Service
	{
		/// <summary>
		/// Android uses the name for the worker thread; this stub ignores it.
		/// </summary>
		protected IntentService (string name)
		{
		}

		protected abstract void OnHandleIntent (Intent intent);

		internal void HandleIntent (Intent intent) => OnHandleIntent (intent);
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1,
	}

	public class ActionBar : Java.Lang.Object
	{
		internal Android.Graphics.Drawables.Drawable background;

		/// <summary>
		/// This and SetIcon keep nothing, unlike Android's action bar, which changes the home
		/// button and the icon.
		/// </summary>
		public void SetHomeButtonEnabled (bool enabled)
		{
		}

		public void SetIcon (int resId)
		{
		}

		public void SetBackgroundDrawable (Android.Graphics.Drawables.Drawable d)
		{
			background = d;
		}
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs (int which)
		{
			Which = which;
		}

		public int Which { get; }
	}

	/// <summary>Shown over its activity while that activity is on top; the device lists the open ones.</summary>
	public class Dialog : Java.Lang.Object
	{
		readonly Context context;
		internal bool cancelable = true;

		public Dialog (Context context)
		{
			this.context = context;
		}

		public void SetCancelable (bool flag)
		{
			cancelable = flag;
		}

		public virtual void Show ()
		{
			if (context is Activity a && !a.IsFinishing && !a.dialogs.Contains (this))
				a.dialogs.Add (this);
		}

		public void Dismiss ()
		{
			if (context is Activity a)
				a.dialogs.Remove (this);
		}
	}

	public class AlertDialog : Dialog
	{
		internal string title, message, positive, negative;
		internal string[] items;
		internal View view;
		internal EventHandler<DialogClickEventArgs> itemHandler, positiveHandler, negativeHandler;

		protected internal AlertDialog (Context context) : base (context)
		{
		}

		public void SetMessage (string message) => this.message = message;

		public void SetButton (string text, EventHandler<DialogClickEventArgs> handler)
		{
			positive = text;
			positiveHandler = handler;
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;

			public Builder (Context context)
			{
				dialog = new AlertDialog (context);
			}

			public Builder SetTitle (string title)
			{
				dialog.title = title;
				return this;
			}

			public Builder SetMessage (string message)
			{
				dialog.message = message;
				return this;
			}

			public Builder SetItems (string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.items = items;
				dialog.itemHandler = handler;
				return this;
			}

			public Builder SetView (View view)
			{
				dialog.view = view;
				return this;
			}

			public Builder SetPositiveButton (string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.SetButton (text, handler);
				return this;
			}

			public Builder SetNegativeButton (string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.negative = text;
				dialog.negativeHandler = handler;
				return this;
			}

			/// <summary>
			/// Each call gives back the same dialog, whereas Android's Builder builds a new one on
			/// every Create.
			/// </summary>
			public AlertDialog Create () => dialog;

			public AlertDialog Show ()
			{
				dialog.Show ();
				return dialog;
			}
		}
	}

	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog (Context context) : base (context)
		{
		}

		public bool Indeterminate { get; set; }

		// It mostly goes before the device prints a screen, so it is recorded too.
		public override void Show ()
		{
			ActivityThread.Record ("progress: " + message);
			base.Show ();
		}
	}

	[AttributeUsage (AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
	}

	[AttributeUsage (AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
	}

	[AttributeUsage (AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute (string[] actions)
		{
			Actions = actions;
		}

		public string[] Actions { get; }
	}
}

namespace Android
{
	public static class Resource
	{
		public static class Id
		{
			public const int Home = 16908332;
		}
	}
}
