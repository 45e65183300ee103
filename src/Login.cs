using System;
using System.Net;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Net;
using Android.Util;
using Android.Provider;
using Android.Graphics;
using Android.Telephony;
using Java.IO;
using Java.Lang;
using Newtonsoft.Json;
using System.Threading;
using Android.Gms.Common;

namespace BraleLio
{
	using System;
	using System.Net;
	using Android.App;
	using Android.Content;
	using Android.OS;
	using Android.Widget;
	using Android.Provider;
	using Android.Views.InputMethods;
	using Android.Graphics;
	using Android.Views;
	using Android.Graphics.Drawables;
	using Android.Content.PM;
	using Android.Views.Animations;

	using Java.IO;

	using Android.Telephony;

	using Android.Net;
	using Newtonsoft.Json;
	using System.Threading;
	using Android.Util;
	using System.Text;

    /// <summary>
    /// NoHistory drops this activity from the back stack as soon as another activity starts, so
    /// leaving FolderDisplay never returns to this screen.
    /// </summary>
    [Activity(Label = "BraleLio - Login", NoHistory=true, WindowSoftInputMode = SoftInput.AdjustResize, Theme = "@style/Theme.Login")]
	public class Login : Activity
	{
		EditText txtUsername;
		EditText txtPassword;
		EditText txtAccount;

		ProgressDialog loginDialog;
		JSON.AdminSettings adminSettings;

		long c2dm_msgId;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			//If you want to hide app version or other info in Android.Manifest.xml you must request your package info to retrieve that data (version, name of package, etc.)
			PackageInfo pinfo = PackageManager.GetPackageInfo(PackageName, 0);

			SetContentView (Resource.Layout.Login);

			//Get any notification parameter passed from C2DM. If doesn't exist return 0
			c2dm_msgId = Intent.GetLongExtra("c2dm_msgId", 0);

			txtUsername = this.FindViewById<EditText>(Resource.Id.txtUsername);
			txtPassword = this.FindViewById<EditText>(Resource.Id.txtPassword);
			txtAccount = this.FindViewById<EditText>(Resource.Id.txtAccount);

			Button btnLogin = this.FindViewById<Button>(Resource.Id.btnLogin);

			GlobalClass.loginContext = this;
			// Appending "" turns the File into its path string; MyGcmListenerService joins this
			// path with a user's imageHash to find cached photos.
			GlobalClass.cacheDir = ApplicationContext.CacheDir + "";

			RequestedOrientation = ScreenOrientation.Portrait;
			btnLogin.Click += (sender, e) => 
			{
				CheckLoginFields();
			};

			if (GlobalClass.IsAirplaneModeOn (this)) {
				GlobalClass.MsgBox ("Airplane Mode must be turned off to login to BraleLio.", this);
			}

			ISharedPreferences prefs = GetSharedPreferences ("PNPrefs", FileCreationMode.Private); 

			String username = prefs.GetString ("username", "");
			String account = prefs.GetString ("account", "");
			String password = prefs.GetString ("password", "");

			String sessionId = prefs.GetString ("sessionId", "");

			// GetString already defaults to "", but a stored null would break the empty-string
			// checks below, so nulls are mapped to "".
			if (username == null) {
				username = "";
			}
			if (account == null) {
				account = "";
			}
			if (password == null) {
				password = "";
			}
			if (sessionId == null) {
				sessionId = "";
			}

			txtUsername.Text = username;
			txtAccount.Text = account;
			txtPassword.Text = password;

