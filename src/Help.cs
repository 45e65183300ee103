/*
 * Shows a help web page, loaded from GlobalClass.pnWebsite plus "help", inside a screen with a
 * side navigation menu and an action bar menu. OnCreate wires the views and registers a receiver
 * for "ACTION_LOGOUT" broadcasts that closes this activity, and OnDestroy unregisters it. OnStart
 * sends the user to Login when GlobalClass.loginComplete is false. Logout runs in two stages:
 * LogoutDo shows a dialog, removes stored credentials, clears the shared globals and queues
 * LogoutDoT on the thread pool. LogoutDoT sends the logout request, then on the UI thread
 * broadcasts ACTION_LOGOUT and opens Login.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using Android.Webkit;
using System;
using System.Threading;
using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Views;
using com.devspark.sidenavigation;

namespace BraleLio
{
    [Activity(Label = "BraleLio", Icon="@drawable/androidicon")]
    public class Help : SherlockActivity, ISideNavigationCallback
    {
        /// <summary>
        /// Set up in OnCreate; its client keeps link navigation inside this view.
        /// </summary>
        WebView webViewHelp;
        private SideNavigationView sideNavigationView;
        /// <summary>
        /// Created by LogoutDo and dismissed by LogoutDoT once the logout request has returned.
        /// </summary>
        ProgressDialog logoutDialog;
        /// <summary>
        /// Kept so that OnDestroy can unregister the same instance that OnCreate registered.
        /// </summary>
        LogoutReceiver logoutReceiver;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.help);

            // The side menu calls back into onSideNavigationItemClick because this activity is
            // passed as its click callback.
            sideNavigationView = FindViewById<SideNavigationView>(Resource.Id.side_navigation_view);
            sideNavigationView.setMenuItems(Resource.Menu.side_navigation_menu);
            sideNavigationView.setMenuClickCallback(this);

            Title = " Help";

            // Lets the action bar icon raise Android.Resource.Id.Home, which OnOptionsItemSelected
            // uses to toggle the side menu.
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetIcon(Resource.Drawable.bralelioicon);

            webViewHelp = FindViewById<WebView>(Resource.Id.webViewHelp);

            // Without this client, clicked links could be handed to another app instead of opening
            // in this view.
            webViewHelp.SetWebViewClient(new MyWebViewClient());
            webViewHelp.Settings.JavaScriptEnabled = true;
            webViewHelp.Settings.BuiltInZoomControls = true;
            webViewHelp.Settings.DisplayZoomControls = true;
            webViewHelp.Settings.SetSupportZoom(true);

            webViewHelp.LoadUrl(GlobalClass.pnWebsite + "help");

            // The same action string is broadcast by LogoutDoT, so a logout started here also
            // reaches this receiver.
            IntentFilter logoutFilter = new IntentFilter("ACTION_LOGOUT");
            logoutReceiver = new LogoutReceiver(this);
            this.RegisterReceiver(logoutReceiver, logoutFilter);
        }

        /// <summary>
        /// Runs every time the activity becomes visible, so the login check also applies when the
        /// user comes back to this screen.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            if (GlobalClass.loginComplete)
            {
                //clear all notifications related to BraleLio app
                try
                {
                    NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
                    // Any exception while getting the service or cancelling is swallowed, and the
                    // screen carries on.
                    notificationManager.CancelAll();
                }
                catch
                {
                }
            }
            else
            {
                //the GlobalClass varaibles were not initialized for some reason, so go back to Login page where those get initialized
                StartActivity(typeof(Login));
                // Finishing removes this screen, so pressing back from Login does not return to
                // it.
                this.Finish();
            }
        }

        protected override void OnDestroy()
        {
            // Must match the registration in OnCreate; the receiver object is only created there.
            this.UnregisterReceiver(logoutReceiver);
            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            SupportMenuInflater.Inflate(Resource.Menu.compose, menu);

            // Users flagged noSendUser do not get the compose action, although the side menu still
            // lists Compose.
            if (GlobalClass.noSendUser)
            {
                IMenuItem menuCompose = menu.FindItem(Resource.Id.menu_compose_folders);
                menuCompose.SetVisible(false);
            }

            // Returning true makes the inflated menu appear.
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    sideNavigationView.toggleMenu();
                    return true;
                case Resource.Id.menu_compose_folders:
                    StartActivity(typeof(Compose));
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        public override void OnBackPressed()
        {
            // Back first closes an open side menu and only leaves the activity when the menu is
            // already hidden.
            if (sideNavigationView.Visible)
            {
                sideNavigationView.hideMenu();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        public void onSideNavigationItemClick(int itemId)
        {
            // Ids not listed here do nothing. The four folder entries all open FolderDisplay and
            // differ only in the "folderName" extra. The Help entry starts a new Help activity on
            // top of this one.
            switch (itemId)
            {
                case Resource.Id.side_navigation_menu_compose:
                    StartActivity(typeof(Compose));
                    break;
                case Resource.Id.side_navigation_menu_calendar:
                    StartActivity(typeof(Calendar));
                    break;
                case Resource.Id.side_navigation_menu_todo:
                    StartActivity(typeof(Todo));
                    break;
                case Resource.Id.side_navigation_menu_folders:
                    StartActivity(typeof(FoldersList));
                    break;
                case Resource.Id.side_navigation_menu_open:
                    Intent intentOpen = new Intent(this, typeof(FolderDisplay));
                    intentOpen.PutExtra("folderName", "Open");
                    this.StartActivity(intentOpen);
                    break;
                case Resource.Id.side_navigation_menu_saved:
                    Intent intentSaved = new Intent(this, typeof(FolderDisplay));
                    intentSaved.PutExtra("folderName", "Saved");
                    this.StartActivity(intentSaved);
                    break;
                case Resource.Id.side_navigation_menu_sent:
                    Intent intentSent = new Intent(this, typeof(FolderDisplay));
                    intentSent.PutExtra("folderName", "Sent");
                    this.StartActivity(intentSent);
                    break;
                case Resource.Id.side_navigation_menu_trash:
                    Intent intentTrash = new Intent(this, typeof(FolderDisplay));
                    intentTrash.PutExtra("folderName", "Trash");
                    this.StartActivity(intentTrash);
                    break;
                case Resource.Id.side_navigation_menu_settings:
                    StartActivity(typeof(Settings));
                    break;
                case Resource.Id.side_navigation_menu_about:
                    StartActivity(typeof(About));
                    break;
                case Resource.Id.side_navigation_menu_bralelio_on_facebook:
                    GlobalClass.LaunchFacebook();
                    break;
                case Resource.Id.side_navigation_menu_help:
                    StartActivity(typeof(Help));
                    break;
                case Resource.Id.side_navigation_menu_logout:
                    LogoutDo();
                    break;
            }
        }

        private void LogoutDo()
        {
            // The dialog can be cancelled, but LogoutDoT still calls Dismiss on it when the
            // request finishes.
            logoutDialog = new ProgressDialog(this);
            logoutDialog.SetMessage("Logging out...");
            logoutDialog.SetCancelable(true);
            logoutDialog.Indeterminate = true;
            logoutDialog.Show();

            try
            {
                //erase login credentials
                ISharedPreferences applicationPreferences = GetSharedPreferences("PNPrefs", FileCreationMode.Private);
                ISharedPreferencesEditor editor = applicationPreferences.Edit();
                editor.Remove("password");
                editor.Remove("sessionId");
                // Commit writes the removals synchronously before the background request is
                // queued.
                editor.Commit();
            }
            catch
            {
            }

            //start logout process thread
            ThreadPool.QueueUserWorkItem(o => LogoutDoT(GlobalClass.gcmId));

            // With these cleared, any screen whose OnStart checks loginComplete will send the user
            // back to Login.
            GlobalClass.loginComplete = false;

            GlobalClass.users = null;

            GlobalClass.getFolders = null;
        }

        private void LogoutDoT(String gcmId)
        {
            String requestUrl = GlobalClass.apiUrl + "logoutDo.php";

            // An empty gcmId sends the request with no fields; otherwise the id is sent under the
            // name "removeGcmId".
            if (gcmId != "")
            {
                String[] logoutSessionDataNames = { "removeGcmId" };
                String[] logoutSessionDataVals = { gcmId };
                GlobalClass.PostPageRequest(requestUrl, logoutSessionDataNames, logoutSessionDataVals);
            }
            else
            {
                GlobalClass.PostPageRequest(requestUrl);
            }
            // Runs on the worker thread after the request call has returned.
            GlobalClass.cookieContainer = null;

            //update GUI thread when done
            RunOnUiThread(() =>
            {
                logoutDialog.Dismiss();

                Intent intent = new Intent();
                intent.SetAction("ACTION_LOGOUT");
                // Every receiver registered for ACTION_LOGOUT gets this broadcast, including this
                // activity's own, which calls Finish.
                SendBroadcast(intent);

                StartActivity(typeof(Login));
                this.Finish();
            });
        }

        /// <summary>
        /// Holds a reference to the activity so that OnReceive can close it.
        /// </summary>
        private class LogoutReceiver : BroadcastReceiver
        {
            Help activity;

            public LogoutReceiver(Help _activity)
            {
                this.activity = _activity;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                activity.Finish();
            }

        }
    }

    public class MyWebViewClient : WebViewClient
    {
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // Loading the URL into the same view and returning true keeps the navigation inside
            // this WebView.
            view.LoadUrl(url);
            return true;
        }
    }
}
