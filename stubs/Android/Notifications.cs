// Stand-in of Android.App's Notification, NotificationManager and PendingIntent, and of Android.Support.V4.App's NotificationCompat.
using System.Collections.Generic;

namespace Android.App
{
	public class Notification : Java.Lang.Object
	{
		public string ContentTitle { get; set; }
		public string ContentText { get; set; }
		public int SmallIcon { get; set; }
		public Android.Graphics.Bitmap LargeIcon { get; set; }
		public Android.Net.Uri Sound { get; set; }
		public PendingIntent ContentIntent { get; set; }
		public int Priority { get; set; }
		public bool AutoCancel { get; set; }

		internal Notification Copy () => (Notification) MemberwiseClone ();
	}

	/// <summary>The notifications the device shows, in the order they were first posted.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		static readonly List<KeyValuePair<int, Notification>> shown = new List<KeyValuePair<int, Notification>> ();

		public static IReadOnlyList<KeyValuePair<int, Notification>> Shown {
			get {
				lock (shown)
					return shown.ToArray ();
			}
		}

		public static void Clear ()
		{
			lock (shown)
				shown.Clear ();
		}

		internal static void Remove (System.Predicate<Notification> match)
		{
			lock (shown)
				shown.RemoveAll (p => match (p.Value));
		}

		// Replaces a shown notification with the same id; its sound is recorded as played.
		public void Notify (int id, Notification notification)
		{
			if (notification == null)
				throw new System.ArgumentNullException (nameof (notification));
			lock (shown) {
				int index = shown.FindIndex (p => p.Key == id);
				var entry = new KeyValuePair<int, Notification> (id, notification);
				if (index == -1)
					shown.Add (entry);
				else
					shown [index] = entry;
			}
			var sound = notification.Sound;
			if (sound != null && sound.ToString () != "") {
				string name = sound.ToString ();
				if (sound.Scheme == "android.resource" && int.TryParse (sound.LastPathSegment, out int resId))
					name = ActivityThread.ResourceName (resId);
				ActivityThread.Record ("sound played: " + name);
			}
		}

		public void CancelAll ()
		{
			Clear ();
		}
	}

	public enum PendingIntentFlags
	{
		CancelCurrent = 0x10000000,
	}

	public class PendingIntent : Java.Lang.Object
	{
		readonly Android.Content.Context context;

		PendingIntent (Android.Content.Context context, Android.Content.Intent intent)
		{
			this.context = context;
			Intent = intent;
		}

		public Android.Content.Intent Intent { get; }

		public static PendingIntent GetActivity (Android.Content.Context context, int requestCode, Android.Content.Intent intent, PendingIntentFlags flags)
		{
			// The request code and flags are ignored, so CancelCurrent cancels nothing and each
			// call gives a distinct object, unlike Android, where equal intents with the same
			// request code share one PendingIntent.
			return new PendingIntent (context, intent);
		}

		// As a tap on the notification: an AutoCancel notification that holds this intent goes away, then the activity starts.
		public void Send ()
		{
			NotificationManager.Remove (n => n.ContentIntent == this && n.AutoCancel);
			context.StartActivity (Intent);
		}
	}
}

namespace Android.Support.V4.App
{
	using Android.App;

	public class NotificationCompat
	{
		public const int DefaultVibrate = 2;
		public const int VisibilityPublic = 1;
		public const int PriorityHigh = 1;
		public const int PriorityMax = 2;
		public const string CategoryMessage = "msg";

		public class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification ();

			public Builder (Android.Content.Context context)
			{
			}

			public Builder SetContentTitle (string title)
			{
				notification.ContentTitle = title;
				return this;
			}

			public Builder SetContentText (string text)
			{
				notification.ContentText = text;
				return this;
			}

			public Builder SetSmallIcon (int icon)
			{
				notification.SmallIcon = icon;
				return this;
			}

			public Builder SetLargeIcon (Android.Graphics.Bitmap icon)
			{
				notification.LargeIcon = icon;
				return this;
			}

			public Builder SetContentIntent (PendingIntent intent)
			{
				notification.ContentIntent = intent;
				return this;
			}

			public Builder SetAutoCancel (bool autoCancel)
			{
				notification.AutoCancel = autoCancel;
				return this;
			}

			public Builder SetPriority (int priority)
			{
				notification.Priority = priority;
				return this;
			}

			public Builder SetSound (Android.Net.Uri sound)
			{
				notification.Sound = sound;
				return this;
			}

			// The device neither vibrates nor has a lock screen nor expands notifications: these change nothing it shows.
			public Builder SetDefaults (int defaults) => this;

			public Builder SetVisibility (int visibility) => this;

			public Builder SetCategory (string category) => this;

			public Builder SetStyle (BigTextStyle style) => this;

			public Notification Build () => notification.Copy ();
		}

		public class BigTextStyle : Java.Lang.Object
		{
			public BigTextStyle BigText (string text) => this;
		}
	}

	public class TaskStackBuilder
	{
	}
}