			//If all login credentials stored, and session still active, skip login page and go straight to notes
			if (sessionId != "" && username != "" && password != "" && account != "") {
				//login recorded as complete - do not call loginDo
				GlobalClass.loginComplete = true;
				//reset defaults
                GlobalClass.ResetDefaults ();

				//set globalclasses which will be used across app
				GlobalClass.sessionId = sessionId;

				// GlobalClass.account may be rewritten by CheckAccountName, but the lastAccount
				// cookie below uses the raw stored value, e.g. "sales,x" stays "sales,x" in the
				// cookie.
				GlobalClass.username = username;
				GlobalClass.password = password;
				GlobalClass.account = account;

				//Check account name to see if email was passed
				CheckAccountName();

				//Create cookie container
				GlobalClass.cookieContainer = new CookieContainer ();
				// CheckAccountName must run before these lines, because it sets
				// GlobalClass.domain, which every cookie is scoped to.
				GlobalClass.cookieContainer.Add (new Cookie ("sessionId", sessionId, "/", GlobalClass.domain));
				GlobalClass.cookieContainer.Add (new Cookie ("lastAccount", account, "/", GlobalClass.domain));
				GlobalClass.cookieContainer.Add (new Cookie ("lastUsername", username, "/", GlobalClass.domain));

				//get settings previously stored from shared prefs
				GlobalClass.name = prefs.GetString ("name", "");
				// These default to 0 and false when no login has stored them yet.
				GlobalClass.userId = prefs.GetLong ("userId", 0);
				GlobalClass.acctId = prefs.GetLong ("acctId", 0);				

				GlobalClass.admin = prefs.GetBoolean ("admin", false);						

				//Check for new push message, or regular load of user's messages
				if (c2dm_msgId > 0) {
					GlobalClass.GetMessageFields ();		
					// A notification tap passes a msgId above 0 and opens that message directly. A
					// missing extra gives 0 and falls through to the folder list.
					var noteDisplay = new Intent (this, typeof(PrireLixDisplay));
					//send folderName also, to maintain continuity of PrireLix display
					noteDisplay.PutExtra ("msgId", c2dm_msgId);
					noteDisplay.PutExtra ("folderName", "Open");
					StartActivity (noteDisplay);

				} else {
					var folder = new Intent (this, typeof(FolderDisplay));
					folder.PutExtra("folderName", "Open");
					//now start finding data fields for messages when folder is loaded.
					folder.PutExtra ("getMessageFields", true);
					StartActivity (folder);
				}

				//get admin settings and fcm token, etc
				GetUserData();
				// The saved session skips the server login, so GetUserData refreshes settings in
				// the background, and the return keeps LoginDo below from running as well.
				return;
			}

			//if username, password and account saved, automatically login
			if (username != "" && password != "" && account != "")
			{
				// This path skips CheckLoginFields, so the saved values are sent untrimmed.
				LoginDo ();
			}

		}

        public override void OnBackPressed() 
		{
			// this helps us when the user leaves the application by pressing the hard-key
			// which their home screen button takes them to, rather than actually returns 
			// to the preceding activity.
			Intent intent = new Intent(Intent.ActionMain);
			intent.AddCategory(Intent.CategoryHome);
			intent.SetFlags(ActivityFlags.NewTask);
			// base.OnBackPressed is never called, so the back key never finishes this activity; it
			// only brings up the home screen.
			StartActivity(intent);

			return;
		}

		void CheckLoginFields ()
		{
			// Focus moves to the first empty field, in the order username, password, account. Trim
			// is used only for this check; LoginDo reads the untrimmed text.
			if (txtUsername.Text.Trim () == "") {
				txtUsername.RequestFocus ();
			} else if (txtPassword.Text.Trim () == "") {
				txtPassword.RequestFocus ();
			} else if (txtAccount.Text.Trim () == "") {
				txtAccount.RequestFocus ();
			} else {
				LoginDo ();
			}
		}

