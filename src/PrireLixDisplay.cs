/*
 * Shows one message thread as an Android activity, lets the user reply, acknowledge, forward,
 * move, re-send, silence or mark it unread, and keeps the thread current while it is on screen.
 * OnCreate shows any stored copy of the thread at once. OnStart then fetches a fresh copy on a
 * thread-pool thread and starts a 10-second poll for new replies. Every server call runs in the
 * background and comes back to the UI through RunOnUiThread. Image attachments are downloaded one
 * at a time through a queue into the cache folder, and each finished file refreshes the list.
 * Broadcast receivers close the screen on logout and start a re-send chosen in another activity.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Media;
using Android.Text;
using Android.Preferences;
using Android.Views.InputMethods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using com.devspark.sidenavigation;
using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Views;

using BraleLio.JSON;

namespace BraleLio
{
	/// <summary>
	/// Activity attribute registers the screen; it is opened with "msgId", "folderId", "folderName"
	/// and "desc" extras, which OnCreate reads.
	/// </summary>
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]			
	public class PrireLixDisplay : SherlockActivity, ISideNavigationCallback
	{
		/// <summary>
		/// List view showing the header row followed by one row per message of the thread.
		/// </summary>
		ListView lstPrireLix;
		/// <summary>
		/// Adapter reused across reloads; its previous item count decides whether DisplayPrireLix
		/// scrolls to the bottom.
		/// </summary>
		PrireLixDisplayListAdapter listAdapter;
		/// <summary>
		/// Progress dialog shared by ShowLoading, the initial load, move and re-send; background
		/// completions dismiss whichever instance is current.
		/// </summary>
		ProgressDialog loadDialog;
		ProgressDialog logoutDialog;
		
		//DATA
		long msgId;
		/// <summary>
		/// Zero means the thread is looked up by folderName; -1 means the admin logs; any other
		/// negative value is sent as its absolute value with a send-later flag.
		/// </summary>
		long folderId;
		/// <summary>
		/// Folder name compared case-insensitively against "trash", "send later" and "admin logs"
		/// to decide which actions are allowed.
		/// </summary>
		string folderName;
		string desc;
		/// <summary>
		/// Poll timer that checks for replies, created in SetupTimer, enabled in OnStart and
		/// disabled in OnStop and when marking unread.
		/// </summary>
		System.Timers.Timer tmrCheckForReply;
		/// <summary>
		/// Sound played when polling finds an unread reply; released in OnDestroy.
		/// </summary>
		MediaPlayer mp;
		
		//OTHER VARIABLES
		bool doNotReload;
		/// <summary>
		/// Set from the first message's flags; with GlobalClass.disableMustReply off and no reply
		/// from this user yet, it blocks Trash and Save in MovePrireLix.
		/// </summary>
		bool mustReply;
		/// <summary>
		/// Once set from the first message, disables the reply box and makes DisplayQuickReplies
		/// refuse.
		/// </summary>
		bool noReply;
		/// <summary>
		/// Becomes true when any message in the thread was sent by the current user; this lifts the
		/// must-reply restriction.
		/// </summary>
		bool repliedTo;
		
		/// <summary>
		/// Rows built by DisplayPrireLix; index 0 is always the header row, and ForwardPrireLix
		/// reads this list.
		/// </summary>
		List<PrireLixClass> items = null;
		
		//CONTROLS
		EditText txtReply;
		Button cmdSend;
		
		//USED FOR JSON DESERIALIZATION
		GetBraleLio getBraleLio = null;
		/// <summary>
		/// True after the acknowledgment text has been sent once from this screen; it switches the
		/// button back to "Send" and blocks a second ack.
		/// </summary>
		bool ackSent;
		/// <summary>
		/// Sender of the first message, used to decide between replying in the thread and starting
		/// a new message to that sender.
		/// </summary>
		long fromUserId = 0;
		/// <summary>
		/// Number of recipients of the first message; fewer than 2 lets a reply go into the thread.
		/// </summary>
		int toUserCount = 0;
		
		//ACTIONBAR MENU
		Xamarin.ActionbarSherlockBinding.Views.IMenu menu = null;
		/// <summary>
		/// Silence state from the first message, used to pick which silence menu item is visible.
		/// </summary>
		bool silence;
		
		/// <summary>
		/// Last JSON text shown; a fetch whose result equals it is not redisplayed or stored.
		/// </summary>
		string lastSource = "";
		/// <summary>
		/// Receivers are kept in fields so OnDestroy can unregister the same instances.
		/// </summary>
		LogoutReceiver logoutReceiver;
		ReSendReceiver reSendReceiver;
		
		//CACHING FILES
		List<Attachment> downloadQ = new List<Attachment>();
		
		//SETTING VARIABLE
		bool playSoundReply = true;

		/// <summary>
		/// Sets up views, actions and timer, shows the stored copy or a loading dialog, and
		/// registers the broadcast receivers; the fresh fetch itself happens later in OnStart.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			// Create your application here
			SetContentView (Resource.Layout.PrireLixDisplay);
			
			// Missing extras give 0 for the ids and null for the strings.
			msgId = Intent.GetLongExtra("msgId",0);
			folderId = Intent.GetLongExtra("folderId",0);
			folderName = Intent.GetStringExtra("folderName");
			desc = Intent.GetStringExtra("desc");
			
			lstPrireLix = FindViewById<ListView>(Resource.Id.lstPrireLix);
			
			//SET UP REPLY SECTION
			txtReply = FindViewById<EditText>(Resource.Id.txtReply);
			cmdSend = FindViewById<Button>(Resource.Id.cmdSend);
			// Hides the keyboard, sends the text (an empty box sends the ack text if one is set),
			// then clears the box and relabels the button.
			cmdSend.Click += delegate {
				
				InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
    			imm.HideSoftInputFromWindow (txtReply.WindowToken, 0);	
				
				SendReply(txtReply.Text);
				txtReply.Text = "";
				SetReplyButton();
				
			};
			// Every edit relabels the button, so it shows "Ack." only while the box is empty.
			txtReply.TextChanged += delegate {
				
				SetReplyButton();
				
			};
			SetReplyButton();

			listAdapter = new PrireLixDisplayListAdapter (this);
			
			//SET UP ACTIONBAR
			Title = "";
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetIcon(Resource.Drawable.actionbar_icon);
			
			//SET UP THE REPLY CHECK TIMER
			SetupTimer();
			
			//INIT SOUND
			mp = MediaPlayer.Create(this, Resource.Raw.pnreceive);
			
			//DISPLAY THE STORED COPY OF THE PRIRELIX IF THERE IS ONE
			lastSource = GlobalClass.GetPrireLixData(msgId.ToString());
			// With a cached copy the thread shows at once and the refresh in OnStart replaces it
			// only if the server text differs.
			if (lastSource != "")
			{
				getBraleLio = JsonConvert.DeserializeObject<GetBraleLio>(lastSource);
				DisplayPrireLix();
			}
			else
			{
				ShowLoading();
			}
			
			//REGISTER FOR LOGOUT AND RESEND BROADCASTS
			IntentFilter logoutFilter = new IntentFilter("ACTION_LOGOUT");
			RegisterReceiver(logoutReceiver = new LogoutReceiver(this), logoutFilter);			
			
			// The action name includes msgId, so only the screen for this message reacts to a
			// re-send broadcast.
			IntentFilter reSendFilter = new IntentFilter("ACTION_RESEND_" + msgId.ToString());
			RegisterReceiver(reSendReceiver = new ReSendReceiver(this), reSendFilter);
			
			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
			// Reply sound defaults to on when the preference was never saved.
			playSoundReply = prefs.GetBoolean("playSoundReply",true);

		}
		
		/// <summary>
		/// Runs on every return to the screen, so the thread is refetched and polling restarts each
		/// time, unless doNotReload was set just before opening the send-later screen.
		/// </summary>
		protected override void OnStart ()
		{
			base.OnStart ();
			
			//IF LOGIN COMPLETE, LOAD PRIRELIX OTHERWISE SEND USER BACK TO 
			//LOGIN SCREEN.
			if (GlobalClass.loginComplete)
			{
				//DO NOT RELOAD IS CHECKED WHEN RE-SENDING LATER SO DON'T RELOAD IN THIS CASE ONLY.
				if (doNotReload)
				{
					// The flag is cleared so that only the one return from SendLater skips the
					// reload.
					doNotReload = false;
				}
				else
				{
					GetPrireLix();
				}
				
				// Polling resumes only while the activity is started; OnStop turns it off.
				tmrCheckForReply.Enabled = true;
				
				//REMOVE ALL NOTIFICATIONS FROM STATUS BAR
				try
				{
					// Any exception here, including a null service, is ignored so that clearing
					// notifications cannot stop the screen from starting.
					NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
					notificationManager.CancelAll();
				}
				catch {}
			}
			else
			{
				// Without a completed login the user goes to Login and this screen closes.
				StartActivity (typeof(Login));
				this.Finish();
			}
		}
		
		protected override void OnStop ()
		{
			base.OnStop ();
			
			tmrCheckForReply.Enabled = false;
			
		}
		
		/// <summary>
		/// Unregisters both receivers before base.OnDestroy and frees the media player.
		/// </summary>
		protected override void OnDestroy ()
		{
			UnregisterReceiver(logoutReceiver);
			UnregisterReceiver(reSendReceiver);
			if (mp != null)
			{
				mp.Release();
				mp = null;
			}
			base.OnDestroy ();
		}
		
		/// <summary>
		/// Hides send-type items for no-send users and shows whichever silence item matches the
		/// current state; the menu is kept so that DisplayPrireLix(int) can update it if silence is
		/// learned later.
		/// </summary>
		public override bool OnCreateOptionsMenu (Xamarin.ActionbarSherlockBinding.Views.IMenu menu)
		{
			SupportMenuInflater.Inflate (Resource.Menu.prirelixdisplay_sherlock_menu, menu);
			
			if (GlobalClass.noSendUser)
			{
				menu.FindItem(Resource.Id.menupndisplayforward).SetVisible(false);
				menu.FindItem(Resource.Id.menupndisplayreply).SetVisible(false);
				menu.FindItem(Resource.Id.menupndisplaycompose).SetVisible(false);
			}
			
			if (silence)
			{
				menu.FindItem(Resource.Id.menupndisplayturnonsilence).SetVisible(false);
				menu.FindItem(Resource.Id.menupndisplayturnoffsilence).SetVisible(true);
			}
			else
			{
				menu.FindItem(Resource.Id.menupndisplayturnonsilence).SetVisible(true);
				menu.FindItem(Resource.Id.menupndisplayturnoffsilence).SetVisible(false);
			}
			
			this.menu = menu;
			
			return true;
		}
		
		//WHEN USER SELECTS AN ITEM FROM THE ACTIONBAR MENU
		public override bool OnOptionsItemSelected (Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
		{
			// Each handled item returns true; anything else goes to the base class.
			switch (item.ItemId) 
			{
				case Android.Resource.Id.Home:
					Finish();
					return true;
				case Resource.Id.menupndisplayreply:		
					DisplayQuickReplies();
					return true;
				case Resource.Id.menupndisplaymovetotrash:
					//IF MOVED FROM THE TRASH FOLDER, MOVE IT BACK TO OPEN
					if (folderName.ToLower() == "trash")
					{
						MovePrireLix("",false);
					}
					else
					{
						// Any folder other than trash sends the message to "Trash".
						MovePrireLix("Trash",false);
					}
					return true;
				case Resource.Id.menupndisplaymovetoarchive:
					MovePrireLix("Save",false);
					return true;
				case Resource.Id.menupndisplayresend:
					DisplayReSendMenu();
					return true;
				case Resource.Id.menupndisplayforward:
					ForwardPrireLix();
					return true;
				case Resource.Id.menupndisplaycompose:
					StartActivity (typeof(Compose));
					return true;
				case Resource.Id.menupndisplaymoveto:
					DisplayMoveTo();
					return true;
					case Resource.Id.menupndisplaymarkunread:
					// Polling stops first because a poll that finds unread replies marks the
					// message read again.
					tmrCheckForReply.Enabled = false;
					UpdateUnread(true, msgId);
					return true;
				case Resource.Id.menupndisplayturnonsilence:
					UpdateSilence(true, msgId);
					return true;
				case Resource.Id.menupndisplayturnoffsilence:
					UpdateSilence(false, msgId);
					return true;
				default:
					return base.OnOptionsItemSelected (item);
			}
		}
		
		//WHEN USER CLICKS AN ITEM IN THE SLIDE OUT MENU, DETERMINE WHICH PAGE TO LOAD
		public void onSideNavigationItemClick (int itemId) {
			// The checks are separate ifs, not else-ifs; an id matches at most one branch, so at
			// most one action runs.
			if (itemId == Resource.Id.side_navigation_menu_compose)
			{
				StartActivity(typeof(Compose));
			}
			if (itemId == Resource.Id.side_navigation_menu_calendar)
			{
				StartActivity (typeof(Calendar));
			}
			if (itemId == Resource.Id.side_navigation_menu_todo)
			{
				StartActivity(typeof(Todo));
			}
			if (itemId == Resource.Id.side_navigation_menu_folders)
			{
				StartActivity (typeof(FoldersList));
			}
			if (itemId == Resource.Id.side_navigation_menu_open)
			{
				Intent intent = new Intent(this, typeof(FolderDisplay));
				intent.PutExtra("folderName","Open");
				StartActivity (intent);
			}
			if (itemId == Resource.Id.side_navigation_menu_saved)
			{
				Intent intent = new Intent(this, typeof(FolderDisplay));
				intent.PutExtra("folderName", "Saved");
				StartActivity (intent);
			}			
			if (itemId == Resource.Id.side_navigation_menu_sent)
			{
				Intent intent = new Intent(this, typeof(FolderDisplay));
				intent.PutExtra("folderName","Sent");
				StartActivity (intent);
			}
			if (itemId == Resource.Id.side_navigation_menu_trash)
			{
				Intent intent = new Intent(this, typeof(FolderDisplay));
				intent.PutExtra("folderName","Trash");
				StartActivity (intent);
			}
			if (itemId == Resource.Id.side_navigation_menu_settings)
			{
				StartActivity (typeof(Settings));
			}
			if (itemId == Resource.Id.side_navigation_menu_about)
			{
				StartActivity (typeof(About));
			}
			if (itemId == Resource.Id.side_navigation_menu_bralelio_on_facebook)
			{
				GlobalClass.LaunchFacebook();
			}
			if (itemId == Resource.Id.side_navigation_menu_help)
			{
				StartActivity (typeof(Help));
			}
			if (itemId == Resource.Id.side_navigation_menu_logout)
			{
				LogoutDo();
			}
		}
		
		//PLACED IN A QUEUE
		private void GetPrireLix()
		{
			// The network fetch runs on a pool thread; GetPrireLixT posts the display work back to
			// the UI thread.
			ThreadPool.QueueUserWorkItem(o => GetPrireLixT());
		}
		
		/// <summary>
		/// Builds the request fields from msgId and the folder, posts them, and if the response is
		/// non-empty and differs from lastSource, parses it, stores it under msgId and redisplays;
		/// e.g. folderId -25 is sent as "25" with sendLater "true".
		/// </summary>
		private void GetPrireLixT()
		{
			
			List<string> names = new List<string>();
			List<string> values = new List<string>();
			string url = GlobalClass.apiUrl + "getBraleLio3.php";
			
			names.Add("msgId");
			values.Add(msgId.ToString());
				
			if (folderId != 0)
			{
				//IF FOLDER ID IS NEGATIVE, IT PREVIOUSLY MEANT THAT THE PRIRELIX
				//IS FROM THE SEND LATER OR RE-SEND QUEUE.
				if (folderId < 0)
				{
					//-1 = ADMIN LOGS
					if (folderId == -1)
					{
						names.Add("folderId");
						values.Add(folderId.ToString());
						names.Add("adminLogs");
						values.Add("true");
					}
					else
					{
						names.Add("folderId");
						// Negating gives the positive folder id, e.g. -25 becomes "25".
						values.Add((folderId * -1).ToString());
						names.Add("sendLater");
						values.Add("true");
					}
				}
				else
				{
					names.Add("folderId");
					values.Add(folderId.ToString());
				}
			}
			else
			{
				names.Add("folderName");
				values.Add(folderName);
			}
			
			names.Add("noRichText");
			values.Add("true");
			
			string source = GlobalClass.PostPageRequest(url, names, values);
			
			try
			{
				
				// An empty response or one equal to what is already shown is ignored, so the
				// screen is not rebuilt on every identical poll.
				if (source != "" && lastSource != source)
				{
					
					lastSource = source;
					
					// lastSource is assigned before parsing, so text that fails to parse is not
					// retried until the server returns something different.
					getBraleLio = JsonConvert.DeserializeObject<GetBraleLio>(source);

					GlobalClass.StorePrireLixData(msgId.ToString(), source);
					
					RunOnUiThread(() => 
					{		
					    
						DisplayPrireLix();					    
					    
					});
					
				}
				
			}
			catch (Exception)
			{
				// A parse failure dismisses the loading dialog and shows the no-response message.
				RunOnUiThread(() => 
				{
					if (loadDialog != null)
					{
						loadDialog.Dismiss();
					}
					GlobalClass.MsgBox(GlobalClass.NoResponseStatus().message, this);
				});
			}
			
			//RELOAD USER LIST IF A NEW USER HAS BEEN DETECTED
			GlobalClass.GetUsers();		
					
		}
		
		/// <summary>
		/// Rebuilds the row list from getBraleLio, forward or reversed per
		/// GlobalClass.reverseThreadOrder, then applies the reply restrictions, swaps the list into
		/// the adapter, scrolls, and makes sure the folder list is loaded.
		/// </summary>
		private void DisplayPrireLix()
		{
			
			if (loadDialog != null)
			{
				loadDialog.Dismiss();
			}
			
			items = new List<PrireLixClass>();
			
			//LOOP THROUGH ALL OF THE BRALELIO
			try 
			{
				
				// A null getBraleLio or null message list throws here and falls to the outer
				// catch, leaving items empty.
				int lastIndex = getBraleLio.bralelio.Count - 1;
				
				if (lastIndex >= 0)
				{
					
					//REVERSE THE LIST ORDER BRALELIO
					if (GlobalClass.reverseThreadOrder)
					{
						
						// A message that fails to parse is skipped on its own and the rest of the
						// thread still shows.
						for (int i = lastIndex; i >= 0; i--)
						{			
							try
							{
								DisplayPrireLix(i);
							}
							catch (Exception)
							{
							}
						}
						
					}
					else
					{
						
						for (int i = 0; i <= lastIndex; i++)
						{			
							try
							{
								DisplayPrireLix(i);
							}
							catch (Exception)
							{
							}
						}
						
					}
					
				}
				else
				{
					//NO BRALELIO RETURNED - USER HAS PROBABLY DELETED PRIRELIX
					Finish();
				}
				
				
			}
			catch (Exception )
			{
			}

			if (noReply)
			{
				txtReply.Enabled = false;
				cmdSend.Enabled = false;
			}
			
			if (GlobalClass.noReplyUser)
			{
				txtReply.Visibility = Android.Views.ViewStates.Invisible;
				cmdSend.Visibility = Android.Views.ViewStates.Invisible;
			}
			
			bool moveToBottom = false;
			bool moveToTop = false;
			
			if (GlobalClass.reverseThreadOrder)
			{
				moveToTop = true;
			}
			else
			{
				// Read before the adapter's list is replaced, so scrolling to the bottom happens
				// only when rows were already shown, such as after a reply arrives.
				moveToBottom = (listAdapter.items.Count > 0);
			}
			
			listAdapter.items = items;
			listAdapter.LoadBitmapsIntoCache();
			
			lstPrireLix.Adapter = listAdapter;
			
			//SCROLL TO BOTTOM OF THREAD IF DESIGNATED
			if (moveToBottom)
			{
				// With forward order, the newest message is the last row.
				lstPrireLix.SetSelection(lstPrireLix.Count - 1);
			}
			
			if (moveToTop)
			{
				lstPrireLix.SetSelection(0);
			}
			
			CheckFolders();
			
		}
		
		/// <summary>
		/// Adds the row for message i; when items is still empty it first adds a header row built
		/// from message 0 whatever i is, so in reverse order the header still describes the first
		/// message.
		/// </summary>
		private void DisplayPrireLix(int i)
		{
			
			PrireLixClass prirelix;
			PrireLix pn;
			FromUser fromUser;
			
			if (items.Count == 0)
			{
				
				// Flags are "1" strings in the JSON; any other value, including null, counts as
				// off.
				pn = JsonConvert.DeserializeObject<PrireLix>(getBraleLio.bralelio[0].ToString());
					
				bool unread = false;
				if (pn.unread != null && pn.unread == "1") unread = true;
				
				if (pn.silence != null && pn.silence == "1") silence = true;
				
				// An empty subject is treated as no subject line in CreateHeader.
				if (pn.subject == null) pn.subject = "";
				
				bool urgent = false;
				if (pn.urgent != null && pn.urgent == "1") urgent = true;

				if (pn.mustReply != null && pn.mustReply == "1") mustReply = true;
				if (pn.noReply != null && pn.noReply == "1") noReply = true;
				
				prirelix = new PrireLixClass();

				//GET FROM USER

				fromUser = JsonConvert.DeserializeObject<FromUser>(pn.fromUserId.ToString());

				fromUserId = fromUser.id;
				
				prirelix.fromUserId = fromUserId;
				prirelix.fromDisplayName = fromUser.displayName;
				prirelix.subject = pn.subject;
				prirelix.urgent = urgent;
				prirelix.msgText = "";
				
				//CREATE HEADER
				prirelix.header = CreateHeader(pn, urgent, prirelix);
				
				items.Add(prirelix);
				
				if (unread)
				{
					// Opening an unread thread marks it read on the server without closing the
					// screen.
					UpdateUnread(false, msgId);
				}
				
				//STORE # OF TOUSERS
				toUserCount = pn.toUserIds.Count;
				
				//FOR "SILENCE" OPTION
				if (silence && menu != null)
				{
					menu.FindItem(Resource.Id.menupndisplayturnonsilence).SetVisible(false);
					menu.FindItem(Resource.Id.menupndisplayturnoffsilence).SetVisible(true);
				}
				
			}

			//DISPLAY MESSAGE
			pn = JsonConvert.DeserializeObject<PrireLix>(getBraleLio.bralelio[i].ToString());

			GetDates dateSent = JsonConvert.DeserializeObject<GetDates>(pn.dateSent.ToString());
			DateTime dt = Convert.ToDateTime(dateSent.dateTime);

			fromUser = JsonConvert.DeserializeObject<FromUser>(pn.fromUserId.ToString());

			// Any message from the current user counts as a reply for the must-reply rule.
			if (fromUser.id == GlobalClass.userId)
			{
				repliedTo = true;
			}

			prirelix = new PrireLixClass();
				
			string msgText = "";

			if (pn.plainText == null) pn.plainText = "";

			//ADD ATTACHMENTS TO PRIRELIX
			if (pn.attachments.Count > 0) 
			{

				foreach (JSON.Attachment a in pn.attachments)
				{

					// savedAs is hash + "_" + name, so files of the same name with different
					// hashes do not collide in the cache.
					Attachment attachment = new Attachment(Convert.ToInt64(a.id), a.name, a.hash, a.hash + "_" + a.name, false);

					attachment.extension = GetFileExtension(a.name).ToLower();
					prirelix.attachments.Add(attachment);
					
					//DOWNLOAD FILE IF IT IS AN IMAGE - OTHER ATTACHMENTS, ONLY DOWNLOAD WHEN
					//CLICKED ON.
					if (attachment.extension == ".bmp" 
						|| attachment.extension == ".gif" 
						|| attachment.extension == ".jpg" 
						|| attachment.extension == ".jpeg" 
						|| attachment.extension == ".png" 
						|| attachment.extension == ".webp")
					{
						
						// Only image extensions are fetched ahead of time, and only when no cached
						// file exists yet.
						Java.IO.File localFile = new Java.IO.File (System.IO.Path.Combine(GlobalClass.cacheDir, a.hash + "_" + a.name));
				
						if (!localFile.Exists())
						{
							CheckDownloadQ(attachment.id, attachment.name, attachment.hash, attachment.savedAs, attachment.cdn);
						}
						
					}
				}
			}
			
			msgText = pn.plainText;
			
			//GET THE PERSON'S PHOTO
			try
			{
				
				// A photo is used only if it is already cached inside the cache folder; nothing is
				// downloaded here, and any failure leaves the row without a photo.
				if (fromUser.imageHash != "" && !GlobalClass.noPhotos)
				{
					
					string localPhoto = System.IO.Path.Combine(GlobalClass.cacheDir, fromUser.imageHash);
					
					if (IsInCacheDir(localPhoto) && new Java.IO.File(localPhoto).Exists())
					{
						prirelix.userPhoto = BitmapFactory.DecodeFile(localPhoto);
					}
				}
			}
			catch {}
			
			prirelix.fromUserId = fromUser.id;
			prirelix.fromDisplayName = fromUser.displayName;
			prirelix.msgText = msgText;
			prirelix.dateSent = dt;
			prirelix.dateDisplay = ShortDateTime(dt);
				
			items.Add(prirelix);
		}
		
		/// <summary>
		/// Shows "Ack." while an ack text is set, the box is empty and no ack was sent; otherwise
		/// "Send", assigned only when the label differs.
		/// </summary>
		private void SetReplyButton()
		{
			if (GlobalClass.ackText.Length > 0 && txtReply.Text.Length == 0 && !ackSent)
			{
				cmdSend.Text = "Ack.";
			}
			else
			{
				if (cmdSend.Text != "Send")
				{
					cmdSend.Text = "Send";
				}
			}
		}
		
		/// <summary>
		/// Resolves both paths to full form and checks the prefix; the trailing separator keeps
		/// "/data/cache2/x" from passing for base "/data/cache". An empty cacheDir falls back to
		/// the working folder.
		/// </summary>
		private static bool IsInCacheDir(string path)
		{
			string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(GlobalClass.cacheDir) ? "." : GlobalClass.cacheDir);
			string separator = System.IO.Path.DirectorySeparatorChar.ToString();
			if (!baseDir.EndsWith(separator))
			{
				baseDir += separator;
			}
			return System.IO.Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal);
		}
		
		/// <summary>
		/// Returns the text from the last dot on, e.g. "photo.JPG" gives ".JPG"; with no dot,
		/// Substring(-1) throws, the catch runs and "" is returned.
		/// </summary>
		private string GetFileExtension(string file)
		{
			
			string extension = "";
			
			try
			{
				extension = file.Substring(file.LastIndexOf("."));
			}
			catch {}
				
			return extension;
			
		}
		
		//BUILD THE HEADER FOR THE PRIRELIX
		private string CreateHeader(PrireLix p, bool urgent, PrireLixClass prirelix)
		{
			// Lines are joined with "\n" in this order: recipients (cut to 500 characters plus
			// "..."), subject with the caption of message field 0, URGENT, Must Reply, No Replies,
			// then the matching custom fields.
			string header = "";
			
			if (p.toUserIds.Count > 0)
			{
				for (int i = 0; i < p.toUserIds.Count; i++)
				{
					// Recipients are also stored on the header row, and allDisplayNames is read
					// from them.
					prirelix.toUserIds.Add(new User(Convert.ToInt64(p.toUserIds[i].id), p.toUserIds[i].displayName));
				}
				
				header += prirelix.allDisplayNames;
				
				//CUT OFF FROM THE USER ARRAY IF TOO LONG
				if (header.Length > 500)
				{
					header = header.Substring(0,500) + "...";
				}
				
				if (header != "")
				{
					header += "\n";
				}
			}
			
			if (p.subject != "")
			{
				if (header != "")
				{
					header += "\n";
				}
				header += JsonConvert.DeserializeObject<MessageField>(GlobalClass.messageField[0].ToString()).caption.Trim() + " " + p.subject;
			}
				
			
			if (urgent) 
			{
				if (header != "")
				{
					header += "\n";
				}
				header = header + "URGENT";
			}
	
			if (mustReply && !GlobalClass.disableMustReply) 
			{
				if (header != "")
				{
					header += "\n";
				}
				header = header + "Must Reply";
			}
			
			if (noReply) 
			{
				if (header != "")
				{
					header += "\n";
				}
				header = header + "No Replies can be made to this PrireLix";
			}

			if (p.fields.Count > 0)
			{
				// Index 0 holds the subject caption, so custom fields start at 1; each field is
				// matched by id and the inner loop stops at its first match.
				for (int i = 1; i < GlobalClass.messageField.Count; i++)
				{
					MessageField mf = JsonConvert.DeserializeObject<MessageField>(GlobalClass.messageField[i].ToString());
					
					for (int g = 0; g < p.fields.Count; g++)
					{
						if (mf.id == p.fields[g].id)
						{
						
							if (header != "")
							{
								header += "\n";
							}
							
							// Type "T" prints caption and value; for other types only the caption
							// is printed and only when the value is "true", ignoring case.
							if (mf.type == "T")
							{
								header = header + mf.caption.Trim() + " ";
								header = header + p.fields[g].value;
							}
							else if (p.fields[g].value.ToLower() == "true")
							{
								header += mf.caption.Trim();
							}
							
							break;
						}
					}
				}
			}
			
			return header;
		}
		
		/// <summary>
		/// Today gives "Today 3:05pm", this year gives "Mar 4 3:05pm", other years "Mar 4 2023
		/// 3:05pm"; the AM/PM designator is lowercased separately.
		/// </summary>
		private string ShortDateTime(DateTime d)
		{
			string s = "";
			
			DateTime now = DateTime.Now;
			
			if (d.Day == now.Day && d.Month == now.Month && d.Year == now.Year)
			{
				s = "Today " + d.ToString("h:mm") + d.ToString("tt").ToLower();
			}
			else if (d.Year == now.Year)
			{
				s = d.ToString("MMM d h:mm") + d.ToString("tt").ToLower();
			}
			else
			{
				s = d.ToString("MMM d yyyy h:mm") + d.ToString("tt").ToLower();
			}
			
			return s;
		}
		
		/// <summary>
		/// Enforces the folder rules unless skipCheck is set, then the must-reply rule, then moves
		/// the message on a pool thread under a loading dialog.
		/// </summary>
		private void MovePrireLix (string toFolder, bool skipCheck) 
		{

			//IF PRIRELIX IS IN THE SEND LATER FOLDER, MUST GET CONFIRMATION BEFORE MOVING
			//TO TRASH.
			if (!skipCheck)
			{

				// Send-later messages may only be trashed, and only after a Yes; choosing Yes
				// calls back with skipCheck true to bypass this block.
				if (folderName.ToLower() == "send later")
				{

					if (toFolder.ToLower() == "trash")
					{

						String[] choices = {"Yes","No"};
						
						Android.App.AlertDialog.Builder ab = new Android.App.AlertDialog.Builder(this);
						ab.SetTitle("Stop delivery at the specified date/time?");
						ab.SetItems(choices, (sender, args) => {
							
							int i = args.Which;
							
							if (choices[i] == "Yes")
							{
								MovePrireLix(toFolder, true);
							}
							
						});

						ab.Create().Show();

						return;
					}
					else
					{
						GlobalClass.MsgBox("Send Later BraleLio cannot be Saved. They can only be Trashed.", this);
					}

					return;
					
				}
				else if (folderName.ToLower() == "admin logs")
				{

					GlobalClass.MsgBox("Admin Logs cannot be Trashed or Saved.", this);
					return;

				}
				
			}

			// Checked even when skipCheck is true, so a confirmed send-later trash is still
			// blocked until the user has replied.
			if (mustReply && !GlobalClass.disableMustReply && !repliedTo)
			{
				if (GlobalClass.ackText.Length > 0)
				{
					GlobalClass.MsgBox("This PrireLix must be replied to or acknowledged before it can be Trashed or Saved!",this);
				}
				else
				{
					GlobalClass.MsgBox("This PrireLix must be replied to before it can be Trashed or Saved!",this);
				}
				return;
			}
			
			
			ShowLoading("Moving PrireLix...");
			ThreadPool.QueueUserWorkItem(o => MovePrireLixT(toFolder));

		}

		/// <summary>
		/// On "OK" or "DONE" the screen closes; on "ERR" the server message is shown; any other
		/// status only dismisses the dialog.
		/// </summary>
		private void MovePrireLixT(string toFolder)
		{
			
			try
			{
				string url = GlobalClass.apiUrl + "movePrireLix.php";
				string[] names = {"msgId", "&folder"};
				string[] values = {msgId.ToString(), toFolder};
	
				string source = GlobalClass.PostPageRequest(url, names, values);

				// A null parse result is replaced by the no-response status, so the status check
				// below cannot fail on null.
				Status status = JsonConvert.DeserializeObject<Status>(source) ?? GlobalClass.NoResponseStatus();

				RunOnUiThread(() => 
				{
					loadDialog.Dismiss();
			
					if (status.status == "OK" || status.status == "DONE")
					{
						Finish();
					}
					else if (status.status == "ERR")
					{
						GlobalClass.MsgBox(status.message, this);
					}
				});

			}
			catch
			{
				RunOnUiThread(() => 
				{

					loadDialog.Dismiss();

				});
			}
			
		}
		
		private void UpdateUnread(bool unread, long msgId)
		{
			ThreadPool.QueueUserWorkItem(o => UpdateUnreadT(unread, msgId));
		}

		/// <summary>
		/// Sends "1" or "0"; on an OK with unread true the screen closes, and any failure,
		/// including a null status, is ignored without a message.
		/// </summary>
		private void UpdateUnreadT(bool unread, long msgId)
		{
			try
			{
				
				string unreadValue = "0";
				
				if (unread) unreadValue = "1";
				
				string url = GlobalClass.apiUrl + "updateUnread.php";
				string[] names = {"msgId", "&unread"};
				string[] values = {msgId.ToString(), unreadValue};
	
				string source = GlobalClass.PostPageRequest(url, names, values);
				
				Status status = JsonConvert.DeserializeObject<Status>(source);

				if (status.status == "OK")
				{
					RunOnUiThread(() => 
					{		
						
						//IF THE USER IS MARKING THE PRIRELIX AS UNREAD, CLOSE THE WINDOW
						if (unread)
						{
							Finish();
						}						
						
					});
				}
				
			}
			catch 
			{
			}
		}
		
		/// <summary>
		/// Lists the text of each stored quick reply; picking one sends it as a normal reply and
		/// resets the box and button.
		/// </summary>
		private void DisplayQuickReplies()
		{
			
			if (noReply)
			{
				
				GlobalClass.MsgBox("No Replies can be made to this PrireLix.",this);
				return;
				
			}
			
			List<string> replies = new List<string>();
			
			try
			{
				
				if (GlobalClass.getQuickReplies.replies != null 
					&& GlobalClass.getQuickReplies.replies.Count > 0)
				{
					
					for (int i = 0; i < GlobalClass.getQuickReplies.replies.Count; i++)
					{
						
						QuickItem qi = JsonConvert.DeserializeObject<QuickItem>(GlobalClass.getQuickReplies.replies[i].ToString());
					
						// Entries without text are left out, so the dialog indexes match qReplies
						// only.
						if (qi.messageText != null)
						{
								
							replies.Add(qi.messageText);
							
						}						
						
					}	
					
				}
				
			}
			catch (Exception )
			{
			}
			
			//DISPLAY DIALOG WITH OPTIONS
			if (replies.Count > 0)
			{

				string[] qReplies = replies.ToArray();
				
				Android.App.AlertDialog.Builder ab = new Android.App.AlertDialog.Builder(this);
				ab.SetTitle("Select Quick Reply");
				ab.SetItems(qReplies, (sender, args) => {
					
					int i = args.Which;

					SendReply(qReplies[i]);
					
					txtReply.Text = "";
					
					SetReplyButton();
				});

				ab.Create().Show();
				
			}
			else
			{
				
				GlobalClass.MsgBox("You currently do not have any Quick Replies setup.",this);
				
			}
			
		}
		
		/// <summary>
		/// Offers every known folder except the current one and the sent, resend and text-message
		/// folders; the four built-in names are given fixed capitals before the comparison.
		/// </summary>
		private void DisplayMoveTo()
		{
			
			List<string> folders = new List<string>();
			
			try
			{

				if (GlobalClass.getFolders != null)
				{
					
					for (int folderCount = GlobalClass.getFolders.folders.Count, f = 0; f < folderCount; f++)
					{

						Folder folder = JsonConvert.DeserializeObject<Folder>(GlobalClass.getFolders.folders[f].ToString());
					
						if (folder.folderName != null)
						{
							
							string fn = folder.folderName;
						
							if (fn.ToLower() == "open")
							{
								fn = "Open";
							}
							if (fn.ToLower() == "saved")
							{
								fn = "Saved";
							}
							if (fn.ToLower() == "trash")
							{
								fn = "Trash";
							}
							if (fn.ToLower() == "archive")
							{
								fn = "Archive";
							}

							if (fn.ToLower() != folderName.ToLower() 
								&& fn.ToLower() != "resend" 
								&& fn.ToLower() != "sent" 
								&& fn.ToLower() != "sent emails" 
								&& fn.ToLower() != "text messages")
							{
								folders.Add(fn);
							}
						}
						
					}	
					
				}
				
			}
			catch (Exception )
			{
			}
			
			//DISPLAY DIALOG WITH OPTIONS
			if (folders.Count > 0)
			{

				string[] moveTo = folders.ToArray();
				
				Android.App.AlertDialog.Builder ab = new Android.App.AlertDialog.Builder(this);
				ab.SetTitle("Select Folder");
				ab.SetItems(moveTo, (sender, args) => {
					
					int i = args.Which;

					MovePrireLix(moveTo[i], false);
					
				});

				ab.Create().Show();				
				
			}
			
		}
		
		/// <summary>
		/// Refuses send-later and admin-log messages; otherwise offers a specific time or fixed
		/// delays.
		/// </summary>
		private void DisplayReSendMenu()
		{
			
			if (folderName.ToLower() == "send later")
			{
				
				GlobalClass.MsgBox("Send Later BraleLio cannot be Re-Sent.",this);
				return;
				
			}
			else if (folderName.ToLower() == "admin logs")
			{
				
				GlobalClass.MsgBox("Admin Logs cannot be Re-Sent.",this);
				return;
				
			}
			
			List<string> items = new List<string>();
			
			items.Add("Specific Date & Time...");
			items.Add("1 Week");
			items.Add("1 Day");
			items.Add("2 Hours");
			items.Add("1 Hour");
			items.Add("45 Minutes");
			items.Add("30 Minutes");
			items.Add("20 Minutes");
			items.Add("15 Minutes");
			items.Add("10 Minutes");
			items.Add("5 Minutes");
			items.Add("1 Minute");

			
			string[] resends = items.ToArray();
			
			Android.App.AlertDialog.Builder ab = new Android.App.AlertDialog.Builder(this);
			ab.SetTitle("Select Re-Send option");
			ab.SetItems(resends, (sender, args) => {
						
				int i = args.Which;

				ReSendSelection(resends[i]);
				
			});

			ab.Create().Show();				
			
			
		}
		
		/// <summary>
		/// "Specific Date &amp; Time..." opens SendLater with doNotReload set; the fixed delays are
		/// turned into minutes and re-sent right away.
		/// </summary>
		private void ReSendSelection(string text)
		{

			if (text == "Specific Date & Time...")
			{
				doNotReload = true;
				Intent intent = new Intent(this, typeof(SendLater));
				intent.PutExtra("msgId", msgId);
				StartActivity(intent);
			}
			else
			{
				
				int minutes = 0;
				
				if (text == "1 Week")
				{
					minutes = 10080;
				}
				else if (text == "1 Day")
				{
					minutes = 1440;
				}
				else if (text == "2 Hours")
				{
					minutes = 120;
				}
				else if (text == "1 Hour")
				{
					minutes = 60;
				}
				else
				{
					// The first two characters are parsed, with the trailing space allowed, so "5
					// Minutes" gives "5 " and 5, and "45 Minutes" gives 45.
					minutes = Convert.ToInt32(text.Substring(0,2));
				}

				ReSendPrireLix(minutes);

			}
			
		}
		
		/// <summary>
		/// Replaces blank text with the ack text once, then either queues a reply in this thread
		/// or, in a group message the user did not start, sends a new message to the original
		/// sender only.
		/// </summary>
		private void SendReply(string plainText)
		{
			try
			{
					
				//if reply text is blank, and user has an ack msg setup, send the ack
				if (plainText.Trim() == "")
				{
					
					if (GlobalClass.ackText.Length > 0 && !ackSent)
					{
						plainText = GlobalClass.ackText;
						ackSent = true;
					}
					else
					{
						
						if (ackSent)
						{
							GlobalClass.MsgBox("You have already sent an Acknowledgment to this PrireLix.",this);
						}
						else
						{
							GlobalClass.MsgBox("You cannot send a blank reply.",this);
						}
								
						return;
					
					}
					
				}
					
				//REPLY TO PRIRELIX
				if (GlobalClass.replyToAll || fromUserId == GlobalClass.userId || toUserCount < 2)
				{
					
					string json = JsonConvert.SerializeObject(new PrireLix() 
					{
						id = msgId,
						plainText = plainText,
						cmdQueue = "true"
					});
						
					SendReplyData(json);
					
				}
				else
				{

					GlobalClass.MsgBox("Your reply has been sent in a new PrireLix.",this);
					// The new message carries the negated msgId as its id.
					SendPrireLix(plainText, fromUserId);
				}
			
			}
			catch  
			{
			}
			
		}
		
		//SEND AN EXISTING PRIRELIX TO QUEUE
		private void SendReplyData(string json)
		{
			ThreadPool.QueueUserWorkItem(o => SendReplyDataT(json));
		}
		
		/// <summary>
		/// A successful send with a positive id triggers a refetch so the reply shows; "ERR" shows
		/// the server message on the UI thread.
		/// </summary>
		private void SendReplyDataT(string json)
		{
			
			string url = GlobalClass.apiUrl + "sendPrireLix.php";
			string[] names = {"j"};
			string[] values = {json};

			string source = GlobalClass.PostPageRequest(url, names, values);

			// Starts from the no-response status so that a null or unparsable response still
			// leaves status set.
			Status status = GlobalClass.NoResponseStatus();
			try
			{
				status = JsonConvert.DeserializeObject<Status>(source) ?? status;
			}
			catch {}

			if (status.status == "OK" && Convert.ToInt64(status.id) > 0)
			{
				GetPrireLix();					    
			}
			else if (status.status == "ERR")
			{
				RunOnUiThread(() => 
				{
					GlobalClass.MsgBox(status.message, this);
				});
			}
			
		}		
		
		//USED TO CHECK FOR REPLIES WHILE THE PRIRELIX PAGE IS OPEN
		private void SetupTimer()
		{

			// System.Timers.Timer raises Elapsed on a pool thread, not the UI thread.
			tmrCheckForReply = new System.Timers.Timer ();
			tmrCheckForReply.Elapsed += TimerReplyCheck;
			tmrCheckForReply.Interval = 10000; //10 SECONDS
			
		}
		
		private void TimerReplyCheck (Object source, ElapsedEventArgs e)
		{

			GetUnreadCount ();

		}
		
		private void GetUnreadCount ()
		{
			
			ThreadPool.QueueUserWorkItem(o => GetUnreadCountT());
			
		}
		
		/// <summary>
		/// Asks the server for the unread count of this message; if any are unread it refetches,
		/// plays the reply sound and marks the message read again. Errors, including a null reply,
		/// are ignored.
		/// </summary>
		private void GetUnreadCountT ()
		{
			
			string url = GlobalClass.apiUrl + "getBraleLioCount.php";
			string[] names = {"folderName","&msgId"};
			string[] values = {folderName,msgId.ToString()};
	
			string source = GlobalClass.PostPageRequest(url, names, values);
			
			try
			{
				
				GetBraleLio countReply = JsonConvert.DeserializeObject<GetBraleLio>(source);

				if (countReply.unreadCount > 0)
				{
					GetPrireLix();
				
					RunOnUiThread(() => 
					{
						
						if (playSoundReply && mp != null) //PLAY SOUND
						{
							mp.Start();
						}
						
					});
					
					UpdateUnread (false, msgId);
					
				}
				
			}
			catch 
			{
			}
			
		}
		
		/// <summary>
		/// Public because ReSendReceiver calls it when a time chosen in SendLater is broadcast.
		/// </summary>
		public void ReSendPrireLix(int minutes)
		{
			
			ShowLoading("Re-Sending PrireLix...");
			ThreadPool.QueueUserWorkItem(o => ReSendPrireLixT(minutes));
			
		}
		
		/// <summary>
		/// Closes the screen on "OK", shows the message on "ERR", and always dismisses the loading
		/// dialog.
		/// </summary>
		private void ReSendPrireLixT(int minutes)
		{
			try
			{
				
				string url = GlobalClass.apiUrl + "resendPrireLix.php";
				string[] names = {"msgId", "&minutes", "&cmdQueue"};
				string[] values = {msgId.ToString(), minutes.ToString(), "true"};
	
				string source = GlobalClass.PostPageRequest(url, names, values);

				Status status = JsonConvert.DeserializeObject<Status>(source) ?? GlobalClass.NoResponseStatus();

				RunOnUiThread(() => 
				{
					loadDialog.Dismiss();
			
					if (status.status == "OK")
					{
						Finish();
					}
					else if (status.status == "ERR")
					{
						GlobalClass.MsgBox(status.message, this);
					}
				});
				
			}
			catch
			{
				RunOnUiThread(() => 
				{
					loadDialog.Dismiss();
				});
				
			}
			
		}

		//FORWARDED PRIRELIX
		private void ForwardPrireLix () 
		{
			
			// Builds a Compose screen with "Fwd: " plus the subject and a body holding an optional
			// urgent note, a separator line, and each non-empty message with sender and time.
			string subject = "Fwd: ";
			string trackFlag = "";
			string body = "";
			string senddate, msgText;
			int i = 0;
			
			foreach (PrireLixClass pn in items)
			{
				if (i == 0) 
				{
					// Row 0 is the header row; its msgText is empty, so it supplies only the
					// subject and the urgent flag.
					subject = ("Fwd: " + pn.subject).Trim();
					if (pn.urgent)
					{
						trackFlag = "Flagged as Urgent\r\n\r\n";
					}
				}
				
				if (pn.msgText != "")
				{
					senddate = pn.dateSent.ToString("MMM d yyyy h:mm") + " " + pn.dateSent.ToString("tt").ToLower();
					msgText = pn.fromDisplayName + " [" + senddate + "]\r\n";
					msgText = msgText + pn.msgText + "\r\n\r\n";
				
					// Rows were added newest first in reverse order, so prepending puts the body
					// back in thread order; in forward order appending does the same.
					if (GlobalClass.reverseThreadOrder)
					{
						body = msgText + body;
					}
					else
					{
						body = body + msgText;
					}
				}
				
				i++;
			}
			
			if (trackFlag != "")
			{
				body = trackFlag + body;
			}				
			
			body = "\r\n\r\n------------ Original PrireLix ------------\r\n\r\n" + body;
		
		    Intent intent = new Intent(this, typeof(Compose));
			intent.PutExtra("subject", subject);
			intent.PutExtra("msgText", body);
			StartActivity(intent);
			
		}
		
		//THIS HANDLES JUST 1 FILE DOWNLOAD AT A TIME.
		//WHENEVER A NEW FILE IS READY TO BE DOWNLOADED, CHECK THE QUEUE
		//TO SEE IF IT IS ALREADY THERE. IF NOT, ADD FILE TO THE QUEUE AND
		//START DOWNLOADING IF THE QUEUE WAS PREVIOUSLY EMPTY.
		
		//THE QUEUE IS FOR ATTACHMENTS THAT ARE IMAGES SO
		//THAT THEY CAN BE FORMATTED CORRECTLY FOR THE SCREEN
		//THESE ARE THE ONLY ATTACHMENTS CACHED OTHERWISE ALL OTHERS
		//ARE DOWNLOADED ON CLICK
		public void CheckDownloadQ(long attachmentId, string filename, string hash, string savedAs, bool cdn)
		{
			
			// Entries are unique by id and name; the first entry added to an empty queue starts
			// the download chain, and later entries wait for DownloadFileT to move on to them.
			if (filename == "")
			{
				return;
			}
			
			try
			{
				
				Attachment a = new Attachment(attachmentId, filename, hash, savedAs, cdn);
				
				bool exists = false;
				
				lock (downloadQ)
				{
					foreach (Attachment queued in downloadQ)
					{
						
						if (a.id == queued.id && a.name == queued.name)
						{
							exists = true;
							break;
						}
						
					}
					
					if (!exists)
					{
						downloadQ.Add(a);
						
						if (downloadQ.Count == 1)
						{
							// This is called while the lock is held; C# locks are re-entrant on
							// the same thread, so DownloadNextFile can take it again.
							DownloadNextFile(); //START DOWNLOAD IF PREVIOUSLY EMPTY 
						}
						
					}
				}
				
				
			}
			catch 
			{
			}

		}
		
		/// <summary>
		/// Starts a pool-thread download of the queue's head only; the loop returns after one item,
		/// and an empty queue does nothing.
		/// </summary>
		private void DownloadNextFile()
		{ 
			
			lock (downloadQ)
			{
				foreach (Attachment queued in downloadQ)
				{
					ThreadPool.QueueUserWorkItem(
						o => DownloadFileT(queued)
					);
					
					return;
				}  
			}
	
		} 

		/// <summary>
		/// Saves the file as savedAs under the cache folder after a containment check, copying the
		/// stream 1 KB at a time, then reloads bitmaps and refreshes the list.
		/// </summary>
		private void DownloadFileT (Attachment a)
		{

			try 
			{
		  
				string localPath = System.IO.Path.Combine (GlobalClass.cacheDir, a.savedAs);
				
				if (!IsInCacheDir(localPath))
				{
					throw new IOException("Attachment path is outside the cache folder: " + a.savedAs);
				}
				
				// The URL is cdnsite + "accountFiles/messageFiles/" + account id + "/" + hash +
				// "/" + name.
				using (Stream s = new Java.Net.URL (GlobalClass.cdnsite + "accountFiles/messageFiles/" + 
					GlobalClass.acctId.ToString() + "/" + a.hash + "/" + 
					a.name).OpenStream ())
				{
					using (FileStream fs = System.IO.File.Open (localPath, FileMode.Create)) 
					{
						byte[] buffer = new byte[1024];
						int bytesRead;

						while ((bytesRead = s.Read(buffer, 0, buffer.Length)) > 0)
						{
						    fs.Write(buffer, 0, bytesRead);
						}
					}

					s.Flush ();
					s.Close ();
				}

				//RELOAD PRIRELIX DISPLAY
				RunOnUiThread(() => 
			   	{		
					listAdapter.LoadBitmapsIntoCache();
					listAdapter.NotifyDataSetChanged();					    
			   	});
				
			} 
			catch (Exception e) 
			{
				// A failed download is only logged; the entry is still removed below, so it is not
				// retried in this pass.
				System.Console.WriteLine ("DownloadFileT Error - " + e.Message);
			}
			
			lock (downloadQ)
			{
				// Removing the finished head and calling DownloadNextFile starts the next queued
				// file, so only one download runs at a time.
				downloadQ.Remove(a);
			}
				
			DownloadNextFile();
				
		}		

		/// <summary>
		/// Removes the stored password and session id, clears the shared login data at once, and
		/// leaves the server call and the navigation to LogoutDoT.
		/// </summary>
		private void LogoutDo()
		{

			logoutDialog = new ProgressDialog (this);
			logoutDialog.SetMessage ("Logging out...");
			logoutDialog.SetCancelable (true);
			logoutDialog.Indeterminate = true;
			logoutDialog.Show ();
			
			//REMOVE PASSWORD AND SESSIONID VALUES FROM STORAGE
			try
			{
				
				ISharedPreferences settings = GetSharedPreferences("PNPrefs", FileCreationMode.Private);
				ISharedPreferencesEditor editor = settings.Edit();
				
				//REMOVE SAVED PASSWORD AND SESSIONID - NOT NEEDED AFTER LOGGING OUT
				editor.Remove("password");
				editor.Remove("sessionId");
				editor.Commit();
					
			}
			catch {}
			
			ThreadPool.QueueUserWorkItem(o => LogoutDoT(GlobalClass.gcmId));
			
			//CLEAR ALL USER DATA
			GlobalClass.loginComplete = false;
			GlobalClass.users = null;
			GlobalClass.getFolders = null;
			
		}
		
		/// <summary>
		/// Tells the server to log out, sending the push id for removal when there is one, drops
		/// the cookies, then broadcasts ACTION_LOGOUT so every listening screen closes and opens
		/// Login.
		/// </summary>
		private void LogoutDoT(string gcmId)
		{
			
			//REMOVE PASSWORD AND SESSIONID VALUES FROM THE SERVER
			string url = GlobalClass.apiUrl + "logoutDo.php";
			
			if (gcmId != "")
			{
				string[] names = {"removeGcmId"};
				string[] values = {gcmId};
				GlobalClass.PostPageRequest (url, names, values);	
			}
			else
			{
				GlobalClass.PostPageRequest (url);	
			}
			
			GlobalClass.cookieContainer = null;
			
			RunOnUiThread(() => 
		   	{
				logoutDialog.Dismiss();
				
				Intent i = new Intent();  
				i.SetAction("ACTION_LOGOUT");  
				SendBroadcast(i);	
				
				StartActivity (typeof(Login));
				Finish();
			    
		   	});	
		}
		
		/// <summary>
		/// Each call creates a new dialog and overwrites loadDialog; any earlier dialog is no
		/// longer referenced.
		/// </summary>
		private void ShowLoading (string text)
		{
			
			loadDialog = new ProgressDialog (this);
			loadDialog.SetMessage (text);
			loadDialog.SetCancelable (true);
			loadDialog.Indeterminate = true;
			loadDialog.Show ();  			
			
		}
		
		private void ShowLoading ()
		{
			
			ShowLoading("Loading PrireLix...");
			
		}
		
		/// <summary>
		/// Loads the folder list only when it is missing: first from the stored file, else from the
		/// server in the background. DisplayMoveTo reads the result.
		/// </summary>
		public void CheckFolders()
		{
			try 
			{

				if (GlobalClass.getFolders == null)
				{
					
					string source = GlobalClass.GetPrireLixData("pn_folders.dat");
					
					if (source != "")
					{

						GlobalClass.getFolders = JsonConvert.DeserializeObject<GetFolders>(source);

					}
					else
					{
						
						ThreadPool.QueueUserWorkItem(o => GetFoldersT());
						
					}
					
				}
			} 
			catch{}
		}
	
		private void GetFoldersT()
		{
			
			// The result is kept only when non-empty; it is stored so CheckFolders can reuse it
			// later.
			string source = GlobalClass.PostPageRequest(GlobalClass.apiUrl + "getFolders.php");
			
			//SAVE IN GLOBAL AND IN STORAGE
			try
			{
				if (source != "")
				{
					
					GlobalClass.getFolders = JsonConvert.DeserializeObject<GetFolders>(source);
					GlobalClass.StorePrireLixData("pn_folders.dat", source);					

				}
			}
			catch {}		
			
		}
		
		//SENDS TO 1 USER
		private void SendPrireLix (String plainText, long toUserId)
		{
			
			// Builds a new message to a single user with the negated msgId as its id and queues
			// it; a failure is shown as a message box.
			try
			{
				PrireLix pn = new PrireLix() { id = msgId * -1 };
				
				pn.toUsers.Add(toUserId);
				pn.plainText = plainText;
				pn.cmdQueue = "true";
				
				string json = JsonConvert.SerializeObject(pn);
			
				SendPrireLixData(json);
				
			}
			catch (Exception e)
			{
				GlobalClass.MsgBox("SendPrireLix Error - " + e.Message,this);
			}
				
				
		}
		
		//SEND A NEW PRIRELIX TO QUEUE - REPLY TO A PRIRELIX
		private void SendPrireLixData (String json)
		{
			ThreadPool.QueueUserWorkItem(o => SendPrireLixDataT(json));
		}
		
		/// <summary>
		/// Shows the server's message on "ERR" and any exception as a message box; a successful
		/// send does not refetch the thread.
		/// </summary>
		private void SendPrireLixDataT (String json)
		{
			
			string url = GlobalClass.apiUrl + "sendPrireLix";
			string[] names = {"j"};
			string[] values = {json};

			string source = GlobalClass.PostPageRequest(url, names, values);

			try
			{
					
				Status status = JsonConvert.DeserializeObject<Status>(source);

				if (status.status != "OK" || Convert.ToInt64(status.id) <= 0)
				{
					
					if (status.status == "ERR")
					{
						
						RunOnUiThread(() => 
						{
							GlobalClass.MsgBox(status.message, this);
						});
						
					}
					
				}
					
			}
			catch (Exception err)
			{
				
				RunOnUiThread(() => 
				{
					GlobalClass.MsgBox("SendPrireLixDataT Error - " + err.Message,this);
				});
					
			}

		}
		
		private void UpdateSilence(bool silence, long msgId)
		{
			ThreadPool.QueueUserWorkItem(o => UpdateSilenceT(silence, msgId));
		}

		/// <summary>
		/// On an OK status the screen closes; failures, including a null status, are ignored.
		/// </summary>
		private void UpdateSilenceT(bool silence, long msgId)
		{
			try
			{
				
				string silenceValue = "0";
				
				if (silence) silenceValue = "1";
				
				string url = GlobalClass.apiUrl + "updateSilence.php";
				string[] names = {"msgId", "&silence"};
				string[] values = {msgId.ToString(), silenceValue};
	
				string source = GlobalClass.PostPageRequest(url, names, values);
				
				Status status = JsonConvert.DeserializeObject<Status>(source);

				if (status.status == "OK")
				{

					RunOnUiThread(() => 
					{		
						
						//REFRESH THE PAGE
						Finish();
						
					});
					
				}
				
			}
			catch
			{
			}
		}
		
		
		
		//CLASSES
		private class LogoutReceiver : BroadcastReceiver
	    {
			
			/// <summary>
			/// Holds the activity so that a logout broadcast can finish it.
			/// </summary>
			private PrireLixDisplay prireLixDisplay;
			
			public LogoutReceiver(PrireLixDisplay _prireLixDisplay)
			{
				prireLixDisplay = _prireLixDisplay; 
			}

	        public override void OnReceive (Context context, Intent intent)
	        {
				
				prireLixDisplay.Finish();
				
	        }
	    }
		
		//USED TO RE-SEND BRALELIO
		private class ReSendReceiver : BroadcastReceiver
	    {
			
			/// <summary>
			/// Holds the activity to start the re-send when the broadcast for this msgId arrives.
			/// </summary>
			private PrireLixDisplay prireLixDisplay;
			
			public ReSendReceiver(PrireLixDisplay _prireLixDisplay)
			{
				prireLixDisplay = _prireLixDisplay; 
			}

	        public override void OnReceive (Context context, Intent intent)
	        {
				
				// The minutes come from the shared GlobalClass.reSendMinutes and are reset to 0
				// once used.
				prireLixDisplay.ReSendPrireLix(GlobalClass.reSendMinutes);
				
				GlobalClass.reSendMinutes = 0;
				
	        }
	    }
		
	}
}
