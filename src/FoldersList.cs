/*
 * Shows the folder list with unread counts and opens FolderDisplay for a tapped folder. When
 * nothing is loaded yet, OnCreate fills GlobalClass.getFolders from the stored copy in
 * pn_folders.dat and draws it at once. Every OnStart while logged in then fetches getFolders.php
 * on a pool thread, stores the fresh text and redraws on the UI thread. DisplayFolders turns the
 * loaded data into FolderClass rows and then appends the fixed Send Later entry, plus Admin Logs
 * for admins. A logout broadcast finishes the activity.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.ActionbarSherlockBinding.App;
using Newtonsoft.Json;
using BraleLio.JSON;

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]
	public class FoldersList : SherlockActivity
	{
		ListView lstFolders;
		FoldersListAdapter listAdapter;
		List<FolderClass> folders = new List<FolderClass> ();
		LogoutReceiver logoutReceiver;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.FoldersList);

			lstFolders = FindViewById<ListView> (Resource.Id.lstFolders);
			lstFolders.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs args) {
				ShowFolder (folders [args.Position]);
			};

			Title = " Folders";
			SupportActionBar.SetHomeButtonEnabled (true);
			SupportActionBar.SetIcon (Resource.Drawable.ic_launcher);

			listAdapter = new FoldersListAdapter (this);
			lstFolders.Adapter = listAdapter;

			// Any read or parse failure is swallowed and leaves getFolders null, so only the fixed
			// entries are shown.
			try {
				if (GlobalClass.getFolders == null) {
					string source = GlobalClass.GetPrireLixData ("pn_folders.dat");

					if (source != "")
						GlobalClass.getFolders = JsonConvert.DeserializeObject<GetFolders> (source);
				}
			} catch {}

			DisplayFolders ();

			IntentFilter filter = new IntentFilter ("ACTION_LOGOUT");
			logoutReceiver = new LogoutReceiver (this);
			this.RegisterReceiver (logoutReceiver, filter);
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			if (GlobalClass.loginComplete) {
				GetFolders ();
			} else {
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

		void GetFolders ()
		{
			ThreadPool.QueueUserWorkItem (o => GetFoldersT ());
		}

		void GetFoldersT ()
		{
			string source = GlobalClass.PostPageRequest (GlobalClass.apiUrl + "getFolders.php");

			try {
				if (source != "") {
					// The text is stored only after it has parsed, so a response that fails to
					// parse never replaces the stored copy; an empty response changes nothing.
					GlobalClass.getFolders = JsonConvert.DeserializeObject<GetFolders> (source);
					GlobalClass.StorePrireLixData ("pn_folders.dat", source);

					RunOnUiThread (() => {
						DisplayFolders ();
					});
				}
			} catch {}
		}

		void DisplayFolders ()
		{
			folders = new List<FolderClass> ();

			try {
				if (GlobalClass.getFolders != null && GlobalClass.getFolders.folders != null) {
					for (int i = 0; i < GlobalClass.getFolders.folders.Count; i++) {
						// Each entry is turned back into JSON text and parsed as a Folder; entries
						// without a name are skipped, and an entry that throws ends the loop while
						// keeping the folders added before it.
						Folder folder = JsonConvert.DeserializeObject<Folder> (GlobalClass.getFolders.folders [i].ToString ());

						if (folder.folderName != null) {
							long id = Convert.ToInt64 (folder.folderId);
							folders.Add (new FolderClass (folder.folderName, id, GlobalClass.GetFolderUnreadCount (id)));
						}
					}
				}
			} catch {}

			// Added after the catch, so these rows appear even when no folder data loaded; both
			// get an unread count of 0.
			folders.Add (new FolderClass ("Send Later", GlobalClass.GetFolderID ("Send Later"), 0));

			if (GlobalClass.admin)
				folders.Add (new FolderClass ("Admin Logs", GlobalClass.GetFolderID ("Admin Logs"), 0));

			listAdapter.NotifyDataSetChanged ();
		}

		void ShowFolder (FolderClass folder)
		{
			Intent getAct = new Intent (this, typeof (FolderDisplay));
			// The id passed on is looked up again from the name, not read from the row.
			getAct.PutExtra ("folderId", GlobalClass.GetFolderID (folder.folderName));
			getAct.PutExtra ("folderName", folder.folderName);
			StartActivity (getAct);
		}

		private class FoldersListAdapter : BaseAdapter
		{
			FoldersList context;

			public FoldersListAdapter (FoldersList context)
			{
				this.context = context;
			}

			public override int Count
			{
				get {
					return context.folders.Count;
				}
			}

			public override Java.Lang.Object GetItem (int position)
			{
				return position;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				FolderClass item = context.folders [position];

				// A new row view is inflated every time; convertView is not reused.
				var view = context.LayoutInflater.Inflate (Resource.Layout.folder_item, parent, false);
				TextView folderName = view.FindViewById<TextView> (Resource.Id.folderName);
				TextView unreadCount = view.FindViewById<TextView> (Resource.Id.unreadCount);

				folderName.Text = item.folderName;
				// A count of zero or less shows an empty text rather than 0.
				if (item.unreadCount > 0) {
					unreadCount.Text = item.unreadCount.ToString ();
				} else {
					unreadCount.Text = "";
				}

				return view;
			}
		}

		private class LogoutReceiver : BroadcastReceiver
		{
			public LogoutReceiver (FoldersList _activity)
			{
				activity = _activity;
			}
			FoldersList activity;
			public override void OnReceive (Context context, Intent intent)
			{
				activity.Finish ();
			}
		}
	}
}