		void LoginDo ()
		{
			GlobalClass.username = txtUsername.Text;
			GlobalClass.password = txtPassword.Text;
			GlobalClass.account = txtAccount.Text;

			//Check account name to see if email was passed
			CheckAccountName();

			// This replaces any container left from an earlier session before the new login
			// request.
			GlobalClass.cookieContainer = new CookieContainer ();


			//save username and account in storage

			ISharedPreferencesEditor prefEditor = GetSharedPreferences ("PNPrefs", FileCreationMode.Private).Edit ();

			// Only username and account are saved here. Password and sessionId are written only
			// after the server answers OK, so a failed attempt leaves the earlier stored values.
			prefEditor.PutString ("username", txtUsername.Text);
			prefEditor.PutString ("account", txtAccount.Text);

			prefEditor.Commit();

			if (IsOnline () == false) {
				// No connectivity detected.
				GlobalClass.MsgBox ("It does not appear that you currently have Internet access. Please check your Internet connection and try again.", this);
			} else {
				//Display progress dialog
				loginDialog = new ProgressDialog (this);
				loginDialog.SetMessage ("Logging in...");
				// Cancelling only hides the dialog. LoginDoT keeps running and can still start the
				// next activity when the response arrives.
				loginDialog.SetCancelable (true);	
				loginDialog.Indeterminate = true;
				loginDialog.Show();

				// The request runs off the UI thread. Every UI change in LoginDoT therefore goes
				// through RunOnUiThread.
				ThreadPool.QueueUserWorkItem (o => LoginDoT ());
			}
		}

		void LoginDoT ()
		{
			String url = GlobalClass.apiUrl + "loginDo.php";

			GlobalClass.cTimeZoneOffset = GlobalClass.GetTimeZoneOffset ();

			GlobalClass.cTimeZone = TimeZone.CurrentTimeZone;

			String version = GetVersion ();
			String osVersion = GetOSVersion ();

			// Names and values pair by index, so both arrays must keep the same order and length.
			// Every name after the first starts with "&", so a new field needs that prefix too.
			String[] names = new String[] { "username", "&password", "&account", "&type", "&tz", "&version", "&osVersion" };
			String[] values = new String[] {
				GlobalClass.username,
				GlobalClass.password,
				GlobalClass.account,
				"pn5android",
				GlobalClass.cTimeZoneOffset + "",
				version,
				osVersion
			};

			var response = GlobalClass.PostPageRequest (url, names, values);

			try {
				// A null or non-JSON response throws here, and so does a literal "null" when
				// status is read. Both end in the connection error message below.
				var getUserData = JsonConvert.DeserializeObject<JSON.GetUserData> (response);

				if (getUserData.status == "OK") {
					///Set Login as complete so we no longer call loginDo

					GlobalClass.loginComplete = true;

					// SetUserSettings swallows its own exceptions, so a malformed userData still
					// continues down the OK path with whatever fields were set.
					SetUserSettings(getUserData, true);

					// Prefs are written from the GlobalClass values that SetUserSettings has just
					// filled, so this must stay after that call.
					RunOnUiThread (() => {
						//save session info and account name

						ISharedPreferencesEditor prefEditor = GetSharedPreferences("PNPrefs", FileCreationMode.Private).Edit();

						prefEditor.PutString ("password", GlobalClass.password);

						prefEditor.PutString ("sessionId", GlobalClass.sessionId);
						prefEditor.PutString ("name", GlobalClass.name);
						prefEditor.PutLong ("userId", GlobalClass.userId);
						prefEditor.PutLong ("acctId", GlobalClass.acctId);

						prefEditor.PutBoolean ("admin", GlobalClass.admin);

						prefEditor.Commit();

						//hide progress dialog
						LoginStopped ();

						//start messages
						if (c2dm_msgId > 0) {
							GlobalClass.GetMessageFields ();
							var noteDisplay = new Intent (this, typeof(PrireLixDisplay));
							//send folderName also, to maintain continuity of PrireLix display
							noteDisplay.PutExtra ("msgId", c2dm_msgId);
							noteDisplay.PutExtra ("folderName", "Open");
							StartActivity (noteDisplay);

						} else {
							var folder = new Intent (this, typeof(FolderDisplay));
							folder.PutExtra("folderName", "Open");
							//now start finding data fields for messages when folder is loaded.
							folder.PutExtra ("getMessageFields", true);
							StartActivity (folder);
						}
					});
				} else {
					RunOnUiThread (() => {
						LoginStopped ();
						GlobalClass.MsgBox (getUserData.message, this);
					});
				}
			} catch (System.Exception ex) {
				RunOnUiThread (() => {
					//hide progress dialog
					LoginStopped ();
					GlobalClass.MsgBox ("Could not connect to BraleLio service! Please check your Internet connection and try again.", this);
				});
			}
		}

