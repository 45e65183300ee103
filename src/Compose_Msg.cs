/*
 * Provides the screen for composing a message to the user ids passed in the starting intent, with
 * a subject, a body, four flag checkboxes, quick-message insertion and file attachments. Sending
 * first shows a progress dialog and uploads each attachment in turn on a thread-pool thread. Each
 * upload records the returned hash and chains to the next one, and the field cFileIndex tracks
 * which attachment is current. When every upload is done, the message is serialized to JSON and
 * posted. If the server reports success, the activity broadcasts ACTION_SENT, opens FoldersList
 * and finishes, and every result reaches the UI through RunOnUiThread. Send later instead hands
 * all fields to the SendLater activity, with the attachments passed through a static list on
 * GlobalClass. FolderClass is a separate plain holder for a folder's name, id, unread count and
 * selection state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Android.Webkit;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net;
using Xamarin.ActionbarSherlockBinding.App;
using Android.Support.V4.App;
using Android.Net;
using BraleLio.JSON;

namespace BraleLio
{
    [Activity(Label = "BraleLio", Icon = "@drawable/androidicon")]			
    public class Compose_Msg : SherlockActivity
    {
        /// <summary>
        /// Request code passed to StartActivityForResult in OpenGallery, so that OnActivityResult
        /// only handles the result of its own file picker.
        /// </summary>
        public static readonly int pickImageId = 1000;
        /// <summary>
        /// Recipient ids read from the "toUsers" extra; they are copied into the outgoing message
        /// and also forwarded unchanged to SendLater.
        /// </summary>
        private long[] toUsers;
        private CheckBox chkUrgent;
        private CheckBox chkMustReply;
        private CheckBox chkNoReply;
        private CheckBox chkConfidential;
        private EditText txtSubject;
        private EditText txtMsg;
        private ListView lstAttachments;
        private ProgressDialog loadDialog;
        private AttachmentsListAdapter listAdapter;
        /// <summary>
        /// Replaced by a new client for every attachment upload, so it only ever refers to the most
        /// recent upload.
        /// </summary>
        private CustomWebClient client;
        /// <summary>
        /// Filled in OnActivityResult; the upload callback writes each entry's hash, and
        /// SendPrireLix and DoSendLater both read the list.
        /// </summary>
        public List<Attachment> attachments = new List<Attachment>();
        /// <summary>
        /// Stays at -1 until a send starts; SendNextFile increments it before use, so during an
        /// upload it indexes the attachment in flight and the completion callback uses it to store
        /// that attachment's hash.
        /// </summary>
        private int cFileIndex = -1;
        /// <summary>
        /// Kept in a field so that OnDestroy unregisters the same instance that OnCreate
        /// registered.
        /// </summary>
        private ComposeReceiver composeReceiver;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
                 
            SetContentView(Resource.Layout.Compose_Msg);

            string subject = Intent.GetStringExtra("subject");
            string msgText = Intent.GetStringExtra("msgText");
            toUsers = Intent.GetLongArrayExtra("toUsers");

            Button btnSend = FindViewById<Button>(Resource.Id.btnSend);
            btnSend.Click += delegate
            {
                DoSendPrireLix();
            };

            Button btnSendLater = FindViewById<Button>(Resource.Id.btnSendLater);
            btnSendLater.Click += delegate
            {
                DoSendLater();
            };

            chkUrgent = FindViewById<CheckBox>(Resource.Id.chkUrgent);
            chkMustReply = FindViewById<CheckBox>(Resource.Id.chkMustReply);
            chkNoReply = FindViewById<CheckBox>(Resource.Id.chkNoReply);
            chkConfidential = FindViewById<CheckBox>(Resource.Id.chkConfidential);

            if (GlobalClass.disableMustReply)
				chkMustReply.Visibility = Android.Views.ViewStates.Gone;
            
            // Must reply and no reply are mutually exclusive: checking either one clears the
            // other, while unchecking leaves both alone.
            chkMustReply.Click += delegate
				{
                    if (chkMustReply.Checked && chkNoReply.Checked)
                    {
            			chkNoReply.Checked = false;
            		}
            	};
            
            chkNoReply.Click += delegate
                    {
                        if (chkNoReply.Checked && chkMustReply.Checked)
                        {
                            chkMustReply.Checked = false;
                        }
                    };
            
            txtSubject = FindViewById<EditText>(Resource.Id.txtSubject);
            txtMsg = FindViewById<EditText>(Resource.Id.txtMsg);

            // The subject and body can be prefilled from the starting intent's "subject" and
            // "msgText" extras.
            if (subject != "")
                txtSubject.Text = subject;

            if (msgText != "")
                txtMsg.Text = msgText;

            lstAttachments = FindViewById<ListView>(Resource.Id.lstAttachments);
            listAdapter = new AttachmentsListAdapter(this);
            lstAttachments.Adapter = listAdapter;

            Title = "";

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetIcon(Resource.Drawable.footerlogo);

			// Get Quick Messages

			GlobalClass.GetQuickMessages();

			// Setup broadcast receiver to close this activity from another

			IntentFilter filter = new IntentFilter("ACTION_SENT");
			// A successful send broadcasts ACTION_SENT, so any open compose screen, including this
			// one, finishes on receiving it.
			RegisterReceiver(composeReceiver = new ComposeReceiver(this), filter);
        }

        protected override void OnDestroy()
        {
            UnregisterReceiver(composeReceiver);
            base.OnDestroy();
        }
		
        public override bool OnCreateOptionsMenu(Xamarin.ActionbarSherlockBinding.Views.IMenu menu)
        {
            SupportMenuInflater.Inflate(Resource.Menu.compose_menu, menu);
            
			return true;
        }
		
        public override bool OnOptionsItemSelected(Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.action_sendprirelix:
                    DoSendPrireLix();
                    return true;
                case Resource.Id.action_sendlater:
                    DoSendLater();
                    return true;
                case Resource.Id.action_quickmsg:
                    DisplayQuickMessages();
                    return true;
                case Resource.Id.action_attach:
					OpenGallery();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// Called only after every attachment has uploaded, or directly when there are none. Each
        /// flag is stored as the string form of a bool, "True" or "False", and each attachment goes
        /// out with id "0" and the hash returned by its upload. Any exception is shown to the user
        /// and closes the progress dialog.
        /// </summary>
        public void SendPrireLix()
		{
            try
            {
            	PrireLix note = new PrireLix();

            	foreach (long user in toUsers)
            	{
					note.toUsers.Add(user);
            	}

            	note.subject = txtSubject.Text;
            	note.urgent = chkUrgent.Checked.ToString();
            	note.mustReply = chkMustReply.Checked.ToString();
            	note.noReply = chkNoReply.Checked.ToString();
            	note.confidential = chkConfidential.Checked.ToString();
            	note.plainText = txtMsg.Text;
            
            	foreach (Attachment zAttachment in attachments)
            	{
            		BraleLio.JSON.Attachment tAttachment = new BraleLio.JSON.Attachment();
					tAttachment.id = "0"; // No ID yet
					tAttachment.name = zAttachment.name;
					tAttachment.hash = zAttachment.hash;
					note.attachments.Add(tAttachment);
            	}
				
				// Include Command Queue

				note.cmdQueue = "true";
				 	
            	string JSONStr = JsonConvert.SerializeObject(note);

            	SendPrireLixData(JSONStr);
            }
            catch (Exception ex)
            {
                GlobalClass.MsgBox("SendPrireLix Error - " + ex.Message, this);
                if (loadDialog != null)
                    loadDialog.Dismiss();
            }
		}
		
		private void SendPrireLixData(string json)
		{
			// Runs the post on a pool thread so the network call never blocks the UI thread.
			ThreadPool.QueueUserWorkItem(o => SendPrireLixDataT(json));
		}
        
		private void SendPrireLixDataT(string json)
        {
			// Posts the JSON as the single form field "j" to the sendPrireLix.php endpoint.
			string url = GlobalClass.apiUrl + "sendPrireLix.php";
			
			string[] keys = { "j" };
			string[] values = { json };
			
            string sResponse = GlobalClass.PostPageRequest(url, keys, values);

            // Starts from the no-response status, so an empty, null-deserializing or unparsable
            // reply is still handled without an exception.
            Status jSONStatus = GlobalClass.NoResponseStatus();
            try
            {
                jSONStatus = JsonConvert.DeserializeObject<Status>(sResponse) ?? jSONStatus;
            }
            catch { }

            // The dialog is dismissed whatever the outcome.
            RunOnUiThread(() =>
            {
                if (loadDialog != null)
					loadDialog.Dismiss();
			});

			// Success needs status "OK" and an id that converts to a long greater than zero; for
			// example, id "57" succeeds while id "0" falls through.
			if ((jSONStatus.status == "OK") && (Convert.ToInt64(jSONStatus.id) > 0))
			{
				// Trigger the InBox and Queue ListViews to be closed if they are open
				
				RunOnUiThread(() =>
				              {
					            	// This broadcast is also caught by this activity's own
					            	// ComposeReceiver, which calls Finish as well.
					            	Intent intent = new Intent();
					            	intent.SetAction("ACTION_SENT");
					            	this.SendBroadcast(intent);
					            	
					            	StartActivity(typeof(FoldersList));
					            	Finish();
				              });
				return;
			}

			// Errors

			if (jSONStatus.status == "ERR")
            {
                RunOnUiThread(() =>
                              {
                                GlobalClass.MsgBox(jSONStatus.message, this);
                				if (loadDialog != null)
									loadDialog.Dismiss();
                              });
				return;
			}
        }
        
		/// <summary>
		/// Shared by the send button and the send menu item.
		/// </summary>
		private void DoSendPrireLix()
		{
			ShowLoading("Sending PrireLix...");
			
			// When attachments exist, the chain of SendNextFile calls and upload callbacks ends in
			// SendPrireLix; without attachments, the message goes out at once.
			if (attachments.Count > 0)
			{
				// Send the attachments first
				cFileIndex = -1;
				SendNextFile();
				return;
			}
				
			SendPrireLix();
		}
		
        /// <summary>
        /// Passes the current fields to SendLater and leaves this activity open. The attachment
        /// objects cannot travel as extras, so their references are copied into
        /// GlobalClass.tempAttachments, replacing whatever list was there before.
        /// </summary>
        private void DoSendLater()
        {
            Intent i = new Intent(this, typeof(SendLater));
            i.PutExtra("toUsers", toUsers);
            i.PutExtra("urgent", chkUrgent.Checked);
            i.PutExtra("mustReply", chkMustReply.Checked);
            i.PutExtra("noReply", chkNoReply.Checked);
            i.PutExtra("confidential", chkConfidential.Checked);
            i.PutExtra("subject", txtSubject.Text);
            i.PutExtra("plainText", txtMsg.Text);

            // Pass attachments using GlobalClass

            GlobalClass.tempAttachments = new List<Attachment>();

            foreach (Attachment zAttachment in attachments)
            {
                GlobalClass.tempAttachments.Add(zAttachment);
            }

            this.StartActivity(i);
		}

        /// <summary>
        /// Builds a new dialog on each call and overwrites the field. The dialog is cancelable, so
        /// the user can dismiss it while the send carries on in the background.
        /// </summary>
        private void ShowLoading(string text)
        {
            loadDialog = new ProgressDialog(this);
            loadDialog.SetMessage(text);
            loadDialog.SetCancelable(true);
            loadDialog.Indeterminate = true;
            loadDialog.Show();
        }

		/// <summary>
		/// Reads the list loaded by GlobalClass.GetQuickMessages in OnCreate. Each entry is turned
		/// back into JSON text with ToString and parsed as a QuickItem, and entries with no
		/// messageText are skipped. An exception keeps whatever was collected before it.
		/// </summary>
		private void DisplayQuickMessages()
		{
			List<string> listMessages = new List<string>();
			
			try {
				if ((GlobalClass.getQuickMessages.messages != null) && (GlobalClass.getQuickMessages.messages.Count > 0))
				{
					for (int i = 0; i < GlobalClass.getQuickMessages.messages.Count; i++)
					{
						QuickItem qItem = JsonConvert.DeserializeObject<QuickItem>(GlobalClass.getQuickMessages.messages[i].ToString());

						if (qItem.messageText != null)
								listMessages.Add(qItem.messageText);
					}
				}
			} catch (Exception) {
			}
			
			if (listMessages.Count > 0)
			{
				// JSONArray to []
				
				string[] qMessages = listMessages.ToArray();
				
				// Show the list of messages
				
				AlertDialog.Builder builder = new AlertDialog.Builder(this);
				builder.SetTitle("Select Quick Message");
				
				// args.Which is the index of the tapped row, which matches the position in
				// qMessages.
				builder.SetItems(qMessages, (sender, args) =>
								{
									SetQuickMessage(qMessages[args.Which]);
								});
				
				AlertDialog dialog = builder.Create();
				dialog.Show();
				
				return;
			}
			
			GlobalClass.MsgBox("You currently do not have any Quick Messages setup.", this);
		}

        /// <summary>
        /// Adds a newline separator only when the body already has text; for example, "Hi" plus
        /// "See you" gives "Hi\nSee you".
        /// </summary>
        private void SetQuickMessage(string text)
        {
			if (txtMsg.Text != "")
				txtMsg.Append("\n");

            txtMsg.Append(text);
        }
        
        private void OpenGallery()
        {
            var imageIntent = new Intent();
            // Accepts any MIME type, so the picker offers every kind of file.
            imageIntent.SetType("*/*");
            imageIntent.SetAction(Intent.ActionGetContent);
            this.StartActivityForResult(Intent.CreateChooser(imageIntent, "Select File"), pickImageId);
		}

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
    
            // Ignores results from other request codes, cancelled picks, and results that carry no
            // data.
            if ((requestCode == pickImageId) && (resultCode == Result.Ok) && (data != null))
            {
                try {
                    // Save to array

                    String fileName = "";
                    Android.Net.Uri uri = data.Data;
                    // First tries the MediaStore data column for a file path. When that gives
                    // null, it falls back to the uri's own path and its last segment as the name.
                    String path = GetPathToFile(uri);

                    if (path == null)
                    {
                        path = uri.Path;
                        fileName = uri.LastPathSegment;
                    }
                    else
                    {
                        fileName = Android.Net.Uri.Parse(path).LastPathSegment;
                    }

					// Get the file name - Does it have a . in it? Does it start with http:// or https://

					try {
						// A name without a dot is rejected as not stored locally.
						if (fileName.IndexOf(".") == -1) {
							GlobalClass.MsgBox("The selected file cannot be attached to a PrireLix. It does not appear to be in the local storage on this device.", this);
							return;
						}

						// For a name shorter than seven or eight characters, Substring throws; the
						// empty catch below absorbs this, so the file is still accepted.
						if ((fileName.Substring(0, 7) == "http://") || (fileName.Substring(0,8) == "https://")) {
							GlobalClass.MsgBox("The selected file cannot be attached to a PrireLix. It does not appear to be in the local storage on this device.", this);
							return;
						}
					} catch {	
					}

                    // Create the attachment

                    Console.WriteLine(path);

                    // Check if existing

                    foreach (Attachment zAttachment in attachments)
                    {
                        // Duplicates are matched by name only, and a second pick with the same
                        // name is dropped without any message.
                        if (zAttachment.name == fileName)
                        {
                            return;
                        }
                    }

                    // Add attachment

                    attachments.Add(new Attachment(0, fileName, "", path, false));
                    // Refreshes the list view so the new attachment appears on screen.
                    listAdapter.NotifyDataSetChanged();
                }
                catch (Exception ex)
                {
                    GlobalClass.MsgBox("OnActivityResult Error - " + ex.Message, this);
                }
            }
        }

        /// <summary>
        /// Reads the data column from the first row of a content resolver query. It returns null
        /// when the cursor is null or when any step throws.
        /// </summary>
        private string GetPathToFile(Android.Net.Uri uri)
        {
            string path = null;

            try {
                string[] projection = { MediaStore.MediaColumns.Data };

                using (var cursor = ContentResolver.Query(uri, projection, null, null, null))
                {
                    if (cursor != null)
                    {
                        int columnIndex = cursor.GetColumnIndexOrThrow(MediaStore.MediaColumns.Data);
                        cursor.MoveToFirst();

                        path = cursor.GetString(columnIndex);
                    }
                }
            } catch {
            }

            return path;
        }

        /// <summary>
        /// Advances to the next attachment and sends the message once past the end. With two
        /// attachments, the index goes -1 to 0 (upload), 0 to 1 (upload), then 1 to 2, which is
        /// beyond the last index 1, so SendPrireLix runs.
        /// </summary>
        private void SendNextFile()
		{
            cFileIndex++;

            if (cFileIndex > attachments.Count - 1)
            {
                // Finished
                SendPrireLix();
                return;
            }

			// Else...

            try {
	            // The upload path is read from the attachment's savedAs value at the current
	            // index.
	            ThreadPool.QueueUserWorkItem(o => SendNextFileT(attachments[cFileIndex].savedAs));
            } catch {
            }
		}
        
		/// <summary>
		/// Uploads the raw file as a POST to attachmentUpload, sharing GlobalClass.cookieContainer
		/// so the session cookies go with it. Completion is reported through
		/// client_UploadFileCompleted.
		/// </summary>
		private void SendNextFileT(string path) {
			// Send attachment with "attachmentUpload" - get hash back and put in attachment object

            try
			{
                System.Uri serverUri = new System.Uri(GlobalClass.apiUrl + "attachmentUpload");

				client = new CustomWebClient(GlobalClass.cookieContainer);
				client.UploadFileCompleted += new System.Net.UploadFileCompletedEventHandler(client_UploadFileCompleted);
				client.Headers.Add("Content-Type", "binary/octet-stream");
				client.UploadFileAsync(serverUri, "POST", path);
			}
			catch (Exception err)
			{
                RunOnUiThread(() =>
                              {
                                GlobalClass.MsgBox("SendNextFileT Error - " + err.Message, this);                
                              });
			}
		}

		/// <summary>
		/// A cancelled upload does nothing, so the chain stops and the dialog stays open. A
		/// transfer error or a non-OK server status shows a message and dismisses the dialog. On
		/// OK, the hash is stored and the next upload starts on the UI thread, so cFileIndex and
		/// the list are only touched there.
		/// </summary>
		private void client_UploadFileCompleted(System.Object sender, UploadFileCompletedEventArgs e)
		{
			try {
				if (!e.Cancelled)
				{
					if (e.Error != null)
					{
                        RunOnUiThread(() =>
                                      {
				                        GlobalClass.MsgBox("client_UploadFileCompleted Transfer Error - " + e.Error.Message, this);
									    if (loadDialog != null)
                                            loadDialog.Dismiss();
									  });
									  
						return;
					}

                    String responseString = System.Text.Encoding.UTF8.GetString(e.Result);

					// Parse JSON
					
                    Status status = JsonConvert.DeserializeObject<Status>(responseString);
                    
					if (status.status == "OK")
					{
                        RunOnUiThread(() => {
                            attachments[cFileIndex].hash = status.hash;
                            SendNextFile();

                            return;
                        });
					}
					else
					RunOnUiThread(() => {
						GlobalClass.MsgBox("client_UploadFileCompleted Server Error - " + status.message, this);
						if (loadDialog != null)
							loadDialog.Dismiss();
						return;
					});
				}
			} catch (Exception err) {
                RunOnUiThread(() =>
                              {
                                GlobalClass.MsgBox("client_UploadFileCompleted Error - " + err.Message, this);
                                if (loadDialog != null)
                                    loadDialog.Dismiss();
                              });
			}
		} // private void client_UploadFileCompleted(System.Object sender, UploadFileCompletedEventArgs e)
	    
		/// <summary>
		/// Finishes the owning activity on any intent it receives; OnCreate registers it for
		/// ACTION_SENT only.
		/// </summary>
		private class ComposeReceiver : BroadcastReceiver
		{
			Compose_Msg compose_msg;
			
			public ComposeReceiver(Compose_Msg _compose_msg)
			{
				this.compose_msg = _compose_msg;
			}
			
			public override void OnReceive(Context context, Intent intent)
			{
				compose_msg.Finish();
			}
		}   
	}

	/// <summary>
	/// Holds one folder's display data. The constructor sets the name, id and unread count, and
	/// starts the folder unselected, while folderImage keeps its default value of 0 until it is
	/// assigned.
	/// </summary>
	public class FolderClass
    {
        public FolderClass(string name, long id, int unreadCount)
        {
            folderName = name;
            folderId = id;
            this.unreadCount = unreadCount;
            selected = false;
        }

        public long folderId { get; set; }

        public bool selected { get; set; }

        public int folderImage { get; set; }
        public string folderName { get; set; }

        public int unreadCount { get; set; }
    }
}
