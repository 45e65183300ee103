/*
 * Shows the messages of one folder in a filterable list, backed by JSON fetched from the server
 * and cached per folder name in GlobalClass. OnStart shows any cached copy at once, then refetches
 * on a pool thread. The reply is deserialized into getBraleLio, and a new PrireLixListAdapter is
 * built from it whenever the reply differs from the last one. Taps and long presses drive
 * single-item actions such as view, move, read state and silence. Multi-selection swaps in a
 * contextual action-bar menu that moves, trashes or re-sends every selected item. Network calls
 * run in ThreadPool workers that post UI changes back with RunOnUiThread. Two broadcast receivers
 * let a logout close the screen and a per-instance re-send action start a timed re-send of the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views.Animations;
using Android.Text;
using Android.Text.Method;
using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Widget;
using SharedListView;
using com.devspark.sidenavigation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraleLio.JSON;
using BraleLio;

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]			
	public class FolderDisplay : SherlockActivity,ISideNavigationCallback
	{
		ListView lstBraleLio;
		EditText txtFilter;
		PrireLixListAdapter listAdapter;
		ProgressDialog loadDialog;
		ProgressDialog logoutDialog;
		/// <summary>
		/// Raw JSON of the list last shown. A fetched reply equal to it is not redisplayed, and
		/// clearing it to "" makes the next reply display even if unchanged.
		/// </summary>
		string lastSource = "";
		/// <summary>
		/// 0 means the folder is looked up by name; negative values select special server modes in
		/// GetBraleLioT.
		/// </summary>
		long folderId;
		string folderName;
		/// <summary>
		/// True only until the first fetch finishes, which then loads message fields instead of
		/// users.
		/// </summary>
		bool getMessageFields;
		SideNavigationView sideNavigationView;
		BraleLio.JSON.GetBraleLio getBraleLio;
		Xamarin.ActionbarSherlockBinding.Views.IMenuItem refreshItem;
		/// <summary>
		/// Records that a refresh is in progress, so the spinner can be restored when the menu is
		/// rebuilt.
		/// </summary>
		bool refreshAnimActive = false;
		/// <summary>
		/// Set once the normal menu has been inflated. Before that, refreshItem is unset and no
		/// spinner can be shown.
		/// </summary>
		bool menuLoaded = false;
		/// <summary>
		/// Set just before SendLater is opened, so the next OnStart skips its reload once.
		/// </summary>
		bool doNotReload = false;
		/// <summary>
		/// OLE Automation date taken at creation. It gives this instance its own re-send broadcast
		/// action.
		/// </summary>
		double randId;
		LogoutReceiver logoutReceiver;
		ReSendReceiver reSendReceiver;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.FolderDisplay);

			//side navigation
			sideNavigationView = FindViewById<SideNavigationView> (Resource.Id.side_navigation_view);
			sideNavigationView.setMenuItems (Resource.Menu.side_navigation_menu);
			sideNavigationView.setMenuClickCallback (this);

			//get variables
			folderId = Intent.GetLongExtra ("folderId", 0);
			folderName = Intent.GetStringExtra ("folderName");
			getMessageFields = Intent.GetBooleanExtra ("getMessageFields", false);

			//set filter
			txtFilter = FindViewById<EditText> (Resource.Id.txtFilter);
			// Every keystroke rebuilds the adapter with the current filter text.
			txtFilter.TextChanged += delegate(object sender, Android.Text.TextChangedEventArgs args) {
				DisplayBraleLio ();
			};

			//set prirelix operations
			lstBraleLio = FindViewById<ListView> (Resource.Id.lstBraleLio);
			lstBraleLio.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs args) {
				
				PrireLixClass prireLix = listAdapter.GetItemAtPosition (args.Position);

				// While any item is selected, a tap toggles selection instead of opening the item.
				// InvalidateOptionsMenu makes OnCreateOptionsMenu switch between the normal and
				// contextual menus.
				if(prireLix.selected || listAdapter.SelectedCount > 0){
					prireLix.selected = !prireLix.selected;
					listAdapter.NotifyDataSetChanged ();
					InvalidateOptionsMenu ();
				}else{
					// Entries without a positive msgId open the folder list instead of a message.
					if(prireLix.msgId > 0){
						ShowPrireLix (prireLix);
					}else{
						StartActivity (typeof(FoldersList));
					}	
				}
			};
			lstBraleLio.ItemLongClick += lstBraleLio_ItemLongClick;

			//title
			Title = " " + folderName;

			//set action bar item
			this.SupportActionBar.SetHomeButtonEnabled (true);
			this.SupportActionBar.SetIcon (Resource.Drawable.squareicon);

			//close on logout
			IntentFilter logoutFilter = new IntentFilter ("ACTION_LOGOUT");
			// The ACTION_LOGOUT broadcast sent by LogoutDoT reaches this receiver too, so each
			// open FolderDisplay finishes on logout.
			RegisterReceiver (logoutReceiver = new LogoutReceiver (this), logoutFilter);

			//set re-send function for asynchronous send
			randId = System.DateTime.Now.ToOADate ();
			// The action name ends with randId as a double string, so each instance listens only
			// for its own re-send signal.
			IntentFilter intentFilter = new IntentFilter ("ACTION_RESEND_" + randId.ToString ());
			RegisterReceiver (reSendReceiver = new ReSendReceiver (this), intentFilter);
		}
		//long click on a prirelix
		void lstBraleLio_ItemLongClick (object sender, AdapterView.ItemLongClickEventArgs args)
		{
			PrireLixClass prireLix = listAdapter.GetItemAtPosition (args.Position);
			DisplayLongClickMenu (prireLix);
		}
		protected override void OnStart ()
		{
			base.OnStart ();

			// Without a completed login, the screen starts Login and closes itself.
			if (GlobalClass.loginComplete) {
				//if coming from send later
				if (doNotReload) {
					// Consumed once, so returning from SendLater keeps the current list as it is.
					doNotReload = false;
					return;
				}

				//refresh
				lastSource = GlobalClass.GetPrireLixData (folderName);
				// Cached JSON for this folder name is shown at once. With no cache, the loading
				// indicator stays up until the fetch completes.
				if (lastSource != "") {
					getBraleLio = JsonConvert.DeserializeObject<BraleLio.JSON.GetBraleLio> (lastSource);
					DisplayBraleLio ();
				} else {
					ShowLoading ();
				}
				// The network fetch always runs here. It replaces the list only if its reply
				// differs from lastSource.
				GetBraleLio ();
				CheckTimeZone ();

				//clear any notifications
				try {
					NotificationManager nMgr = (NotificationManager)GetSystemService (Context.NotificationService);
					nMgr.CancelAll ();
				} catch {
				}
			} else {
				StartActivity (typeof(Login));
				Finish ();
			}
		}
		protected override void OnDestroy ()
		{
			UnregisterReceiver (logoutReceiver);
			// Both receivers were registered in OnCreate and are released here to pair with it.
			UnregisterReceiver (reSendReceiver);
			base.OnDestroy ();
		}
		void ComposeActionClick ()
		{
			StartActivity (typeof(Compose));
		}

		//create options menu
		public override bool OnCreateOptionsMenu (Xamarin.ActionbarSherlockBinding.Views.IMenu menu)
		{
			// The contextual menu is used while at least one item is selected; otherwise the
			// normal menu with refresh and compose is inflated.
			if (listAdapter != null && listAdapter.SelectedCount > 0) {
				//contextual menu
				SupportMenuInflater.Inflate (Resource.Menu.FolderDisplayContext, menu);

				//folder specific ops
				if (folderName.ToLower () != "open") {
					// Only the Open folder keeps Re-Send visible; Send Later also hides Move.
					if (folderName.ToLower () == "send later") {		
						menu.FindItem (Resource.Id.folderDisplayReSendMenu).SetVisible (false);
						menu.FindItem (Resource.Id.folderDisplayMoveMenu).SetVisible (false);
					} else {
						menu.FindItem (Resource.Id.folderDisplayReSendMenu).SetVisible (false);
					}
				}

				//set action bar color
				SetActionBarColor (true);

			} else {
				//normal menu
				SupportMenuInflater.Inflate (Resource.Menu.FolderDisplay, menu);

				//set action bar color
				SetActionBarColor (false);

				//get refresh button handle
				refreshItem = menu.FindItem (Resource.Id.folderDisplayRefreshButton);

				//if account = no send = disable send button
				if (GlobalClass.noSendUser) {
					menu.FindItem (Resource.Id.folderDisplayCompose).SetVisible (false);
				}

				//mark menu as loaded
				menuLoaded = true;

				//if refeshing, then show the animation
				if (refreshAnimActive) {
					// A refresh that started before the menu existed, or before this rebuild
					// replaced the action view, gets its spinner re-applied here.
					Refresh ();
				}
			}
			return true;
		}

		public override bool OnOptionsItemSelected (Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
		{
			switch (item.ItemId) {
			case Android.Resource.Id.Home:
				sideNavigationView.toggleMenu ();
				return true;
			case Resource.Id.folderDisplayCompose:
				StartActivity (typeof(Compose));
				OverridePendingTransition (0, 0); 
				return true;
			case Resource.Id.folderDisplaySearchButton:
				DisplaySearch ();
				return true;
			case Resource.Id.folderDisplayRefreshButton:
				GetBraleLio ();
				return true;
			case Resource.Id.FolderDisplayTrashMenu:
				// Trashing from a folder named trash, in any letter case, sends an empty target
				// folder instead of "Trash".
				if (folderName.ToLower () == "trash") {
					MoveSelectedBraleLioTo ("");
				} else {
					MoveSelectedBraleLioTo ("Trash");
				}
				return true;
			case Resource.Id.folderDisplayReSendMenu:
				DisplayReSendMenu ();
				return true;
			case Resource.Id.folderDisplayMoveMenu:
				DisplayMoveTo ();
				return true;
			default:
				return base.OnOptionsItemSelected (item);
			}
		}//end OnOptionsItemSelected

		//handle side menu click events
		public void onSideNavigationItemClick (int itemId)
		{
			switch (itemId) {
			case Resource.Id.side_navigation_menu_compose:
				StartActivity (typeof(Compose));
				break;
			case Resource.Id.side_navigation_menu_calendar:
				StartActivity (typeof(Calendar));
				break;
			case Resource.Id.side_navigation_menu_todo:
				StartActivity (typeof(Todo));
				break;
			case Resource.Id.side_navigation_menu_folders:
				StartActivity (typeof(FoldersList));
				break;
			case Resource.Id.side_navigation_menu_open:
				// These entries open a new FolderDisplay with only a folder name. Its folderId
				// then reads as 0, so GetBraleLioT queries by folderName.
				Intent openIntent = new Intent (this, typeof(FolderDisplay));
				openIntent.PutExtra ("folderName", "Open");
				this.StartActivity (openIntent);
				break;			
			case Resource.Id.side_navigation_menu_saved:
				Intent savedIntent = new Intent (this, typeof(FolderDisplay));
				savedIntent.PutExtra ("folderName", "Saved");
				this.StartActivity (savedIntent);
				break;
			case Resource.Id.side_navigation_menu_sent:
				Intent sentIntent = new Intent (this, typeof(FolderDisplay));
				sentIntent.PutExtra ("folderName", "Sent");
				this.StartActivity (sentIntent);
				break;
			case Resource.Id.side_navigation_menu_trash:
				Intent trashIntent = new Intent (this, typeof(FolderDisplay));
				trashIntent.PutExtra ("folderName", "Trash");
				this.StartActivity (trashIntent);
				break;
			case Resource.Id.side_navigation_menu_settings:
				StartActivity (typeof(Settings));
				break;
			case Resource.Id.side_navigation_menu_about:
				StartActivity (typeof(About));
				break;		
			case Resource.Id.side_navigation_menu_bralelio_on_facebook:
				GlobalClass.LaunchFacebook ();
				break;			
			case Resource.Id.side_navigation_menu_help:
				StartActivity (typeof(Help));
				break;			
			case Resource.Id.side_navigation_menu_logout:
				LogoutDo ();
				break;

			}
		}
		//search
		public override bool OnSearchRequested ()
		{
			DisplaySearch ();
			return base.OnSearchRequested ();
		}
		//back will close search
		public override void OnBackPressed ()
		{
			// Back first closes the filter, and clearing its text rebuilds the full list. Next it
			// closes the side menu, and only then does it leave the screen.
			if (txtFilter.Visibility == ViewStates.Visible) {
				txtFilter.Visibility = ViewStates.Gone;
				txtFilter.Text = "";
				return;
			}

			if (sideNavigationView.Visible) {
				sideNavigationView.hideMenu ();
				return;
			}
			// Pops to main
			base.OnBackPressed ();
		}

		//ACTION - get bralelio
		void GetBraleLio ()
		{		
			// Runs the fetch on a pool thread; GetBraleLioT posts each UI change back through
			// RunOnUiThread.
			ThreadPool.QueueUserWorkItem (o => GetBraleLioT ());
		}

		//THREAD - get bralelio
		void GetBraleLioT ()
		{
			//setup params
			List<string> paramNames = new List<string> ();
			List<string> paramValues = new List<string> ();	

			//get uri
			string uri = GlobalClass.apiUrl + @"getBraleLio3.php";

			//parameter
			if (folderId != 0) {
				//for default
				if (folderId < 0) {

					//special hard coded folders
					if (folderId == -1) {
						//admin logs
						paramNames.Add ("folderId");
						// -1 is passed through unchanged, together with adminLogs=true.
						paramValues.Add (folderId.ToString ());

						//admin logs
						paramNames.Add ("adminLogs");
						paramValues.Add ("true");
					} else {
						//send later
						paramNames.Add ("folderId");
						// Any other negative id is negated and flagged as send later. For example,
						// folderId -5 is sent as folderId 5 with sendLater=true.
						long theId = folderId * -1;
						paramValues.Add (theId.ToString ());

						//special send later
						paramNames.Add ("sendLater");
						paramValues.Add ("true");
					}

				} else {
					//special folders
					paramNames.Add ("folderId");
					paramValues.Add (folderId.ToString ());
				}
			} else {
				// With no folderId, the server is queried by folder name.
				paramNames.Add ("folderName");
				paramValues.Add (folderName);
			}

			//no rich text
			paramNames.Add ("noRichText");
			paramValues.Add ("true");

			//gets first record (msg)
			paramNames.Add ("onlyFirstRecord");
			paramValues.Add ("true");

			//show refresh
			RunOnUiThread (() => Refresh ());

			//get the data
			string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);


			//hide loading in case only background refresh
			RunOnUiThread (() => HideLoading ());

			//check the data
			try {
				// An empty reply, or one identical to lastSource, leaves the list untouched.
				// Otherwise the reply is cached under folderName and displayed. Deserialization
				// errors are swallowed, which keeps the previous list.
				if (jsonResp != "" && lastSource != jsonResp) {

					//store to avoid reloading every time
					lastSource = jsonResp;
			
					//desirialize
					getBraleLio = JsonConvert.DeserializeObject<BraleLio.JSON.GetBraleLio> (jsonResp);
			
					//save the results
					GlobalClass.StorePrireLixData (folderName, jsonResp);
				
					//display
					RunOnUiThread (() => DisplayBraleLio ());
				}
			} catch {
			}

			//get message fields
			if (getMessageFields) {
				// Cleared so that only the first fetch loads message fields; later fetches load
				// users.
				getMessageFields = false;
				GlobalClass.GetMessageFields ();
			} else {
				GlobalClass.GetUsers ();
			}
		}//end GetBraleLioT

		//show the prirelix
		void DisplayBraleLio ()
		{
			//hide loading
			HideLoading ();
		
			//if no filter
			string filter = "";
			// The filter applies only while the box is visible and holds non-blank text. A fresh
			// adapter is built on each call, and its last argument is false only for the admin
			// logs folder.
			if (txtFilter.Visibility == ViewStates.Visible && txtFilter.Text.Trim ().Length > 0) {
				filter = txtFilter.Text.Trim ();
			}

			//create adapter
			listAdapter = new PrireLixListAdapter (getBraleLio, filter, this, folderName.ToLower () != "admin logs"); 

			//set adapter
			lstBraleLio.Adapter = listAdapter;
		}
		//logout
		void LogoutDo ()
		{
			logoutDialog = new ProgressDialog (this);
			logoutDialog.SetMessage ("Logging out...");
			logoutDialog.SetCancelable (true);		
			logoutDialog.Indeterminate = true;		
			logoutDialog.Show ();

			//clear prefs
			try {
				// load the login credentials from preferences
				ISharedPreferences credPrefs = GetSharedPreferences ("PNPrefs", FileCreationMode.Private);
				// Only password and sessionId are removed from PNPrefs; other stored preferences
				// remain.
				ISharedPreferencesEditor credPrefsEditor = credPrefs.Edit ();

				//remove password and session
				credPrefsEditor.Remove ("password");
				credPrefsEditor.Remove ("sessionId");
				credPrefsEditor.Commit ();
			} catch {
			}

			//clear out gcm regid
			ThreadPool.QueueUserWorkItem (o => LogoutDoT (GlobalClass.gcmId));

			// Global login state is cleared at once, before the server logout finishes on the pool
			// thread. The GCM id was read before this and passed to the worker.
			GlobalClass.loginComplete = false;
			GlobalClass.users = null;
			GlobalClass.getFolders = null;
		}
		void LogoutDoT (string gcmId)
		{
			string uri = GlobalClass.apiUrl + "logoutDo.php";

			//if gcm not null, remove it
			if (gcmId != "") {
				// A non-empty GCM id is sent as removeGcmId; otherwise the logout is posted with
				// no parameters.
				string[] paramNames = { "removeGcmId" };
				string[] paramValues = { gcmId };
				GlobalClass.PostPageRequest (uri, paramNames, paramValues);
			} else {
				GlobalClass.PostPageRequest (uri); 
			}
			// The cookie container is dropped after the request, so later calls do not reuse its
			// cookies.
			GlobalClass.cookieContainer = null;

			//done, hide
			RunOnUiThread (() => logoutDialog.Dismiss ());

			//notify handler
			RunOnUiThread (() => {
				// The broadcast finishes each FolderDisplay registered for ACTION_LOGOUT. Then
				// Login is started and this activity finishes.
				Intent intent = new Intent ();
				intent.SetAction ("ACTION_LOGOUT");
				SendBroadcast (intent);
				// Pops to login
				StartActivity (typeof(Login));
				Finish ();
			});
		}//LogoutDoT
		void DisplaySearch ()
		{
			// Toggles the filter box; hiding it also clears the text, which restores the
			// unfiltered list.
			if (txtFilter.Visibility == ViewStates.Gone) {
				txtFilter.Visibility = ViewStates.Visible;
				txtFilter.RequestFocus ();
			} else {
				txtFilter.Visibility = ViewStates.Gone;
				txtFilter.Text = "";
			}
		}
		//long click menu
		void DisplayLongClickMenu (PrireLixClass item)
		{
			// The options depend on the folder and the item's state. Each label doubles as the
			// action key matched in PrireLixSelection, so the two sets of strings must stay
			// identical.
			List<string> options = new List<string> ();
			options.Add ("View");

			//no trash when its in trash folder
			if (folderName != "Trash") {
				options.Add ("Trash");
			}

			//no save when its in save folder
			if (folderName != "Saved") {
				options.Add ("Save");
			}

			//read/unread
			if (item.unread) {
				options.Add ("Mark as read");
			} else {
				options.Add ("Mark as unread");
			}
			//silence
			if (item.silence) {
				options.Add ("Un-Silence");
			} else {
				options.Add ("Silence");
			}

			string[] items = options.ToArray ();

			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder (this);
			// The title falls back from subject to message text to display names when the earlier
			// ones are empty.
			if (item.subject != "") {
				builder.SetTitle (item.subject);
			} else if (item.msgText != "") {
				builder.SetTitle (item.msgText);
			} else {
				builder.SetTitle (item.displayNames);
			}
			builder.SetItems (items, delegate(object sender, DialogClickEventArgs args) {
				// args.Which indexes the same array that was passed to SetItems.
				int id = args.Which;
				PrireLixSelection (items [id], item);
			});
			Android.App.AlertDialog theDialog = builder.Create ();
			theDialog.Show ();
		}//end DisplayLongClickMenu

		//select from popup menu
		void PrireLixSelection (string action, PrireLixClass item)
		{
			// Dispatches on the menu label text chosen in DisplayLongClickMenu.
			if (action == "View") {	
				ShowPrireLix (item);
			}
			if (action == "Trash") {
				// Mirrors the Trash menu item: inside a trash folder the target is an empty
				// string.
				if (folderName.ToLower () == "trash") {
					MovePrireLix (item.msgId, "");
				} else {
					MovePrireLix (item.msgId, "Trash");
				}
			}
			if (action == "Save") {
				MovePrireLix (item.msgId, "Save");
			}
			if (action == "Mark as read") {
				UpdateUnread (false, item);
			}
			if (action == "Mark as unread") {
				UpdateUnread (true, item);
			}
			if (action == "Silence") {
				UpdateSilence (true, item);
			}
			if (action == "Un-Silence") {
				UpdateSilence (false, item);
			}
		}//end PrireLixSelection
	
		//open a prirelix
		void ShowPrireLix (PrireLixClass item)
		{
			//mark prirelix as read
			if (item.unread) {
				// Marks the item read only in the list; this method makes no server call.
				item.unread = false;
				listAdapter.NotifyDataSetChanged ();
			}
		
			//open prirelix and pass selection
			Intent prireLixIntent = new Intent (this, typeof(PrireLixDisplay));
			// folderId and folderName are forwarded together with the message id.
			prireLixIntent.PutExtra ("msgId", item.msgId);
			prireLixIntent.PutExtra ("folderId", folderId);
			prireLixIntent.PutExtra ("folderName", folderName);
			StartActivity (prireLixIntent);
		}//end ShowPrireLix

		//move PrireLix
		void MovePrireLix (long msgId, string toFolder)
		{
			// Single moves show the blocking "Moving PrireLix..." dialog.
			MovePrireLix (msgId, toFolder, false);
		}

		//move PrireLix
		//skipLoading is when we are moving multiple bralelio
		void MovePrireLix (long msgId, string toFolder, bool skipLoading)
		{
			// Batch moves skip the dialog and the removal after success, because
			// MoveSelectedBraleLioTo has already removed the items locally.
			if (!skipLoading) {
				ShowLoading ("Moving PrireLix...");
			}

			//start thread
			ThreadPool.QueueUserWorkItem (o => MovePrireLixT (msgId, toFolder, skipLoading));			
		}//end MovePrireLix
		
		//move PrireLix
		void MovePrireLixT (long msgId, string toFolder, bool skipLoading)
		{
			//uri
			try {
				string uri = GlobalClass.apiUrl + "movePrireLix.php";
				string[] paramNames = { "msgId", "&folder" };
				string[] paramValues = { msgId.ToString (), toFolder };

				//get query
				string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);

				//desirialize
				BraleLio.JSON.Status status = JsonConvert.DeserializeObject<Status> (jsonResp) ?? GlobalClass.NoResponseStatus ();

				//write results
				RunOnUiThread (() => {
					// A null reply falls back to NoResponseStatus. OK or DONE removes the item and
					// redisplays in single mode, which also hides the dialog. ERR shows the server
					// message in either mode, and any other status changes nothing.
					if (status.status == "OK" || status.status == "DONE") {	
						if (!skipLoading) {
							//remove PrireLix
							RemovePrireLix (msgId);

							//refresh
							DisplayBraleLio ();
						}
					} else if (status.status == "ERR") {
						if (!skipLoading) {
							HideLoading ();
						}
						GlobalClass.MsgBox (status.message, this);
					}
				});
			} catch {
				// Exceptions, such as a failed request, only close the dialog, and only in single
				// mode.
				RunOnUiThread (() => {
					if (!skipLoading) {
						HideLoading ();
					}
				});
			}
		}//end MovePrireLixT
	
		//removes a prirelix from interface
		void RemovePrireLix (long msgId)
		{
			try {
				// Walks backwards so that removing an element does not skip the next one. Each
				// element is re-deserialized only to compare its id, and every match is removed.
				// Errors, such as getBraleLio not yet being loaded, are ignored.
				for (int i = getBraleLio.bralelio.Count - 1; i >= 0; i--) {
					if (JsonConvert.DeserializeObject<BraleLio.JSON.PrireLix> (getBraleLio.bralelio [i].ToString ()).id == msgId) {
						getBraleLio.bralelio [i].Remove ();
					}
				}
			} catch {
			}
		}//end RemovePrireLix

		//mark as unread in DB
		void UpdateUnread (bool markAsUnread, PrireLixClass item)
		{
			// The list shows the change at once, before the request is queued on a pool thread.
			item.unread = markAsUnread;
			listAdapter.NotifyDataSetChanged ();
			ThreadPool.QueueUserWorkItem (o => UpdateUnreadT (markAsUnread, item.msgId));
		}//end UpdateUnnread
		void UpdateUnreadT (bool unread, long msgId)
		{
			//uri
			try {
				// The flag is sent as "1" for unread and "0" for read.
				string yn = "0";
				if (unread) {
					yn = "1";
				}

				string uri = GlobalClass.apiUrl + "updateUnread.php";
				string[] paramNames = { "msgId", "&unread" };
				string[] paramValues = { msgId.ToString (), yn };

				//get query
				string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);
				bool ok = false;
				if (JsonConvert.DeserializeObject<Status> (jsonResp).status == "OK") {
					ok = true;
				}
			} catch {
			}
		}//end UpdateUnnreadT

		void ShowLoading (string text)
		{
		
			// A new dialog replaces the field on each call, so HideLoading dismisses only the
			// latest one.
			loadDialog = new ProgressDialog (this);
			loadDialog.SetMessage (text);
			loadDialog.SetCancelable (true);		
			loadDialog.Indeterminate = true;		
			loadDialog.Show ();

		}//end Showloading
		/// <summary>
		/// Once the menu exists, loading is shown as the refresh spinner rather than a blocking
		/// dialog.
		/// </summary>
		void ShowLoading ()
		{
			//if menu loaded then we are refreshing
			if (menuLoaded) {	
				Refresh ();
			} else { 
				//setup loading
				ShowLoading ("Loading folder...");
			}
		}//end Showloading
		void HideLoading ()
		{
			// Also stops the refresh spinner, so this one call ends both the dialog path and the
			// background-refresh path.
			if (loadDialog != null) {
				loadDialog.Dismiss ();
			}		
			CompleteRefresh ();			
		}//end HideLoading

		void Refresh ()
		{
			// The flag is set even when the menu is not ready, so OnCreateOptionsMenu can start
			// the spinner later.
			refreshAnimActive = true;
			try {
				if (menuLoaded) {
					// An infinitely rotating image replaces the refresh button's action view until
					// CompleteRefresh clears it.
					LayoutInflater inflator = (LayoutInflater)this.GetSystemService (Context.LayoutInflaterService);
					ImageView refreshImage = (ImageView)inflator.Inflate (Resource.Layout.Refresh, null);
					Android.Views.Animations.Animation rotation = AnimationUtils.LoadAnimation (this, Resource.Animation.rotate);
					rotation.RepeatCount = Android.Views.Animations.Animation.Infinite;
					refreshImage.StartAnimation (rotation);
					refreshItem.SetActionView (refreshImage);
				}
			} catch {
			}
		}

		void CompleteRefresh ()
		{
			//stop aniation and display refresh button
			refreshAnimActive = false;
			// Errors, such as a missing action view, are ignored.
			try {
				if (menuLoaded) {
					refreshItem.ActionView.ClearAnimation ();
					refreshItem.SetActionView (null);
				}
			} catch {
			}
		}//end CompleteRefresh
	
		void CheckTimeZone ()
		{
			// Starts true, so a failure while reading the offsets still sends an update.
			bool update = true;
			//check timezone
			try {
				double userOffset = GlobalClass.GetTimeZoneOffset ();
				// A change in either the daylight-time name or the offset triggers an update;
				// matching values skip the request.
				if (GlobalClass.cTimeZone.DaylightName != TimeZone.CurrentTimeZone.DaylightName || userOffset != GlobalClass.cTimeZoneOffset) {
					update = true;
				} else {
					update = false;
				}
			} catch {
			}

			//update
			if (update) {
				UpdateTimeZone ();
			}
		}

		//api call to update the time zone
		void UpdateTimeZone ()
		{
			//start thread
			ThreadPool.QueueUserWorkItem (o => UpdateTimeZoneT ());			
		}//end UpdateTimeZone

		//api call to update the time zone
		void UpdateTimeZoneT ()
		{
			try {
				//uri
				string uri = GlobalClass.apiUrl + "updateMyTimezone.php";

				double userOffset = GlobalClass.GetTimeZoneOffset ();
				string[] paramNames = { "to" };
				string[] paramValues = { userOffset.ToString () };

				//get query
				string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);

				//desirialize
				BraleLio.JSON.Status status = JsonConvert.DeserializeObject<Status> (jsonResp);

				//write results
				if (status.status == "OK") {
					// The values are cached only on OK, so CheckTimeZone keeps retrying until the
					// server accepts the update.
					GlobalClass.cTimeZoneOffset = userOffset;
					GlobalClass.cTimeZone = TimeZone.CurrentTimeZone;
				}
			} catch {
			}
		}//end UpdateTimeZoneT

		void SetActionBarColor (bool multiSelectOn)
		{
			try {
				ColorDrawable newColor;
				// One color marks multi-select mode and the other the normal menu. Color-parsing
				// and action-bar errors are ignored.
				if (multiSelectOn) {
					newColor = new ColorDrawable (Color.ParseColor ("#0000FF"));
				}else{
					newColor = new ColorDrawable (Color.ParseColor ("#B22447"));
				}
				this.ActionBar.SetBackgroundDrawable (newColor);
			} catch {
			}
		}//end SetActionBarColor
	
		void MoveSelectedBraleLioTo (string toFolder)
		{
			//do the move
			foreach (long msgId in listAdapter.SelectedBraleLio()) {
				//move to remote
				MovePrireLix (msgId, toFolder, true);
				//remove from local data source
				RemovePrireLix (msgId);
			}

			// Each selected item was queued for a remote move in batch mode and removed from
			// getBraleLio at once, without waiting for the server. Clearing lastSource makes the
			// next fetch display even if it matches an earlier reply. The menu is invalidated so
			// OnCreateOptionsMenu re-checks the selection.
			lastSource = "";
			DisplayBraleLio ();
			InvalidateOptionsMenu ();
		}//end MoveSelectedBraleLioTo

		void DisplayMoveTo ()
		{
			List<string> folderNames = new List<string> ();

			//build folders list to display
			try {			
				if (GlobalClass.getFolders != null) {
					// Each folder entry is a JSON token parsed on its own, and the four built-in
					// names are recapitalized for display.
					for (int folderCount = GlobalClass.getFolders.folders.Count,j=0; j < folderCount; j++) {
						//get folder
						BraleLio.JSON.Folder folder = JsonConvert.DeserializeObject<BraleLio.JSON.Folder> (GlobalClass.getFolders.folders [j].ToString ());
						if (folder.folderName != null) {
							//hard coded folders
							string fn = folder.folderName;
							if (fn.ToLower () == "open") {
								fn = "Open";
							}
							if (fn.ToLower () == "saved") {
								fn = "Saved";
							}
							if (fn.ToLower () == "trash") {
								fn = "Trash";
							}
							if (fn.ToLower () == "archive") {
								fn = "Archive";
							}

							//don't display the current folder or special folders
							if (fn.ToLower () != folderName.ToLower () && fn.ToLower () != "resend" && fn.ToLower () != "sent" && fn.ToLower () != "sent emails" && fn.ToLower () != "text messages") {
								// The current folder and the sent, resend and text-message folders
								// are left out, comparing case-insensitively.
								folderNames.Add (fn);
							} 
						}
					}
				}
			} catch (Exception) {
			}				

			//display a folder menu
			if (folderNames.Count > 0) {
				// No dialog appears when no folders are loaded or none remain after filtering.
				string[] moveTo = folderNames.ToArray ();
				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder (this);
				builder.SetTitle ("Select Folder");
				builder.SetItems (moveTo, delegate(object sender, DialogClickEventArgs args) {	
					int id = args.Which;
					MoveSelectedBraleLioTo (moveTo [id]);
				});
				Android.App.AlertDialog theDialog = builder.Create ();
				theDialog.Show ();
			}
		}//end DisplayMoveTo
	
		void DisplayReSendMenu ()
		{
			if (folderName.ToLower () == "send later") {
				GlobalClass.MsgBox ("Send Later BraleLio cannot be Re-Sent.", this);
				return;
			}
			if (folderName.ToLower () == "admin logs") {
				GlobalClass.MsgBox ("Admin Logs cannot be Re-Sent.", this);
				return;
			}

			// ReSendSelection parses these labels back into minutes, so their wording and leading
			// numbers must stay as they are.
			List<string> options = new List<string> ();
			options.Add ("Specific Date & Time...");
			options.Add ("1 Week");
			options.Add ("1 Day");
			options.Add ("2 Hours");
			options.Add ("1 Hour");
			options.Add ("45 Minutes");
			options.Add ("30 Minutes");
			options.Add ("20 Minutes");
			options.Add ("15 Minutes");
			options.Add ("10 Minutes");
			options.Add ("5 Minutes");
			options.Add ("1 Minute");

			string[] resends = options.ToArray ();

			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder (this);

			builder.SetTitle ("Select Re-Send option");
			builder.SetItems (resends, delegate(object sender, DialogClickEventArgs args) {	
				int id = args.Which;
				ReSendSelection (resends [id]);
			});
			Android.App.AlertDialog theDialog = builder.Create ();
			theDialog.Show ();
		}//end DisplayReSendMenu

		void ReSendSelection (string text)
		{
			// The custom option opens SendLater with msgId -1 and this instance's randId.
			// doNotReload keeps OnStart from rebuilding the list on return.
			if (text == "Specific Date & Time...") {
				//open send later
				doNotReload = true;
				Intent intent = new Intent (this, typeof(SendLater));
				long msgId = -1;
				intent.PutExtra ("msgId", msgId);
				intent.PutExtra ("randId", randId);
				StartActivity (intent);
			} else {
				int minutes = 0;
				if (text == "1 Week") {
					// 7 * 24 * 60 = 10080 minutes.
					minutes = 7 * 24 * 60; //1 week
				} else if (text == "1 Day") {
					minutes = 24 * 60; //1 day
				} else if (text == "2 Hours") {
					minutes = 120; //2 hours
				} else if (text == "1 Hour") {
					minutes = 60; //1 hour
				} else {
					// The remaining labels start with a one- or two-digit count. "45 Minutes"
					// yields "45", and "5 Minutes" yields "5 ", which Convert.ToInt32 accepts
					// because trailing white space is allowed.
					minutes = Convert.ToInt32 (text.Substring (0, 2));
				}

				//resend
				ReSendSelectedBraleLio (minutes);
			}

		}//end ReSendSelection

		//re-sends the selected bralelio after the given minutes
		public void ReSendSelectedBraleLio (int minutes)
		{
			//do the re-send
			foreach (long msgId in listAdapter.SelectedBraleLio()) {
				//re-send on remote
				ReSendPrireLix (msgId, minutes);
				//remove from local data source
				RemovePrireLix (msgId);
			}

			// Follows the same pattern as MoveSelectedBraleLioTo: queue each remote call, drop the
			// item locally, then rebuild the list and refresh the menu. It is public because
			// ReSendReceiver calls it.
			lastSource = "";
			DisplayBraleLio ();
			InvalidateOptionsMenu ();
		}//end ReSendSelectedBraleLio

		//re-sends a prirelix after the given minutes
		void ReSendPrireLix (long msgId, int minutes)
		{	
			//start thread
			ThreadPool.QueueUserWorkItem (o => ReSendPrireLixT (msgId, minutes));			
		}//end ReSendPrireLix

		//re-sends a prirelix after the given minutes
		void ReSendPrireLixT (long msgId, int minutes)
		{
			//uri
			try {
				string uri = GlobalClass.apiUrl + "resendPrireLix.php";
				string[] paramNames = { "msgId", "&minutes", "&cmdQueue" };
				// Each request sends the message id, the delay in minutes and cmdQueue=true.
				string[] paramValues = { msgId.ToString (), minutes.ToString (), "true" };

				//get query
				string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);

				//desirialize
				BraleLio.JSON.Status status = JsonConvert.DeserializeObject<Status> (jsonResp) ?? GlobalClass.NoResponseStatus ();

				//write results
				RunOnUiThread (() => {
					// OK needs no UI change, and ERR shows the server message. A null reply falls
					// back to NoResponseStatus.
					if (status.status == "OK") {		
					}	
					else if (status.status == "ERR") {
						GlobalClass.MsgBox (status.message, this);
					}
				});
			} catch {
			}
		}//end ReSendPrireLixT
	
		//silence in DB
		void UpdateSilence (bool silence, PrireLixClass item)
		{
			// The list shows the new state at once, before the request is queued.
			item.silence = silence;
			listAdapter.NotifyDataSetChanged ();
			ThreadPool.QueueUserWorkItem (o => UpdateSilenceT (silence, item.msgId));
		}//end UpdateSilence
		void UpdateSilenceT (bool silence, long msgId)
		{
			//uri
			try {
				string yn = "0";
				if (silence) {
					yn = "1";
				}

				string uri = GlobalClass.apiUrl + "updateSilence.php";
				string[] paramNames = { "msgId", "&silence" };
				string[] paramValues = { msgId.ToString (), yn };

				//get query
				string jsonResp = GlobalClass.PostPageRequest (uri, paramNames, paramValues);
				bool ok = false;
				if (JsonConvert.DeserializeObject<Status> (jsonResp).status == "OK") {
					ok = true;
				}

			} catch {
			}
		}//end UpdateSilenceT
	
		//logout
		class LogoutReceiver : BroadcastReceiver
		{
			/// <summary>
			/// The activity to finish; this receiver is registered for ACTION_LOGOUT in OnCreate.
			/// </summary>
			FolderDisplay folderDisplay;

			public LogoutReceiver (FolderDisplay _folderDisplay)
			{
				folderDisplay = _folderDisplay;
			}

			public override void OnReceive (Context context, Intent intent)
			{
				folderDisplay.Finish ();
			}
		}//end LogoutReceiver

		class ReSendReceiver : BroadcastReceiver
		{
			FolderDisplay folderDisplay;

			public ReSendReceiver (FolderDisplay _folderDisplay)
			{
				folderDisplay = _folderDisplay;
			}

			public override void OnReceive (Context context, Intent intent)
			{
				// The delay comes from GlobalClass rather than from the intent, and it is reset to
				// 0 after use.
				folderDisplay.ReSendSelectedBraleLio (GlobalClass.reSendMinutes);
				GlobalClass.reSendMinutes = 0;
			}
		}//end ReSendReceiver
	}
}