		void LoginStopped ()
		{
			//Hide our login animation
			loginDialog.Dismiss();
		}


		void SetUserSettings(JSON.GetUserData getUserData, bool resetDefaults)
		{
			// A fresh login passes true. The background refresh passes false, so values restored
			// from the saved session are kept.
			if (resetDefaults) {
				//set globalclasses which will be used across app
				GlobalClass.ResetDefaults();
			}

			try {
				// Both nested objects are re-serialized with ToString and parsed again. If either
				// is missing, ToString throws and nothing below it is applied.
				JSON.UserData jsonUser = JsonConvert.DeserializeObject<JSON.UserData> (getUserData.userData.ToString ());
				adminSettings = JsonConvert.DeserializeObject<JSON.AdminSettings> (getUserData.adminSettings.ToString ());

				//set globalclasses which will be used across app
				GlobalClass.sessionId = jsonUser.sessionId;

				GlobalClass.name = jsonUser.name;
				GlobalClass.userId = Convert.ToInt64 (jsonUser.id);
				GlobalClass.acctId = Convert.ToInt64 (jsonUser.accountId);

				if (getUserData.cdn_client_files != null) {
					GlobalClass.cdnsite = getUserData.cdn_client_files;
				}

				GlobalClass.playSoundReg	= jsonUser.playSoundReg;
				GlobalClass.playSoundUrg	= jsonUser.playSoundUrg;
				GlobalClass.playSoundRep	= jsonUser.playSoundRep;
				GlobalClass.regSound		= jsonUser.regSound;
				GlobalClass.urgSound		= jsonUser.urgSound;
				GlobalClass.repSound		= jsonUser.repSound;

				// Any value other than "1" leaves the current admin flag as it is; this line never
				// clears it.
				if (jsonUser.admin == "1") {
					GlobalClass.admin = true;
				}

				// A null from the server keeps the current setting rather than overwriting it.
				if (jsonUser.displayType != null) {
					GlobalClass.displayType = jsonUser.displayType;
				}

				if (jsonUser.enterKeyReplyAction != null) {
					GlobalClass.enterKeyReplyAction = jsonUser.enterKeyReplyAction;
				}

				//set defaults
				GlobalClass.reverseThreadOrder = jsonUser.reverseThreadOrder;
				if (jsonUser.defaultUserlistGroup != null) {
					GlobalClass.defaultUserlistGroup = jsonUser.defaultUserlistGroup;
				}

				GlobalClass.noSendUser = jsonUser.noSendUser;
				GlobalClass.noReplyUser = jsonUser.noReplyUser;


				//Set admin variables after login - must do before CheckForDeviceToken, because it needs
				//these variables
				GlobalClass.replyToAll = adminSettings.replyToAll;
				GlobalClass.noPhotos = adminSettings.noPhotos;
				GlobalClass.ackText = adminSettings.ackText;
				GlobalClass.disableMustReply = adminSettings.disableMustReply;

				//now that data properties have been set, we can upload the deviceId and FCM token
				RunOnUiThread (() => {
					// SetUserSettings runs on a worker thread, and StartService in
					// CheckForDeviceToken is posted back to the UI thread.
					CheckForDeviceToken();
				});

				GlobalClass.GetUserSounds(this.PackageName);

			} catch {
				return;
			}
		}

		void CheckForDeviceToken()
		{
			//only call this code after loginComplete. We don't call loginDo() here, because deviceToken
			//only gets requested from OnCreate AFTER login.
			if (GlobalClass.loginComplete && IsPlayServicesAvailable()) {
				//only call if play services available - need this for FCM token (Firebase)
				Intent intent = new Intent(this, typeof (RegistrationIntentService));
				StartService(intent);
			}
		}

		/// <summary>
		/// Get user data again after login. This user's data might have changed if his settings or
		/// account settings were changed from the server's web GUI. We only want to call this once
		/// though - so we call it first when the login form comes on. If no auto-login then
		/// it will get run again, but doesn't matter. We want it run on launch however so
		/// user isn't not affected if his settings, etc change.
		/// </summary>
		void GetUserData()
		{
			//Not sure if we can use thread end wait for this - but if it works it should make UI
			//more responsive
			ThreadPool.QueueUserWorkItem (o => GetUserDataT ());
		}

