using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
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

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]			
	public class About : SherlockActivity, ISideNavigationCallback
	{
		#region Views
		SideNavigationView sideNavigationView;
		#endregion
		
		/// <summary>
		/// Created by LogoutDo and dismissed by LogoutDoT once the server call has returned.
		/// </summary>
		private ProgressDialog logoutDialog;
		/// <summary>
		/// Kept in a field so OnDestroy can unregister the same instance that OnCreate registered.
		/// </summary>
		private LogoutReceiver logoutReceiver;
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			
			SetContentView(Resource.Layout.about);
			sideNavigationView = FindViewById<SideNavigationView>(Resource.Id.side_navigation_view);
			sideNavigationView.setMenuItems(Resource.Menu.side_navigation_menu);
			sideNavigationView.setMenuClickCallback(this);
			
			Title = " About";
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetIcon(Resource.Drawable.ic_launcher);
			
			// GetVersion returns an empty string when the lookup fails, so the label then reads
			// just "v".
			FindViewById<TextView>(Resource.Id.txtVersion).Text = "v"+GetVersion();
			FindViewById<TextView>(Resource.Id.txtCopyright).Text = "Copyright © 2011-"+System.DateTime.Now.Year.ToString()+" Northwind Apps, Inc. All Right Reserved";
			
			// About and any other screen registered for this action finish when LogoutDoT
			// broadcasts it, so they do not stay behind Login.
			IntentFilter filter = new IntentFilter("ACTION_LOGOUT");
            logoutReceiver = new LogoutReceiver(this);
            this.RegisterReceiver(logoutReceiver, filter);
		}
			
		protected override void OnStart ()
		{
			base.OnStart ();
			
			// This runs on every start, not only on creation, so a screen brought back after
			// logout still redirects to Login. Failures while clearing notifications are ignored.
			if (GlobalClass.loginComplete) {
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
		   	this.SupportMenuInflater.Inflate(Resource.Menu.default_menu, menu);
			
			// Hides only the action bar compose button; the side menu's compose entry still works.
			if (GlobalClass.noSendUser == true) {
				menu.FindItem(Resource.Id.action_compose).SetVisible(false);
			}
		 
           	return true;
		}
		public override bool OnOptionsItemSelected (Xamarin.ActionbarSherlockBinding.Views.IMenuItem item)
		{
           switch (item.ItemId)
		   {
		   		// The icon made clickable in OnCreate opens and closes the side menu.
		   		case global::Android.Resource.Id.Home:
        		sideNavigationView.toggleMenu();
				return true;
				
				case Resource.Id.action_compose:
        		{
            		StartActivity (typeof (Compose));
					return true;
        		}
				
                default:
                   return base.OnOptionsItemSelected(item);
                }

		}
		public override void OnBackPressed()
		{
			// Back first closes an open side menu; the normal back behaviour runs only when the
			// menu is hidden.
			if (sideNavigationView.Visible == true) {
				sideNavigationView.hideMenu();
				return;
			}
			
			base.OnBackPressed ();
		}
		
		#region ISideNavigationCallback implementation

		public void onSideNavigationItemClick (int itemId)
		{
			
			// Each entry starts a new activity without finishing this one. The four folder entries
			// share FolderDisplay and differ only in the "folderName" extra. Ids not listed here
			// do nothing.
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
		
		void LogoutDo ()
		{
			// The dialog can be cancelled, but cancelling it does not stop the logout already
			// under way.
			logoutDialog = new ProgressDialog (this);
		    logoutDialog.SetMessage ("Logging out...");
		    logoutDialog.SetCancelable (true);
		    logoutDialog.Indeterminate = true;
             
		    logoutDialog.Show ();
			
			try
			{
				// Only "password" and "sessionId" are removed from "PNPrefs", so other saved
				// preferences are kept. A failure here is ignored and logout continues.
				var editor = this.GetSharedPreferences("PNPrefs", FileCreationMode.Private).Edit();
				editor.Remove("password");
				editor.Remove("sessionId");
				editor.Commit();
			}
			catch{}
			
			// The server call runs off the UI thread, while the globals below are cleared at once,
			// before the server has answered.
			ThreadPool.QueueUserWorkItem (o => LogoutDoT(GlobalClass.gcmId));
			GlobalClass.loginComplete = false;
			GlobalClass.users = null;
			GlobalClass.getFolders = null;
		}
		
		void LogoutDoT(string gcmId)
		{
			string logoutUrl = GlobalClass.apiUrl+"logoutDo.php";
			
			// A non-empty gcmId is sent as "removeGcmId"; with an empty id the request goes out
			// with no parameters.
			if (gcmId != "") {
				string[] parameterNames = {"removeGcmId"};
	        	string[] parameterValues = {gcmId};
				GlobalClass.PostPageRequest (logoutUrl, parameterNames, parameterValues);
			} else
				GlobalClass.PostPageRequest (logoutUrl);
			
			// Cleared only after the logout request has been sent.
			GlobalClass.cookieContainer = null;
			
			// View and activity calls must run on the main thread. Here it dismisses the dialog,
			// broadcasts ACTION_LOGOUT so registered screens finish, then opens Login and finishes
			// this screen.
			RunOnUiThread (() => {
				
			    logoutDialog.Dismiss();
				
				Intent getAct = new Intent ();
	            getAct.SetAction("ACTION_LOGOUT");
	            this.SendBroadcast (getAct);
				
				this.StartActivity (typeof (Login));
				this.Finish();
				
				});
		}
		
		private string GetVersion() {
			
			string versionNumber = "";
		    try {
		      // Flags 0 requests no extra package details; any exception leaves the empty string.
		      versionNumber = this.PackageManager.GetPackageInfo(this.PackageName, 0).VersionName;
		    } catch {}
			
		    return versionNumber;
		}
		
		#endregion
		
		/// <summary>
		/// Holds the activity that created it and finishes that activity on any broadcast its
		/// "ACTION_LOGOUT" filter matches.
		/// </summary>
		private class LogoutReceiver: BroadcastReceiver
        {
            public LogoutReceiver (About _activity)
            {
                activity = _activity;
            }
			About activity;
            public override void OnReceive (Context context, Intent intent)
            {
                activity.Finish ();
            }
        }
	}
}
