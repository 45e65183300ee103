/*
 * Asks for a future date and time, prefilled one hour ahead, then either sends a new PrireLix
 * scheduled for that moment or asks the screen that opened it to re-send an existing message
 * later. SaveClick validates the input and picks the path by whether the intent carries a toUsers
 * array. With it, DoSendLater builds the note from the extras on the UI thread, and a pool thread
 * uploads each attachment, posts the note and reports back on the UI thread. Without it, DoReSend
 * leaves the delay in GlobalClass.reSendMinutes and broadcasts an action named after the message
 * id. A logout broadcast finishes the activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Xamarin.ActionbarSherlockBinding.App;
using Newtonsoft.Json;
using BraleLio.JSON;

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]
	public class SendLater : SherlockActivity
	{
		EditText txtSendLaterDate;
		EditText txtSendLaterTime;
		ProgressDialog loadDialog;
		LogoutReceiver logoutReceiver;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.SendLater);

			txtSendLaterDate = FindViewById<EditText> (Resource.Id.txtSendLaterDate);
			txtSendLaterTime = FindViewById<EditText> (Resource.Id.txtSendLaterTime);

			// Written in the exact formats SaveClick parses, so an untouched form passes
			// validation as long as the hour has not gone by.
			DateTime later = DateTime.Now.AddHours (1);
			txtSendLaterDate.Text = later.ToString ("yyyy-MM-dd", CultureInfo.InvariantCulture);
			txtSendLaterTime.Text = later.ToString ("HH:mm", CultureInfo.InvariantCulture);

			Button btnSendLaterSave = FindViewById<Button> (Resource.Id.btnSendLaterSave);
			btnSendLaterSave.Click += delegate {
				SaveClick ();
			};

			Title = " Send Later";
			SupportActionBar.SetHomeButtonEnabled (true);
			SupportActionBar.SetIcon (Resource.Drawable.ic_launcher);

			IntentFilter filter = new IntentFilter ("ACTION_LOGOUT");
			logoutReceiver = new LogoutReceiver (this);
			this.RegisterReceiver (logoutReceiver, filter);
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			if (!GlobalClass.loginComplete) {
				this.StartActivity (typeof (Login));
				this.Finish ();
			}
		}

		protected override void OnDestroy ()
		{
			this.UnregisterReceiver (logoutReceiver);
			base.OnDestroy ();
		}

		public override bool OnOptionsItemSelected (Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
		{
			switch (item.ItemId) {
			case Android.Resource.Id.Home:
				Finish ();
				return true;

			default:
				return base.OnOptionsItemSelected (item);
			}
		}

		void SaveClick ()
		{
			DateTime sendDate;

			// After trimming, the two fields must match yyyy-MM-dd HH:mm exactly, so a time of
			// 9:05 fails where 09:05 passes; a moment not later than now is rejected too.
			if (!DateTime.TryParseExact (txtSendLaterDate.Text.Trim () + " " + txtSendLaterTime.Text.Trim (), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out sendDate) || sendDate <= DateTime.Now) {
				GlobalClass.MsgBox ("Please enter a valid date and time.", this);
				return;
			}

			long[] toUsers = Intent.GetLongArrayExtra ("toUsers");

			if (toUsers != null) {
				DoSendLater (toUsers, sendDate);
			} else {
				DoReSend (sendDate);
			}
		}

		// Re-send of a PrireLix (PrireLixDisplay) or of the selected BraleLio (FolderDisplay)
		void DoReSend (DateTime sendDate)
		{
			// A missing msgId reads as 0, giving ACTION_RESEND_0; -1 means the message is named by
			// its randId extra instead, whose text then forms the action.
			long msgId = Intent.GetLongExtra ("msgId", 0);
			string id = msgId.ToString ();

			if (msgId == -1)
				id = Intent.GetDoubleExtra ("randId", 0).ToString ();

			// Rounded up and kept at 1 or more: 90.2 minutes ahead gives 91, and a moment that
			// passed while the form was open gives 1.
			int minutes = (int)Math.Ceiling ((sendDate - DateTime.Now).TotalMinutes);
			if (minutes < 1)
				minutes = 1;

			// The delay travels through GlobalClass, not the broadcast, so whatever receives
			// ACTION_RESEND_ has to read it from there.
			GlobalClass.reSendMinutes = minutes;

			Intent intent = new Intent ();
			intent.SetAction ("ACTION_RESEND_" + id);
			this.SendBroadcast (intent);

			Finish ();
		}

		// New PrireLix from Compose_Msg
		void DoSendLater (long[] toUsers, DateTime sendDate)
		{
			ShowLoading ("Sending PrireLix...");

			PrireLix note = new PrireLix ();

			foreach (long userId in toUsers) {
				note.toUsers.Add (userId);
			}

			string subject = Intent.GetStringExtra ("subject");
			string plainText = Intent.GetStringExtra ("plainText");

			note.subject = subject != null ? subject : "";
			// Flags go out as bool text, "True" or "False".
			note.urgent = Intent.GetBooleanExtra ("urgent", false).ToString ();
			note.mustReply = Intent.GetBooleanExtra ("mustReply", false).ToString ();
			note.noReply = Intent.GetBooleanExtra ("noReply", false).ToString ();
			note.confidential = Intent.GetBooleanExtra ("confidential", false).ToString ();
			note.plainText = plainText != null ? plainText : "";
			// Seconds are always :00 because the parsed input has none.
			note.sendDate = sendDate.ToString ("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

			// Include Command Queue

			note.cmdQueue = "true";

			// A copy made on the UI thread, so the worker walks its own list.
			List<Attachment> attachments = new List<Attachment> ();
			if (GlobalClass.tempAttachments != null)
				attachments.AddRange (GlobalClass.tempAttachments);

			ThreadPool.QueueUserWorkItem (o => DoSendLaterT (note, attachments));
		}

		void DoSendLaterT (PrireLix note, List<Attachment> attachments)
		{
			try {
				// Send the attachments first

				foreach (Attachment zAttachment in attachments) {
					CustomWebClient client = new CustomWebClient (GlobalClass.cookieContainer);
					client.Headers.Add ("Content-Type", "binary/octet-stream");

					byte[] result = client.UploadFile (new System.Uri (GlobalClass.apiUrl + "attachmentUpload"), "POST", zAttachment.savedAs);

					Status uploadStatus = JsonConvert.DeserializeObject<Status> (System.Text.Encoding.UTF8.GetString (result));

					// The first failed upload ends the send: the note is not posted and the
					// server's message is shown.
					if (uploadStatus.status != "OK") {
						RunOnUiThread (() => {
							HideLoading ();
							GlobalClass.MsgBox (uploadStatus.message, this);
						});
						return;
					}

					zAttachment.hash = uploadStatus.hash;

					BraleLio.JSON.Attachment tAttachment = new BraleLio.JSON.Attachment ();
					tAttachment.id = "0"; // No ID yet
					tAttachment.name = zAttachment.name;
					tAttachment.hash = zAttachment.hash;
					note.attachments.Add (tAttachment);
				}

				string json = JsonConvert.SerializeObject (note);

				string[] keys = { "j" };
				string[] values = { json };

				string source = GlobalClass.PostPageRequest (GlobalClass.apiUrl + "sendPrireLix.php", keys, values);

				// A response that deserializes to null, such as an empty one, is replaced by
				// NoResponseStatus.
				Status status = JsonConvert.DeserializeObject<Status> (source) ?? GlobalClass.NoResponseStatus ();

				RunOnUiThread (() => {
					HideLoading ();

					// Success needs OK and an id above zero; any status other than ERR just closes
					// the dialog and leaves the form open.
					if (status.status == "OK" && Convert.ToInt64 (status.id) > 0) {
						// Close Compose_Msg and Compose

						Intent intent = new Intent ();
						// Compose's receiver finishes it on this action.
						intent.SetAction ("ACTION_SENT");
						this.SendBroadcast (intent);

						StartActivity (typeof (FoldersList));
						Finish ();
					} else if (status.status == "ERR") {
						GlobalClass.MsgBox (status.message, this);
					}
				});
			} catch (Exception err) {
				RunOnUiThread (() => {
					HideLoading ();
					GlobalClass.MsgBox ("SendLater Error - " + err.Message, this);
				});
			}
		}

		void ShowLoading (string text)
		{
			loadDialog = new ProgressDialog (this);
			loadDialog.SetMessage (text);
			// Cancelable, so the user can dismiss the dialog while the worker keeps going.
			loadDialog.SetCancelable (true);
			loadDialog.Indeterminate = true;

			loadDialog.Show ();
		}

		void HideLoading ()
		{
			if (loadDialog != null)
				loadDialog.Dismiss ();
		}

		private class LogoutReceiver : BroadcastReceiver
		{
			public LogoutReceiver (SendLater _activity)
			{
				activity = _activity;
			}
			SendLater activity;
			public override void OnReceive (Context context, Intent intent)
			{
				activity.Finish ();
			}
		}
	}
}
