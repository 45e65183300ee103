/*
 * Lists calendar items in a filterable list inside a layout with a side navigation menu. OnCreate
 * shows the last cached JSON response at once if there is one, and each OnStart fetches a fresh
 * copy on a pool thread. A changed response replaces the cache and redraws the list on the UI
 * thread. Loading shows as a progress dialog or, once the options menu exists, as a spinning
 * refresh action; HideLoading stops both. Logout and the ACTION_LOGOUT receiver work as in About.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.Text.Method;
using Android.Text.Style;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Views;
using com.devspark.sidenavigation;
using System.Threading;
using Android.Webkit;
using System.Globalization;
using Newtonsoft.Json;
using BraleLio.JSON;

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]			
	public class Calendar : SherlockActivity, ISideNavigationCallback
	{	
		ListView lstCalendar;
		CalendarListAdapter listAdapter;
		EditText txtFilter;
		/// <summary>
		/// Raw JSON of the last response shown. Comparing against it skips parsing and redrawing
		/// when the server returns the same text; an empty value means nothing is cached yet.
		/// </summary>
		string lastSource = "";
		
		#region Views
		SideNavigationView sideNavigationView;
		private ProgressDialog loadDialog;
		private ProgressDialog logoutDialog;
		#endregion
		
		/// <summary>
		/// Parsed form of lastSource, which DisplayCalendarItems passes to each new adapter.
		/// </summary>
		private GetCalendarItems getCalendarItems;
		private Xamarin.ActionbarSherlockBinding.Views.IMenuItem refreshItem = null;
		/// <summary>
		/// Set by Refresh and cleared by CompleteRefresh. If a fetch starts before the menu exists,
		/// OnCreateOptionsMenu sees this flag and starts the spinner then.
		/// </summary>
		private bool refreshAnimActive = false;
		/// <summary>
		/// Becomes true once OnCreateOptionsMenu has run. Until then refreshItem is null, so
		/// loading falls back to a dialog.
		/// </summary>
		private bool menuLoaded = false;
		private LogoutReceiver logoutReceiver;
		
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			
			SetContentView(Resource.Layout.calendarlist);
			sideNavigationView = FindViewById<SideNavigationView>(Resource.Id.side_navigation_view);
			sideNavigationView.setMenuItems(Resource.Menu.side_navigation_menu);
			sideNavigationView.setMenuClickCallback(this);
			
			txtFilter = FindViewById<EditText>(Resource.Id.txtFilter);
			// Every change to the text rebuilds the adapter with the current filter.
			txtFilter.TextChanged += delegate
			{
				DisplayCalendarItems();
			};
			
			lstCalendar = FindViewById<ListView>(Resource.Id.lstCalendar);
			
			Title = " Calendar";
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetIcon(Resource.Drawable.ic_launcher);
			
			// The cached copy lets the list appear before the network answers. With no cache, the
			// loading indicator stays until GetCalendarItemsT finishes.
			lastSource = GlobalClass.GetPrireLixData("pn5_calendar.dat");
			
			if (lastSource != "") {
				getCalendarItems = JsonConvert.DeserializeObject <GetCalendarItems>(lastSource);
				DisplayCalendarItems();
			} else
				ShowLoading();
			
			IntentFilter filter = new IntentFilter("ACTION_LOGOUT");
            logoutReceiver = new LogoutReceiver(this);
            this.RegisterReceiver(logoutReceiver, filter);
		
		}
		
        protected override void OnStart ()
		{
			base.OnStart ();
			
			if (GlobalClass.loginComplete) {
				// Refetches on every start, so coming back to this screen refreshes the list.
				GetCalendarItems();
				
				try
	        	{
		            NotificationManager notificationManager = GetSystemService (Context.NotificationService) as NotificationManager;
		            notificationManager.CancelAll ();
	        	}
	        	catch {}
			} else {
				this.StartActivity (typeof (Login));
				this.Finish();
			}
  
		}

		protected override void OnDestroy ()
		{
			this.UnregisterReceiver (logoutReceiver);
			base.OnDestroy ();
		}
		
		public override bool OnCreateOptionsMenu (Xamarin.ActionbarSherlockBinding.Views.IMenu menu)
		{
		   	this.SupportMenuInflater.Inflate(Resource.Menu.calendar_menu, menu);
			// Kept so Refresh and CompleteRefresh can swap its action view.
			refreshItem = menu.FindItem(Resource.Id.action_refresh);
			
    		menuLoaded = true;
			// A fetch that began before the menu was built, when Refresh ran with menuLoaded
			// false, gets its spinner now.
			if (refreshAnimActive == true) 
				Refresh();
			 
           	return true;
		}
		public override bool OnOptionsItemSelected (Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
		{
           switch (item.ItemId)
		   {
		   		case global::Android.Resource.Id.Home:
        		sideNavigationView.toggleMenu();
				return true;
				
				case Resource.Id.action_new:
				return true;
				
				case Resource.Id.action_search:
				DisplaySearch();
				return true;
				
				case Resource.Id.action_refresh:
				GetCalendarItems();
				return true;
				
                default:
                   return base.OnOptionsItemSelected(item);
                }

		}
		/// <summary>
		/// The device search key toggles the same filter box as the search action.
		/// </summary>
		public override bool OnSearchRequested()
		{
			DisplaySearch();
			
			return base.OnSearchRequested();
		}
		
		public override void OnBackPressed()
		{
			// Back closes the filter first and clears its text, which redraws the full list. It
			// then closes the side menu, and only after that leaves the screen.
			if (txtFilter.Visibility == ViewStates.Visible) {
				txtFilter.Visibility = ViewStates.Gone;
				txtFilter.Text = "";
				return;
			}
			if (sideNavigationView.Visible == true) {
				sideNavigationView.hideMenu();
				return;
			}
			
			base.OnBackPressed ();
		}
		
		#region ISideNavigationCallback implementation

		public void onSideNavigationItemClick (int itemId)
		{
			
			switch (itemId) {
			case Resource.Id.side_navigation_menu_compose:
				StartActivity(typeof (Compose));
				break;
				
			case Resource.Id.side_navigation_menu_calendar:
				StartActivity(typeof (Calendar));
				break;
				
			case Resource.Id.side_navigation_menu_todo:
				StartActivity (typeof (Todo));
				break;
				
			case Resource.Id.side_navigation_menu_folders:
				StartActivity(typeof (FoldersList));
				break;
				
			case Resource.Id.side_navigation_menu_open:
				{
				Intent getAct = new Intent (this, typeof (FolderDisplay));
                    getAct.PutExtra ("folderName", "Open");
                    StartActivity (getAct);
				}
				break;
				
			case Resource.Id.side_navigation_menu_saved:
				{
				Intent getAct = new Intent (this, typeof (FolderDisplay));
                    getAct.PutExtra ("folderName", "Saved");
                    StartActivity (getAct);
				}
				break;
				
			case Resource.Id.side_navigation_menu_sent:
				{
				Intent getAct = new Intent (this, typeof (FolderDisplay));
                    getAct.PutExtra ("folderName", "Sent");
                    this.StartActivity (getAct);
				}
				break;
				
			case Resource.Id.side_navigation_menu_trash:
				{
				Intent getAct = new Intent (this, typeof (FolderDisplay));
                    getAct.PutExtra ("folderName", "Trash");
                    StartActivity (getAct);
				}
				break;
				
			case Resource.Id.side_navigation_menu_settings:
				StartActivity (typeof (Settings));
				break;
				
			case Resource.Id.side_navigation_menu_about:
				StartActivity (typeof (About));
				break;
				
			case Resource.Id.side_navigation_menu_bralelio_on_facebook:
				GlobalClass.LaunchFacebook();
				break;
				
				
			case Resource.Id.side_navigation_menu_help:
				StartActivity (typeof (Help));
				break;
				
			case Resource.Id.side_navigation_menu_logout:
				this.LogoutDo();
				break;
			}
		}
		
		#endregion
		
		/// <summary>
		/// Hiding the box also clears it, and clearing it fires TextChanged, so the list is redrawn
		/// unfiltered.
		/// </summary>
		void DisplaySearch()
		{
			if (txtFilter.Visibility == ViewStates.Gone) {
				txtFilter.Visibility = ViewStates.Visible;
				txtFilter.RequestFocus();
			} else {
				txtFilter.Visibility = ViewStates.Gone;
				txtFilter.Text = "";
			}
		}
		
		private void LogoutDo ()
		{
			logoutDialog = new ProgressDialog (this);
		    logoutDialog.SetMessage ("Logging out...");
		    logoutDialog.SetCancelable (true);
		    logoutDialog.Indeterminate = true;
             
		    logoutDialog.Show ();
			
			try
			{
				var editor = this.GetSharedPreferences("PNPrefs", FileCreationMode.Private).Edit();
				editor.Remove("password");
				editor.Remove("sessionId");
				editor.Commit();
			}
			catch{}
			
			// The server logout runs on a pool thread while the globals are cleared at once;
			// LogoutDoT finishes its work on the UI thread.
			ThreadPool.QueueUserWorkItem (o => LogoutDoT(GlobalClass.gcmId));
			GlobalClass.loginComplete = false;
			GlobalClass.users = null;
			GlobalClass.getFolders = null;
		}
		
		void LogoutDoT(string gcmId)
		{
			string logoutUrl = GlobalClass.apiUrl+"logoutDo.php";
			
			// A non-empty gcmId is sent as "removeGcmId"; otherwise the request carries no
			// parameters.
			if (gcmId != "") {
				string[] parameterNames = {"removeGcmId"};
	        	string[] parameterValues = {gcmId};
				GlobalClass.PostPageRequest (logoutUrl, parameterNames, parameterValues);
			} else
				GlobalClass.PostPageRequest (logoutUrl);
			
			GlobalClass.cookieContainer = null;
			
			RunOnUiThread (() => {
				
			    logoutDialog.Dismiss();
				
				Intent getAct = new Intent ();
	            getAct.SetAction("ACTION_LOGOUT");
	            this.SendBroadcast (getAct);
				
				this.StartActivity (typeof (Login));
				this.Finish();
				
				});
		}
		
		void GetCalendarItems()
        {
			// Keeps the network work off the UI thread; each call queues a separate fetch.
			ThreadPool.QueueUserWorkItem (o => GetCalendarItemsT());
        }
		
		void GetCalendarItemsT()
        {
			List<string> parameterNames = new List<string> ();
        	List<string> parameterValues = new List<string> ();
			string ourUrl = GlobalClass.apiUrl+"getCalendarItemsAll3.php";
			
			// The request carries one parameter, weeks=52, sent as a string.
			parameterNames.Add("weeks");
			parameterValues.Add("52");
			
			// Refresh touches views, so it is posted to the UI thread before the blocking request
			// starts.
			RunOnUiThread (() => {
				
		       	Refresh();
				
				});
			
			// Blocks this pool thread until the response text comes back.
			var PNData = GlobalClass.PostPageRequest(ourUrl, parameterNames, parameterValues);
			
			// Loading stops even when the response turns out empty or unusable.
			RunOnUiThread (() => {
				
		       	HideLoading();
				
				});
			
			try{
				// An empty response keeps the current list, and identical text skips parsing, the
				// cache write and the redraw. For example, on a first run lastSource is "", so any
				// non-empty reply is parsed, stored in "pn5_calendar.dat" and shown.
				if (PNData != "" && (lastSource != PNData)) {
					lastSource = PNData;
					getCalendarItems = JsonConvert.DeserializeObject <GetCalendarItems>(PNData);
					GlobalClass.StorePrireLixData("pn5_calendar.dat", PNData);
					RunOnUiThread (() => {
						DisplayCalendarItems();
					});
				}
			} catch {}  // Ignore on catch error
			
			// Get list of users
			GlobalClass.GetUsers();
		}
		
		void DisplayCalendarItems()
		{
			// Also reached from the cached path in OnCreate, where loadDialog is still null;
			// HideLoading checks for null.
			HideLoading();
			
			string filter = "";
			
			// Text in a hidden box is ignored and surrounding spaces are trimmed, so "  meet "
			// filters by "meet" and "   " shows everything.
			if ((txtFilter.Visibility == ViewStates.Visible) && (txtFilter.Text.Trim().Length > 0)) {
				filter = txtFilter.Text.Trim();
			}
			
			// Builds a new adapter from the whole parsed result plus the filter each time, instead
			// of updating the old one.
			listAdapter = new CalendarListAdapter(getCalendarItems, filter, this);
			lstCalendar.Adapter = listAdapter;
		}
		
		void ShowLoading (string text)
		{
			loadDialog = new ProgressDialog (this);
		    loadDialog.SetMessage (text);
		    loadDialog.SetCancelable (true);
		    loadDialog.Indeterminate = true;
             
		    loadDialog.Show ();
		}
		/// <summary>
		/// Before the menu exists a dialog is used; after that, the spinning refresh action takes
		/// its place.
		/// </summary>
		void ShowLoading ()
		{
    		if (menuLoaded == true) {
        		Refresh();
				return;
    		}
			ShowLoading("Loading calendar...");
		}
		void HideLoading ()
		{
			// loadDialog stays null when no dialog was ever shown, such as when OnCreate used the
			// cache.
			if (loadDialog != null) loadDialog.Dismiss ();
			
			CompleteRefresh();
		}
		private void Refresh()
        {
			// Set before the menu check, so OnCreateOptionsMenu can start the spinner later if the
			// menu is not built yet.
			refreshAnimActive = true;
			
			try {
				if (menuLoaded == true) {
					ImageView refreshActionView = (ImageView)(((LayoutInflater)GetSystemService (LayoutInflaterService)).Inflate (Resource.Layout.actionbar_proggress, null));
					
					var rotation = AnimationUtils.LoadAnimation (this, Resource.Animation.clockwise_refresh);
					// Spins until CompleteRefresh clears the animation and removes the view.
					rotation.RepeatCount = Animation.Infinite;
					refreshActionView.StartAnimation (rotation);
					refreshItem.SetActionView (refreshActionView);
				}
			} catch {} // Ignore if error
        }
		private void CompleteRefresh()
        {          
			refreshAnimActive = false;

			// When no spinner was set, ActionView is null; the resulting exception is swallowed by
			// the catch below.
			try {
				if (menuLoaded == true) {
					refreshItem.ActionView.ClearAnimation ();
					refreshItem.SetActionView (null);
				}
			} catch {} // Ignore if error
        }
		
		/// <summary>
		/// Finishes this Calendar when an ACTION_LOGOUT broadcast arrives.
		/// </summary>
		private class LogoutReceiver: BroadcastReceiver
        {
            public LogoutReceiver (Calendar _activity)
            {
                activity = _activity;
            }
			Calendar activity;
            public override void OnReceive (Context context, Intent intent)
            {
                activity.Finish ();
            }
        }
	}
}
