/*
 * Shows notification preferences and keeps them in step with the server. When the user is logged
 * in, OnStart fetches the settings in the background. Each "1" string is stored as a true boolean
 * in the default shared preferences, and the preference screen is then rebuilt on the UI thread.
 * The loaded values are copied into nsTemp. On back, the current preferences are compared with
 * nsTemp. If any of the ten notification flags differs, all ten are uploaded and the activity
 * closes after success or after a failure alert; with no change it closes at once. loadDialog is
 * shared by the loading and saving steps.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using BraleLio.JSON;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BraleLio
{
    [Activity(Label = "BraleLio Settings", Theme = "@style/LightThemeSelector")]
    public class Settings : PreferenceActivity
    {
        /// <summary>
        /// Snapshot of the ten notification flags as they were after loading, used on back to tell
        /// whether the user changed anything.
        /// </summary>
        private NotificationSettings nsTemp = new NotificationSettings();
        /// <summary>
        /// Each ShowLoading call replaces this with a new dialog, and HideLoading dismisses
        /// whichever one is current.
        /// </summary>
        private ProgressDialog loadDialog;

        protected override void OnStart()
        {
            base.OnStart();

            // Runs on every start, so coming back to this screen fetches the settings again and
            // resets the snapshot.
            if (GlobalClass.loginComplete)
            {
                GetNotificationSettings();
            }
            else
            {
                StartActivity(typeof(Login));
                this.Finish();
            }
        }

        private void GetNotificationSettings()
        {
            //enable indeterminate progress dialog in regular UI thread because this is the first thing the user views in this activity
            ShowLoading("Loading settings...");

            //start thread
            ThreadPool.QueueUserWorkItem(o => GetNotificationSettingsT());
        }

        private void GetNotificationSettingsT()
        {
            String requestUrl = GlobalClass.apiUrl + "getNotificationSettings.php";
            // If the request result cannot be deserialized, the exception is swallowed and the
            // preferences keep their previous values. The screen is still built and the snapshot
            // is still taken from those values.
            String result = GlobalClass.PostPageRequest(requestUrl);

            try
            {
                JSON.NotificationSettings settings = JsonConvert.DeserializeObject<JSON.NotificationSettings>(result);
                StoreNotificationSettings(settings);
            }
            catch
            {
            }

            RunOnUiThread(()=> { 
                if (PreferenceScreen != null)
                {
                    // Clearing first stops a repeated OnStart from adding a second copy of every
                    // preference to the screen.
                    PreferenceScreen.RemoveAll();
                }
                AddPreferencesFromResource(Resource.Layout.settings);
                // The snapshot is taken only after the server values are stored, so later
                // comparisons measure the user's edits against what the server returned.
                StoreSettingsInTemp();
                HideLoading();
            });
        }

        /// <summary>
        /// The base method is not called: leaving the screen happens only through the Finish calls
        /// here or in the upload path.
        /// </summary>
        public override void OnBackPressed()
        {
            //store the 3 play sound values
            ISharedPreferences settings = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            ISharedPreferencesEditor edit = settings.Edit();
            // Reading each value with a false default and writing it back makes sure all three
            // sound keys exist in storage, holding false if they were never set.
            bool playSoundRegular = settings.GetBoolean("playSoundRegular", false);
            edit.PutBoolean("playSoundRegular", playSoundRegular);
            bool playSoundReply = settings.GetBoolean("playSoundReply", false);
            edit.PutBoolean("playSoundReply", playSoundReply);
            bool playSoundUrgent = settings.GetBoolean("playSoundUrgent", false);
            edit.PutBoolean("playSoundUrgent", playSoundUrgent);
            edit.Commit();

            if (CheckForChangesToNotificationSettings(settings))
            {
                UploadSettings(settings);
            }
            else
            {
                this.Finish();
            }
        }

        private void StoreNotificationSettings(JSON.NotificationSettings notificationSettings)
        {
            try
            {
                ISharedPreferencesEditor editor = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this).Edit();

                // Only the exact string "1" becomes true; "0", any other text or null all become
                // false. A null notificationSettings throws inside the try, and nothing is
                // written.
                bool tempBool = notificationSettings.notifyRegOnline == "1" ? true : false;
                editor.PutBoolean("notifyRegOnline", tempBool);
                tempBool = notificationSettings.notifyRegOffline == "1" ? true : false;
                editor.PutBoolean("notifyRegOffline", tempBool);
                tempBool = notificationSettings.notifyRegIdle == "1" ? true : false;
                editor.PutBoolean("notifyRegIdle", tempBool);
                tempBool = notificationSettings.notifyRegDnd == "1" ? true : false;
                editor.PutBoolean("notifyRegDnd", tempBool);
                tempBool = notificationSettings.notifyRegReplies == "1" ? true : false;
                editor.PutBoolean("notifyRegReplies", tempBool);

                tempBool = notificationSettings.notifyUrgOnline == "1" ? true : false;
                editor.PutBoolean("notifyUrgOnline", tempBool);
                tempBool = notificationSettings.notifyUrgOffline == "1" ? true : false;
                editor.PutBoolean("notifyUrgOffline", tempBool);
                tempBool = notificationSettings.notifyUrgIdle == "1" ? true : false;
                editor.PutBoolean("notifyUrgIdle", tempBool);
                tempBool = notificationSettings.notifyUrgDnd == "1" ? true : false;
                editor.PutBoolean("notifyUrgDnd", tempBool);
                tempBool = notificationSettings.notifyUrgReplies == "1" ? true : false;
                editor.PutBoolean("notifyUrgReplies", tempBool);

                editor.Commit();
            }
            catch
            {
            }
        }

        private void StoreSettingsInTemp()
        {
            // Missing keys read as false, matching the default that
            // CheckForChangesToNotificationSettings and UploadSettingsT use.
            ISharedPreferences settings = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);

            nsTemp.notifyRegOnline = settings.GetBoolean("notifyRegOnline", false);
            nsTemp.notifyRegOffline = settings.GetBoolean("notifyRegOffline", false);
            nsTemp.notifyRegIdle = settings.GetBoolean("notifyRegIdle", false);
            nsTemp.notifyRegDnd = settings.GetBoolean("notifyRegDnd", false);
            nsTemp.notifyRegReplies = settings.GetBoolean("notifyRegReplies", false);

            nsTemp.notifyUrgOnline = settings.GetBoolean("notifyUrgOnline", false);
            nsTemp.notifyUrgOffline = settings.GetBoolean("notifyUrgOffline", false);
            nsTemp.notifyUrgIdle = settings.GetBoolean("notifyUrgIdle", false);
            nsTemp.notifyUrgDnd = settings.GetBoolean("notifyUrgDnd", false);
            nsTemp.notifyUrgReplies = settings.GetBoolean("notifyUrgReplies", false);
        }


        /// <summary>
        /// Checks all ten flags and returns true if any one differs. For example, if
        /// nsTemp.notifyUrgDnd is true and the user unticked it, the stored false differs and the
        /// result is true. The sound settings are not compared, so changing only those closes the
        /// screen without an upload.
        /// </summary>
        private bool CheckForChangesToNotificationSettings(ISharedPreferences settings)
        {
            bool changesMade = false;

            if (settings.GetBoolean("notifyRegOnline", false) != nsTemp.notifyRegOnline)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyRegOffline", false) != nsTemp.notifyRegOffline)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyRegIdle", false) != nsTemp.notifyRegIdle)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyRegDnd", false) != nsTemp.notifyRegDnd)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyRegReplies", false) != nsTemp.notifyRegReplies)
            {
                changesMade = true;
            }

            if (settings.GetBoolean("notifyUrgOnline", false) != nsTemp.notifyUrgOnline)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyUrgOffline", false) != nsTemp.notifyUrgOffline)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyUrgIdle", false) != nsTemp.notifyUrgIdle)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyUrgDnd", false) != nsTemp.notifyUrgDnd)
            {
                changesMade = true;
            }
            if (settings.GetBoolean("notifyUrgReplies", false) != nsTemp.notifyUrgReplies)
            {
                changesMade = true;
            }

            return changesMade;
        }

        private void ShowLoading(string text)
        {
            loadDialog = new ProgressDialog(this);
            loadDialog.SetMessage(text);
            loadDialog.SetCancelable(true);
            loadDialog.Indeterminate = true;
            loadDialog.Show();
        }

        private void HideLoading()
        {
            // The null check covers a call made before any ShowLoading has created the dialog.
            if (loadDialog != null)
            {
                loadDialog.Dismiss();
            }
        }

        /// <summary>
        /// Called from OnBackPressed on the UI thread; the network work runs on a pool thread.
        /// </summary>
        public void UploadSettings(ISharedPreferences settings)
        {
            //enable indeterminate progress dialog
            ShowLoading("Saving settings...");

            //start thread
            ThreadPool.QueueUserWorkItem(o => UploadSettingsT(settings));
        }

        private void UploadSettingsT(ISharedPreferences settings)
        {
            string requestUrl = GlobalClass.apiUrl + "updateNotificationSettings.php";

            // These two lists run in parallel: the name at each index pairs with the value at the
            // same index.
            List<String> myDataNames = new List<String>();
            List<String> myDataVals = new List<String>();

            myDataNames.Add("notifyRegOnline");
            // bool.ToString gives "True" or "False", so the server receives those strings rather
            // than the "1" form it sends.
            myDataVals.Add(settings.GetBoolean("notifyRegOnline", false).ToString());
            myDataNames.Add("notifyRegOffline");
            myDataVals.Add(settings.GetBoolean("notifyRegOffline", false).ToString());
            myDataNames.Add("notifyRegIdle");
            myDataVals.Add(settings.GetBoolean("notifyRegIdle", false).ToString());
            myDataNames.Add("notifyRegDnd");
            myDataVals.Add(settings.GetBoolean("notifyRegDnd", false).ToString());
            myDataNames.Add("notifyRegReplies");
            myDataVals.Add(settings.GetBoolean("notifyRegReplies", false).ToString());

            myDataNames.Add("notifyUrgOnline");
            myDataVals.Add(settings.GetBoolean("notifyUrgOnline", false).ToString());
            myDataNames.Add("notifyUrgOffline");
            myDataVals.Add(settings.GetBoolean("notifyUrgOffline", false).ToString());
            myDataNames.Add("notifyUrgIdle");
            myDataVals.Add(settings.GetBoolean("notifyUrgIdle", false).ToString());
            myDataNames.Add("notifyUrgDnd");
            myDataVals.Add(settings.GetBoolean("notifyUrgDnd", false).ToString());
            myDataNames.Add("notifyUrgReplies");
            myDataVals.Add(settings.GetBoolean("notifyUrgReplies", false).ToString());

            String result = GlobalClass.PostPageRequest(requestUrl, myDataNames, myDataVals);

            // Stays false if the result does not deserialize or its status is anything other than
            // "OK". For example, a status of "ERROR" leaves saved false and the alert is shown.
            bool saved = false;
            try
            {
                Status status = JsonConvert.DeserializeObject<Status>(result);
                saved = status.status == "OK";
            }
            catch
            {
            }

            RunOnUiThread(() => {
                HideLoading();

                if (!saved)
                {
                    AlertDialog.Builder alert = new AlertDialog.Builder(this);
                    alert.SetMessage("Your settings could not be saved.");
                    // Even on failure the activity closes once the alert is confirmed. The changed
                    // values stay in local preferences, and the next OnStart overwrites them with
                    // whatever the server returns.
                    alert.SetPositiveButton("OK", (sender, args) => this.Finish());
                    alert.Show();
                }
            });

            // Runs on the worker thread straight after the UI work is queued, and is reached only
            // when the upload succeeded.
            if (saved)
            {
                this.Finish();
            }
        }
    }
}
