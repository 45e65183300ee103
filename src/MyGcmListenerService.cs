/*
 * Receives push messages, shows each as a system notification and asks GlobalClass to fetch the
 * message and refresh the list. The bundle's string fields are parsed in order. The urgent and
 * reply flags then choose the notification's priority and sound. If a cached picture exists for a
 * user whose display name matches the sender name, it becomes the large icon. The message id
 * serves as both the notification id and the PendingIntent request code, so a later push with the
 * same id replaces the earlier notification.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Util;
using Android.Support.V4.App;
using TaskStackBuilder = Android.Support.V4.App.TaskStackBuilder;
using Android.Gms.Gcm;
using Android.Preferences;

using Java.Net;
using Java.IO;
using System.IO;

namespace BraleLio
{
	[Service(Exported = false), IntentFilter(new[] { "com.google.android.c2dm.intent.RECEIVE" })]
	public class MyGcmListenerService : GcmListenerService
	{
		public override void OnMessageReceived(string from, Bundle data)
		{
			string from_client = "";
			bool urgent = false;
			bool reply = false;
			string messageFromJson = "";
			Int64 msgId = 0;

			// Fields are parsed in order. A value that fails to convert stops the rest from being
			// read, leaving them at the defaults above.
			try{
				messageFromJson = data.GetString("message");
				from_client = data.GetString("fromName");
				msgId = Convert.ToInt64 (data.GetString ("msgId"));
				urgent = Convert.ToBoolean (data.GetString ("urgent"));
				reply = Convert.ToBoolean (data.GetString ("reply"));
			}
			catch
			{
			}

			// The notification is shown before the GlobalClass fetches run.
			DisplayNotification(from_client, messageFromJson, msgId, urgent, reply);
			GlobalClass.GetPrireLix (msgId, true);
			GlobalClass.GetBraleLio (true);
		}

		void DisplayNotification(string title, string desc, Int64 msgId, bool urgent, bool reply)
		{
			var intent = new Intent(this, typeof(Login));
			intent.PutExtra ("c2dm_msgId", msgId);
			// CancelCurrent with a request code of msgId gives each message its own intent, so
			// tapping opens Login with that message's c2dm_msgId.
			PendingIntent pendingIntent = PendingIntent.GetActivity(this, Convert.ToInt32(msgId), intent,
				PendingIntentFlags.CancelCurrent);

			var notificationBuilder = new NotificationCompat.Builder(this)
				.SetContentTitle(title)
				.SetContentText(desc)
				.SetSmallIcon(Resource.Drawable.ic_stat_ic_notification)
				.SetContentIntent(pendingIntent)
				.SetAutoCancel(true)
				.SetDefaults(NotificationCompat.DefaultVibrate);

			NotificationCompat.BigTextStyle bigTextStyle = new NotificationCompat.BigTextStyle();
			bigTextStyle.BigText (desc);
			notificationBuilder.SetStyle(bigTextStyle);

			// Urgent messages get maximum priority and ordinary messages high priority. Replies
			// that are not urgent keep the builder's default.
			if (urgent)
				notificationBuilder.SetPriority(NotificationCompat.PriorityMax);
			else if (!reply)
				notificationBuilder.SetPriority(NotificationCompat.PriorityHigh);

			// set for lock screen
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				notificationBuilder.SetVisibility(NotificationCompat.VisibilityPublic);
				notificationBuilder.SetCategory(NotificationCompat.CategoryMessage);
			}

			// notification sound
			ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(this);
			bool regularSound = preferences.GetBoolean("playSoundRegular", true);
			bool replySound = preferences.GetBoolean("playSoundReply", true);
			bool urgentSound = preferences.GetBoolean("playSoundUrgent", true);

			string uriBase = "android.resource://" + this.PackageName + "/";
			// Reply is checked before urgent, so an urgent reply plays the reply sound. Each sound
			// plays only if its preference is on, and each preference defaults to on.
			if (reply)
			{
				if (replySound)
				{
				uriBase += Resource.Raw.reply_beep;
				notificationBuilder.SetSound(Android.Net.Uri.Parse(uriBase));
				}
			}
			else if (urgent)
			{
				if (urgentSound)
				{
					uriBase += Resource.Raw.urgent_beep;
					notificationBuilder.SetSound(Android.Net.Uri.Parse(uriBase));
				}
			}
			else
			{
				if (regularSound)
				{
				uriBase += Resource.Raw.normal_beep;
				notificationBuilder.SetSound(Android.Net.Uri.Parse(uriBase));
				}
			}

			// adding pictures
			try
			{
				// The first user whose displayName equals the sender name ends the search, even if
				// that user has no image or no cached file.
				if (!GlobalClass.noPhotos)
				{
					for (int i = 0; i < GlobalClass.users.Length; i++)
					{
						if (GlobalClass.users [i].displayName == title)
						{
							if (GlobalClass.users [i].imageHash != "")
							{
								String imageFile = System.IO.Path.Combine(GlobalClass.cacheDir, GlobalClass.users[i].imageHash);

								Java.IO.File file = new Java.IO.File(imageFile);
								if (file.Exists())
								{
									notificationBuilder.SetLargeIcon (BitmapFactory.DecodeFile(imageFile));
								}
							}
							break;
						}
					}
				}
			}
			catch
			{
			}

			// Get an instance of the NotificationManager service
			var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
			var notification = notificationBuilder.Build();
			// The id comes from msgId, so each message gets its own notification slot.
			notificationManager.Notify(Convert.ToInt32(msgId), notification);
		}
	}
}