		void GetUserDataT()
		{
			// Failures are ignored, so an unreachable server leaves the settings restored from
			// prefs in place.
			var response = GlobalClass.PostPageRequest (GlobalClass.apiUrl + "getUserData.php");
			try {
				var getUserData = JsonConvert.DeserializeObject<JSON.GetUserData> (response);

				if (getUserData.status == "OK") {
					SetUserSettings(getUserData, false);
				} else {
					//ignore return
				}
			} catch (System.Exception ex) {
				//ignore return
			}
		}

		public bool IsPlayServicesAvailable()
		{
			bool retVal = false;
			int resultCode = GooglePlayServicesUtil.IsGooglePlayServicesAvailable(this);

			string statusMessage = "";
			if (resultCode != ConnectionResult.Success) {
				if (GooglePlayServicesUtil.IsUserRecoverableError(resultCode)) {
					statusMessage = "IsPlayServicesAvailable - " + GooglePlayServicesUtil.GetErrorString(resultCode);

				} else {
					statusMessage = "IsPlayServicesAvailable - this device is not supported";
				}
			} else {
				statusMessage = "IsPlayServicesAvailable - Google Play Services is available.";
				retVal = true;
			}

			//try write to console - will only work if debugger attached to running app
			System.Console.WriteLine (statusMessage);

			return retVal;
		}

		public bool IsOnline ()
		{
			var connectivity = (ConnectivityManager)GetSystemService (Context.ConnectivityService);

			var activeConnection = connectivity.ActiveNetworkInfo;
			// ActiveNetworkInfo is null when there is no default network, which counts as offline.
			if ((activeConnection != null) && activeConnection.IsConnected) {
				//Connected
				return true;
			} else {
				return false;
			}
		}

		private string GetVersion()
		{
			String version = "";
			try {
				// On any failure an empty string is sent as the version.
				version = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
			}
			catch {}
			return version;
		}

		private string GetOSVersion()
		{
			String version = "";
			try {
			version = Android.OS.Build.VERSION.Release;
			}
			catch {}
			return version;
		}

		private void CheckAccountName()
		{
			try {
				int separatorIndex = GlobalClass.account.IndexOf(",");
				if (separatorIndex == -1) {
					separatorIndex = GlobalClass.account.IndexOf(":");
				}

				// The dot test looks at the whole string, so "sales,a.b" also takes this branch,
				// with domain "sales".
				if (GlobalClass.account.IndexOf(".") > -1) {
					if (separatorIndex > -1) {
						GlobalClass.domain = GlobalClass.account.Substring(0, separatorIndex);
					} else {
						GlobalClass.domain = GlobalClass.account;
					}

					if (IsIPAddress(GlobalClass.domain)) {
						GlobalClass.hostsite = "http://" + GlobalClass.domain;
					} else {
						GlobalClass.hostsite = "https://" + GlobalClass.domain;
					}
					GlobalClass.cdnsite = GlobalClass.hostsite;
					GlobalClass.account = "Server"; //change the account name to Server so it doesn't register on the app server

				} else if (separatorIndex > -1) { //Default domain - so no extended domain
					GlobalClass.domain = GlobalClass.def_domain;
					GlobalClass.hostsite = GlobalClass.pnWebsite;
					GlobalClass.account = GlobalClass.account.Substring(0, separatorIndex);
				} else { //Default domain
					GlobalClass.domain = GlobalClass.def_domain;
					GlobalClass.hostsite = GlobalClass.pnWebsite;
				}

			} catch {}
		}

		private bool IsIPAddress(string address)
		{
			bool valid = false;
			try {
				IPAddress ipAddress;
				// TryParse accepts IPv4 and IPv6 literals; a host name returns false and gets
				// https.
				if (IPAddress.TryParse(address, out ipAddress)) {
					valid = true;
				}
			} catch {}

			return valid;
		}

	}
}
