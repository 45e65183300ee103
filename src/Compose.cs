/*
 * Lets the user pick message recipients from the user list and hands their ids, with the subject
 * and text it was given, to Compose_Msg. OnCreate shows GlobalClass.users at once when they are
 * already loaded. Otherwise GetUsers asks GlobalClass to load them, and a pool thread polls for
 * the load before DisplayUsers runs back on the UI thread. Row clicks and the adapter's checkboxes
 * both read and write selectedUsers, which holds ids rather than positions. One receiver,
 * registered for both ACTION_LOGOUT and ACTION_SENT, finishes the activity on either broadcast,
 * and OnStart sends the user to Login while login is incomplete.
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

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]
	public class Compose : SherlockActivity
	{
		ListView lstUsers;
		UsersListAdapter listAdapter;
		List<JSON.Users> users = new List<JSON.Users> ();
		/// <summary>
		/// Ids, not list positions, so a selection survives DisplayUsers rebuilding or reordering
		/// the rows; SelectUser keeps each id at most once.
		/// </summary>
		List<long> selectedUsers = new List<long> ();
		ComposeReceiver receiver;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.Compose);

			lstUsers = FindViewById<ListView> (Resource.Id.lstUsers);
			lstUsers.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs args) {
				// Toggles the row's id, then redraws, since GetView sets each checkbox from
				// IsSelected and would otherwise keep showing the old state.
				SelectUser (Convert.ToInt64 (users [args.Position].id), !IsSelected (Convert.ToInt64 (users [args.Position].id)));
				listAdapter.NotifyDataSetChanged ();
			};

			Button btnNext = FindViewById<Button> (Resource.Id.btnNext);
			btnNext.Click += delegate {
				NextClick ();
			};

			Title = " Compose";
			SupportActionBar.SetHomeButtonEnabled (true);
			SupportActionBar.SetIcon (Resource.Drawable.ic_launcher);

			listAdapter = new UsersListAdapter (this);
			lstUsers.Adapter = listAdapter;

			if (GlobalClass.users != null) {
				DisplayUsers ();
			} else {
				GetUsers ();
			}

			// A single receiver serves both filters below, so the one UnregisterReceiver in
			// OnDestroy covers both registrations.
			receiver = new ComposeReceiver (this);

			IntentFilter filter = new IntentFilter ("ACTION_LOGOUT");
			RegisterReceiver (receiver, filter);

			IntentFilter sentFilter = new IntentFilter ("ACTION_SENT");
			RegisterReceiver (receiver, sentFilter);
		}

		protected override void OnStart ()
		{
			base.OnStart ();

			if (!GlobalClass.loginComplete) {
				StartActivity (typeof (Login));
				Finish ();
			}
		}

		protected override void OnDestroy ()
		{
			UnregisterReceiver (receiver);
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

		void GetUsers ()
		{
			// Taken before the load starts so the worker can tell that a fresh load arrived by the
			// timestamp changing.
			DateTime lastLoaded = GlobalClass.usersLastLoaded;

			GlobalClass.GetUsers ();

			ThreadPool.QueueUserWorkItem (o => GetUsersT (lastLoaded));
		}

		/// <summary>
		/// Polls up to 40 times at 250 ms, about 10 s, then shows whatever GlobalClass.users holds
		/// even if the load never arrived; a null list gives an empty screen.
		/// </summary>
		void GetUsersT (DateTime lastLoaded)
		{
			// Wait a little for the user list to come in
			for (int i = 0; i < 40 && GlobalClass.usersLastLoaded == lastLoaded; i++) {
				Thread.Sleep (250);
			}

			RunOnUiThread (() => {
				DisplayUsers ();
			});
		}

		void DisplayUsers ()
		{
			// Rebuilt from scratch, skipping null and deleted entries; ids in selectedUsers for
			// users no longer listed stay there, but NextClick ignores them.
			users = new List<JSON.Users> ();

			if (GlobalClass.users != null) {
				foreach (JSON.Users user in GlobalClass.users) {
					if (user != null && !user.deleted) {
						users.Add (user);
					}
				}
			}

			listAdapter.NotifyDataSetChanged ();
		}

		bool IsSelected (long userId)
		{
			return selectedUsers.Contains (userId);
		}

		void SelectUser (long userId, bool selected)
		{
			if (selected) {
				if (!selectedUsers.Contains (userId))
					selectedUsers.Add (userId);
			} else {
				selectedUsers.Remove (userId);
			}
		}

		void NextClick ()
		{
			List<long> toUsers = new List<long> ();

			// Recipients come out in list order, and only for users still shown.
			foreach (JSON.Users user in users) {
				long userId = Convert.ToInt64 (user.id);
				if (IsSelected (userId))
					toUsers.Add (userId);
			}

			if (toUsers.Count == 0) {
				GlobalClass.MsgBox ("Please select at least one recipient.", this);
				return;
			}

			string subject = Intent.GetStringExtra ("subject");
			string msgText = Intent.GetStringExtra ("msgText");

			Intent getAct = new Intent (this, typeof (Compose_Msg));
			getAct.PutExtra ("toUsers", toUsers.ToArray ());
			// Missing extras become empty strings, so Compose_Msg always receives both.
			getAct.PutExtra ("subject", subject != null ? subject : "");
			getAct.PutExtra ("msgText", msgText != null ? msgText : "");
			StartActivity (getAct);
		}

		private class UsersListAdapter : BaseAdapter
		{
			Compose context;

			public UsersListAdapter (Compose context)
			{
				this.context = context;
			}

			public override int Count
			{
				get {
					return context.users.Count;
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
				JSON.Users user = context.users [position];
				long userId = Convert.ToInt64 (user.id);

				var view = context.LayoutInflater.Inflate (Resource.Layout.compose_user_item, parent, false);
				CheckBox chkUser = view.FindViewById<CheckBox> (Resource.Id.chkUser);

				chkUser.Text = user.displayName;
				chkUser.Checked = context.IsSelected (userId);
				// Click rather than a checked-change event, so setting Checked on the line above
				// does not write back into the selection.
				chkUser.Click += delegate {
					context.SelectUser (userId, chkUser.Checked);
				};

				return view;
			}
		}

		private class ComposeReceiver : BroadcastReceiver
		{
			public ComposeReceiver (Compose _activity)
			{
				activity = _activity;
			}
			Compose activity;
			public override void OnReceive (Context context, Intent intent)
			{
				activity.Finish ();
			}
		}
	}
}
