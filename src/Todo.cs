/*
 * Shows the signed-in user's to-do items from a server API, with filters for list, completion
 * state and search text. OnCreate draws the list at once from the JSON cached in "pn5_todo.dat",
 * and OnStart then fetches fresh JSON on a thread-pool thread; every worker hands its UI work back
 * through RunOnUiThread. Marking an item done, creating a list or item and deleting an item each
 * post to the server on a worker thread. On an "OK" status they patch the adapter in place and
 * empty the cache file. Filter choices persist in the "PNPrefs" shared preferences. The refresh
 * spinner is coordinated through refreshAnimActive and menuLoaded, because a fetch can start
 * before the action-bar menu exists.
 */
using System;
using System.Threading;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.Webkit;
using Android.Util;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Provider;
using Android.Support.V4.View;
using Android.Text;
using Android.Database;

using Xamarin.ActionbarSherlockBinding.App;
using Xamarin.ActionbarSherlockBinding.Views;

using Newtonsoft.Json;

namespace BraleLio
{
	[Activity (Label = "BraleLio", Icon = "@drawable/androidicon")]			
	public class Todo : SherlockActivity, com.devspark.sidenavigation.ISideNavigationCallback
	{
		/// <summary>
		/// Rows are supplied by listAdapter, which is created lazily on the first DisplayToDoLists
		/// call and reused after that.
		/// </summary>
		ListView lstToDo;
		Button cmdLists;
		Button cmdComplete;
		ToDoListAdapter listAdapter;
		EditText txtFilter;
		com.devspark.sidenavigation.SideNavigationView sideNavigationView;
		/// <summary>
		/// loadDialog appears only on a first launch with no cache and no menu yet;
		/// DisplayToDoLists and HideLoading dismiss it. logoutDialog is dismissed by LogoutDoT once
		/// the server call finishes.
		/// </summary>
		ProgressDialog loadDialog, logoutDialog;
		/// <summary>
		/// Parsed form of lastSource; the adapter is only reloaded from it when DisplayToDoLists is
		/// called with newJSON true or when the adapter is first built.
		/// </summary>
		JSON.GetToDoLists getToDoLists;
		IMenuItem refreshItem;
		/// <summary>
		/// Set while a fetch is in flight, so OnCreateOptionsMenu can start the spinner if the menu
		/// is inflated after Refresh was already called.
		/// </summary>
		bool refreshAnimActive;
		bool menuLoaded;
		/// <summary>
		/// Raw JSON last shown, seeded from the cache file; GetToDoListsT compares each server
		/// response with it and skips parsing, storing and redrawing when the text is identical.
		/// </summary>
		string lastSource="";
		/// <summary>
		/// Kept so OnDestroy can unregister the same instance that OnCreate registered.
		/// </summary>
		LogoutReceiver logoutReceiver;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			
			SetContentView (Resource.Layout.Todo);

			sideNavigationView = (FindViewById<com.devspark.sidenavigation.SideNavigationView> (Resource.Id.side_navigation_view));
			sideNavigationView.setMenuItems (Resource.Menu.side_navigation_menu);
			sideNavigationView.setMenuClickCallback (this);
			
			lstToDo = FindViewById<ListView> (Resource.Id.lstTodo);
			lstToDo.ItemClick += delegate(object sender, Android.Widget.AdapterView.ItemClickEventArgs args) {
				listAdapter.GetItemAtPosition (args.Position);
			};
			lstToDo.ItemLongClick += lstToDo_ItemLongClick;

			txtFilter = FindViewById<EditText> (Resource.Id.txtFilter);
			txtFilter.TextChanged += delegate(object sender, Android.Text.TextChangedEventArgs args) {
				DisplayToDoLists(false,false);
			};

			cmdLists = FindViewById<Button> (Resource.Id.cmdLists);
			cmdLists.Click += delegate {
				DisplayListsFilterMenu();
			};
			cmdComplete = FindViewById<Button> (Resource.Id.cmdComplete);
			cmdComplete.Click += delegate {
				DisplayCompleteFilterMenu();
			};
			
			Title=" To-Do";

			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetIcon(Resource.Drawable.bralelio_tb_icon);

			// A non-empty cache is shown immediately, before any network call; an empty one (first
			// run, or emptied by ClearCacheFile after an edit) shows the loading indicator
			// instead.
			lastSource=GlobalClass.GetPrireLixData("pn5_todo.dat");
			if (lastSource!="")
			{
				getToDoLists=JsonConvert.DeserializeObject<JSON.GetToDoLists>(lastSource);
				DisplayToDoLists(false,false);
			}
			else
			{
				ShowLoading();
			}
			
			// create a filter for our actions
			IntentFilter filter = new IntentFilter("ACTION_LOGOUT");
			
			// register our activity with the filter
			RegisterReceiver(logoutReceiver=new LogoutReceiver(this), filter);
		}
		
		void lstToDo_ItemLongClick (object sender, Android.Widget.AdapterView.ItemLongClickEventArgs args)
		{
			JSON.ToDoItem item=listAdapter.GetItemAtPosition(args.Position);
			DisplayLongClickMenu(item);
		}
				
		protected override void OnStart ()
		{
			base.OnStart ();
			
			// Each time the activity becomes visible it either re-fetches the lists or, when not
			// logged in, replaces itself with the Login screen.
			if (GlobalClass.loginComplete)
			{
           	 	GetToDoLists();
				
				try
				{
					var notificationManager = GetSystemService(Android.Content.Context.NotificationService) as NotificationManager;
					// Clears all of this app's notifications once the user has reached the to-do
					// screen; any failure is ignored.
					notificationManager.CancelAll();
				}
				catch{}
       		}
			else
			{
				StartActivity(typeof(Login));
				Finish();
			}
		}

		protected override void OnDestroy ()
		{
			UnregisterReceiver(logoutReceiver);
			base.OnDestroy ();
		}
		
		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			SupportMenuInflater.Inflate(Resource.Menu.todoimenu, menu);
			refreshItem=menu.FindItem (Resource.Id.menu_refresh);
			menuLoaded=true;
			// Covers a fetch that began before the menu existed: Refresh could not attach the
			// spinner then, so it is attached now.
			if (refreshAnimActive)
			{
				Refresh();
			}
       		return true;
		}

		
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					sideNavigationView.toggleMenu();
				return true;
				case Resource.Id.menu_new_todo_note:
					NewTodoItem();
				return true;
				case Resource.Id.menu_search:
					DisplaySearch();
				return true;
				case Resource.Id.menu_refresh:
					GetToDoLists();
				return true;
				default:
				break;
			}

			return base.OnOptionsItemSelected(item);
		}
				
        public override bool OnSearchRequested()
        {
			DisplaySearch();
			return base.OnSearchRequested ();
        }
		
		/// <summary>
		/// Back closes the search box first (clearing its text, which re-runs the filter through
		/// TextChanged), then the side menu, and only then leaves the activity.
		/// </summary>
		public override void OnBackPressed()
		{
			if (txtFilter.Visibility==ViewStates.Visible)
			{
				txtFilter.Visibility=ViewStates.Gone;
				txtFilter.Text="";
			}
			else if (sideNavigationView.Visible)
			{
				sideNavigationView.hideMenu();
			}
			else
			{
				base.OnBackPressed ();
			}
		}
								
	    public void onSideNavigationItemClick(int itemId)
	    {
			switch (itemId)
			{
				case Resource.Id.side_navigation_menu_compose:
					StartActivity(typeof(Compose));
				break;
				case Resource.Id.side_navigation_menu_calendar:
					StartActivity (typeof (Calendar));
				break;
				case Resource.Id.side_navigation_menu_todo:
					StartActivity (typeof (Todo));
				break;
				case Resource.Id.side_navigation_menu_folders:
					StartActivity (typeof (FoldersList));
				break;
				case Resource.Id.side_navigation_menu_open:
					Intent openIntent = new Intent(this, typeof(FolderDisplay));
					openIntent.PutExtra("folderName", "Open");
					this.StartActivity(openIntent);
				break;
				case Resource.Id.side_navigation_menu_saved:
					Intent savedIntent = new Intent(this, typeof(FolderDisplay));
					savedIntent.PutExtra("folderName", "Saved");
					this.StartActivity(savedIntent);
				break;
				case Resource.Id.side_navigation_menu_sent:
					Intent sentIntent = new Intent(this, typeof(FolderDisplay));
					sentIntent.PutExtra("folderName", "Sent");
					this.StartActivity(sentIntent);
				break;
				case Resource.Id.side_navigation_menu_trash:
					Intent trashIntent = new Intent(this, typeof(FolderDisplay));
					trashIntent.PutExtra("folderName", "Trash");
					this.StartActivity(trashIntent);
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
				default:
				break;
			}
	    }

		private void DisplaySearch()
		{
			// Acts as a toggle: showing the box focuses it, and hiding it clears the text so the
			// unfiltered list returns.
			if (txtFilter.Visibility==ViewStates.Gone)
			{
				txtFilter.Visibility=ViewStates.Visible;
				txtFilter.RequestFocus();
			}
			else
			{
				txtFilter.Visibility=ViewStates.Gone;
				txtFilter.Text="";
			}
		}
		
		/// <summary>
		/// Local logout state is reset at once, without waiting for the server call: the stored
		/// password and session id are removed and the global login flags and caches are cleared,
		/// so a later OnStart redirects to Login.
		/// </summary>
		private void LogoutDo()
		{
			logoutDialog=new ProgressDialog(this);
			logoutDialog.SetMessage("Logging out...");
			logoutDialog.SetCancelable(true);
			logoutDialog.Indeterminate = true;
			logoutDialog.Show();
			
			try
			{
				ISharedPreferencesEditor editor=GetSharedPreferences("PNPrefs",FileCreationMode.Private).Edit();
				editor.Remove("password");
				editor.Remove("sessionId");
				editor.Commit();
			}
			catch{}
			
			ThreadPool.QueueUserWorkItem(o => LogoutDoT(GlobalClass.gcmId));

			GlobalClass.loginComplete=false;
			GlobalClass.users=null;
			GlobalClass.getFolders=null;
		}

		private void LogoutDoT(string gcmId)
		{
			string u=GlobalClass.apiUrl+"logoutDo.php";
			// With a non-empty GCM id the request includes it as "removeGcmId"; otherwise a bare
			// logout request is posted.
			if (gcmId!="")
			{
				string[] fields={"removeGcmId"};
				string[] values={gcmId};
				GlobalClass.PostPageRequest(u,fields,values);
			}
			else
			{
				GlobalClass.PostPageRequest(u);
			}

			GlobalClass.cookieContainer=null;

			// UI work is marshalled back here because this runs on a pool thread. The broadcast
			// finishes every activity registered for ACTION_LOGOUT before Login starts.
			RunOnUiThread (() => { 
				logoutDialog.Dismiss();
				Intent intent = new Intent();
				intent.SetAction("ACTION_LOGOUT");
    			SendBroadcast(intent);
				StartActivity(typeof(Login));
				Finish();
			});
		}

		/// <summary>
		/// Finishes the owning activity when an ACTION_LOGOUT broadcast arrives.
		/// </summary>
		class LogoutReceiver : BroadcastReceiver
	    {
	    	Todo activity;
			public LogoutReceiver(Todo _activity)
			{
				activity=_activity;
			}
	    	
			public override void OnReceive(Context context, Intent intent)
		    {
				activity.Finish();
			}
	    }


		private void GetToDoLists()
		{
			ThreadPool.QueueUserWorkItem(o => GetToDoListsT());
		}

		private void GetToDoListsT()
		{
			string u=GlobalClass.apiUrl+"getToDoLists.php";

			// The spinner starts before the blocking request and HideLoading stops it afterwards,
			// whatever the request returned.
			RunOnUiThread (() => { 
				Refresh();
			});

			string ret=GlobalClass.PostPageRequest(u);

			RunOnUiThread (() => {
				HideLoading();
			});
	
			try
			{
				// An empty response keeps the current data on screen. A parse failure is
				// swallowed, but by then lastSource has already been replaced by the bad text.
				if (ret!="")
				{
					if (lastSource != ret)
					{
						lastSource=ret;
						getToDoLists=JsonConvert.DeserializeObject<JSON.GetToDoLists>(ret);
						// The cache is written only after deserialization succeeds, so OnCreate
						// can parse it next time.
						GlobalClass.StorePrireLixData("pn5_todo.dat",ret);
						RunOnUiThread (() => { 
							DisplayToDoLists(true,false);
						});
					}
				}
			}
			catch
			{
			}

			// Runs after every fetch attempt, whether or not the to-do data changed or parsed.
			GlobalClass.GetUsers();
		}

		private void DisplayToDoLists(bool newJSON,bool scrollToBottomOfList)
		{
			if (loadDialog!=null) loadDialog.Dismiss();

			string filter="";
			
			// Search text counts only while the box is visible; whitespace-only text means no
			// filter.
			if (txtFilter.Visibility==ViewStates.Visible && txtFilter.Text.Trim().Length>0)
			{
				filter=txtFilter.Text.Trim();
			}

			if (listAdapter==null)
			{
				listAdapter=new ToDoListAdapter(this,this);
				listAdapter.SetData(getToDoLists);

				var prefs=GetSharedPreferences("PNPrefs",FileCreationMode.Private);

				listAdapter.showListId=prefs.GetLong("todo_showListId",0);
				cmdLists.Text=prefs.GetString("todo_showListTitle","All Lists");

				listAdapter.showCompleted=prefs.GetInt("todo_showCompleted",0);
				// The completion mode is an index: 0 To-Do, 1 Done, 2 All, the same order as the
				// items in DisplayCompleteFilterMenu.
				if (listAdapter.showCompleted==1)
				{
					cmdComplete.Text="Done";
				}
				else if (listAdapter.showCompleted==2)
				{
					cmdComplete.Text="All";
				}
				else
				{
					cmdComplete.Text="To-Do";
				}
			}
			else if (newJSON)
			{
				listAdapter.SetData(getToDoLists);
			}

			listAdapter.filter=filter;
					
			listAdapter.UpdateList();

			lstToDo.Adapter=listAdapter;

			if (scrollToBottomOfList)
			{
				// Moves the selection to the last row. Every call in this file passes false.
				lstToDo.SetSelection(lstToDo.Count - 1);
			}
        }
		
		public void ToDoItemDone(long id, bool done)
		{
			ThreadPool.QueueUserWorkItem(o => ToDoItemDoneT(id, done));
		}
		
		private void ToDoItemDoneT(long id, bool done)
		{
			string u=GlobalClass.apiUrl+"todoToggleItemDone.php";
			
			List<string> fields=new List<string>();
			List<string> values=new List<string>();
			
			fields.Add("id");
			values.Add(id.ToString());
			
			fields.Add("done");
			values.Add(done?"true":"false");
			
			string ret=GlobalClass.PostPageRequest(u,fields,values);
			
			try
			{
				var status=JsonConvert.DeserializeObject<JSON.Status>(ret);
			
				if (status.status=="OK")
				{
					RunOnUiThread(()=> {
						// In "All" mode the toggled item still matches the filter, so the list is
						// only redrawn; in "To-Do" or "Done" mode it no longer matches and is
						// removed.
						if (listAdapter.showCompleted==2)
						{
							listAdapter.NotifyDataSetChanged();
						}
						else
						{
							listAdapter.RemoveToDoItem(id,false);
						}
					});
					
					// Emptying the cache makes the next launch load from the server instead of
					// showing data from before this change.
					ClearCacheFile();
				}				
			}
			catch
			{
				RunOnUiThread (() => { 
					GlobalClass.MsgBox(GlobalClass.NoResponseStatus().message,this);
				});
			}
		}

		private void DisplayListsFilterMenu()
		{
			if (listAdapter==null) return;

			List<string>itemList=new List<string>();
			itemList.Add("All Lists");
			// The dialog indices are 0 "All Lists", 1..n the list titles, and n+1 "New List...".
			// Example: with lists Home and Work, choosing index 3 equals itemList.Count-1 and
			// opens the new-list prompt.
			foreach (JSON.ToDoList l in listAdapter.lists)
			{
				itemList.Add(l.title);
			}
			itemList.Add("New List...");
			
			var items = itemList.ToArray();

			var builder = new AlertDialog.Builder(this);
			
			builder.SetTitle("Select list to view");
			builder.SetItems (items, delegate(object sender, DialogClickEventArgs args) { 
				int item=args.Which;
				if (item==0)
				{
					listAdapter.showListId=0;
				}
				else
				{
					if (item==itemList.Count-1)
					{
						AskNewListName ();
						return;
					}
					else
					{
						// The list is matched by title, so with duplicate titles the first list
						// wins; if nothing matches, showListId keeps its old value.
						foreach (JSON.ToDoList l in listAdapter.lists)
						{
							if (items[item]==l.title)
							{
								listAdapter.showListId=l.id;
								break;
							}
						}
					}
				}
				// Not reached for "New List...", which returns early and neither changes the
				// filter nor saves preferences.
				cmdLists.Text=items[item]; 
				DisplayToDoLists(false,false);
				
				ISharedPreferencesEditor editor=this.GetSharedPreferences("PNPrefs",FileCreationMode.Private).Edit();
				editor.PutLong("todo_showListId",listAdapter.showListId);
				editor.PutString("todo_showListTitle",items[item]);
				editor.Commit();
			});

			builder.Show();
		}
		
		private void DisplayCompleteFilterMenu()
		{
			if (listAdapter==null) return;

			List<string>itemList=new List<string>();
			itemList.Add("To-Do");
			itemList.Add("Done");
			itemList.Add("All");
			
			var items = itemList.ToArray();

			var builder = new AlertDialog.Builder(this);
			
			builder.SetTitle("Select completion state to view");
			builder.SetItems (items, delegate(object sender, DialogClickEventArgs args) { 
				int item=args.Which;
				cmdComplete.Text=items[item]; 
				// The dialog index is stored directly as the mode, relying on the item order
				// To-Do, Done, All.
				listAdapter.showCompleted=item;
				DisplayToDoLists(false,false);
				
				ISharedPreferencesEditor editor=this.GetSharedPreferences("PNPrefs",FileCreationMode.Private).Edit();
				editor.PutInt("todo_showCompleted",listAdapter.showCompleted);
				editor.Commit();
			});

			builder.Show();
		}

		private void NewTodoItem()
		{
			if (listAdapter==null) return;

			// 0 means no target list was found. Under "All Lists" the first editable list is used;
			// otherwise the shown list is used only if it is editable.
			long listId=0;
			if (listAdapter.showListId==0)
			{
				foreach (var l in listAdapter.lists)
				{
					if (l.canEdit)
					{
						listId=l.id;
						break;
					}
				}
			}
			else
			{
				foreach (var l in listAdapter.lists)
				{
					if (l.id==listAdapter.showListId)
					{
						if (l.canEdit)
						{
							listId=listAdapter.showListId;
						}
						break;
					}
				}
			}
						
			// The message is chosen from the active filter: no editable list at all versus a
			// selected list that is read-only.
			if (listId==0)
			{
				if (listAdapter.showListId==0)
				{
					GlobalClass.MsgBox("You must add a list first!",this);
				}
				else
				{
					GlobalClass.MsgBox("You do not have privileges to edit the selected list!",this);
				}
				return;
			}

			var alert = new AlertDialog.Builder(this);

			alert.SetTitle("New To-Do");
			alert.SetMessage("Enter text for new item");

			EditText input = new EditText(this);
			input.SetSingleLine(true);
			alert.SetView (input);

			alert.SetPositiveButton("OK", (a, c) => {
				// The list id is captured when the dialog opens, so changing the filter before
				// pressing OK does not change the target list.
				CreateToDoItem(listId,input.Text.Trim());
			});
				
			alert.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);

			alert.Show();
		}

		private void AskNewListName()
		{
			var alert = new AlertDialog.Builder(this);

			alert.SetTitle("New To-Do List");
			alert.SetMessage("Enter Name of the List to create");

			EditText input = new EditText(this);
			input.SetSingleLine(true);
			alert.SetView (input);

			alert.SetPositiveButton("OK", (a, c) => {
				CreateNewList(input.Text.Trim());
			});
				
			alert.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);

			alert.Show();
		}



		private void CreateNewList(string text)
		{
			// Empty or whitespace-only names (trimmed by the caller) send no request.
			if (text!="")
			{
				ThreadPool.QueueUserWorkItem(o => CreateNewListT(text));
			}
		}

		private void CreateNewListT(string text)
		{
			string u=GlobalClass.apiUrl+"updateToDoItemVars.php";

			List<string> fields=new List<string>();
			List<string> values=new List<string>();

			fields.Add("v");
			// JsonConvert.ToString quotes and escapes the name, so quotes in it cannot break the
			// payload. Example: the name Groceries gives [{"addNewList":true,"name":"Groceries"}].
			values.Add("[{\"addNewList\":true,\"name\":"+JsonConvert.ToString(text)+"}]");

			string ret=GlobalClass.PostPageRequest(u,fields,values);

			try
			{			
				var status=JsonConvert.DeserializeObject<JSON.Status>(ret);
			
				if (status.status=="OK")
				{
					RunOnUiThread (() => { 
						long id=Convert.ToInt64(status.id);
						JSON.ToDoList newList=new JSON.ToDoList();
						newList.id=id;
						newList.title=text;
						newList.canEdit=true;
						// The new list is added locally using the server-assigned id and becomes
						// the selected, persisted filter, so the list view switches to it without
						// a re-fetch.
						listAdapter.lists.Add(newList);
						listAdapter.showListId=id;
						cmdLists.Text=text;
						DisplayToDoLists(false,false);
						ISharedPreferencesEditor editor=this.GetSharedPreferences("PNPrefs",FileCreationMode.Private).Edit();
						editor.PutLong("todo_showListId",id);
						editor.PutString("todo_showListTitle",text);
						editor.Commit();
					});	
					ClearCacheFile();
				}
				else
				{
					RunOnUiThread (() => { 
						GlobalClass.MsgBox(status.message,this);
					});				
				}
			}
			catch
			{
				RunOnUiThread (() => { 
					GlobalClass.MsgBox(GlobalClass.NoResponseStatus().message,this);
				});
			}
		}

		private void CreateToDoItem(long listId, string text)
		{
			if (text!="")
			{
				ThreadPool.QueueUserWorkItem(o => CreateToDoItemT(listId, text));
			}
		}
		
		private void CreateToDoItemT(long listId, string text)
		{
			string u=GlobalClass.apiUrl+"updateToDoItemVars.php";
			
			List<string> fields=new List<string>();
			List<string> values=new List<string>();
			
			fields.Add("v");
			// The list id is sent as a JSON string, while the title is escaped by
			// JsonConvert.ToString.
			values.Add("[{\"addNew\":true,\"listId\":\""+listId.ToString()+"\",\"title\":"+JsonConvert.ToString(text)+"}]");
			
			string ret=GlobalClass.PostPageRequest(u,fields,values);
					
			try
			{			
				var status=JsonConvert.DeserializeObject<JSON.Status>(ret);
			
				if (status.status=="OK")
				{
					RunOnUiThread (() => { 
						long id=Convert.ToInt64(status.id);
						JSON.ToDoItem item=new JSON.ToDoItem();
						item.id=id;
						item.title=text;
						item.canEdit=true;
						item.listId=listId;
						item.completed=false;

						// The item is added locally as incomplete and editable using the server's
						// id, avoiding a full reload.
						listAdapter.AddNewToDoItem(item);

						// The search box is closed so its text cannot hide the item that was just
						// added.
						if (txtFilter.Visibility==ViewStates.Visible)
						{
							txtFilter.Visibility=ViewStates.Gone;
							txtFilter.Text="";
						}

						// A new item is incomplete, so in "Done" mode it would be invisible; the
						// mode switches to "To-Do" and that choice is saved.
						if (listAdapter.showCompleted==1)
						{
							listAdapter.showCompleted=0;
							cmdComplete.Text="To-Do";
							ISharedPreferencesEditor editor=this.GetSharedPreferences("PNPrefs",FileCreationMode.Private).Edit();
							editor.PutInt("todo_showCompleted",listAdapter.showCompleted);
							editor.Commit();
						}

						DisplayToDoLists(false,false);
					});
					ClearCacheFile();
				}
				else
				{
					RunOnUiThread (() => { 
						GlobalClass.MsgBox(status.message,this);
					});				
				}
			}
			catch
			{
				RunOnUiThread (() => { 
					GlobalClass.MsgBox(GlobalClass.NoResponseStatus().message,this);
				});
			}
		}

		/// <summary>
		/// Offers a single action at index 0, "Delete"; dismissing the dialog does nothing.
		/// </summary>
		private void DisplayLongClickMenu(JSON.ToDoItem item)
		{
			List<string>itemList=new List<string>();
			itemList.Add("Delete");
			string[] items=itemList.ToArray();
			
			var builder = new AlertDialog.Builder(this);
			
			builder.SetTitle("Select option");
			builder.SetItems (items, delegate(object sender, DialogClickEventArgs args) { 
				if (args.Which==0)
				{
					DeleteToDoItem(item);
				}
			});
			
			builder.Show();
		}
		
		private void DeleteToDoItem(JSON.ToDoItem item)
		{
			ThreadPool.QueueUserWorkItem(o => DeleteToDoItemT(item));
		}

		private void DeleteToDoItemT(JSON.ToDoItem item)
		{
			string u=GlobalClass.apiUrl+"updateToDoItemVars.php";
			
			List<string> fields=new List<string>();
			List<string> values=new List<string>();
			
			fields.Add("v");
			// Both the list id and the item id are sent as JSON strings.
			values.Add("[{\"delete\":true,\"listId\":\""+item.listId.ToString()+"\",\"id\":\""+item.id.ToString()+"\"}]");
			
			string ret=GlobalClass.PostPageRequest(u,fields,values);
			
			try
			{			
				var status=JsonConvert.DeserializeObject<JSON.Status>(ret);
				
				if (status.status=="OK")
				{
					RunOnUiThread(()=> {
						listAdapter.RemoveToDoItem(item.id,true);
					});
					ClearCacheFile();
				}
				else
				{
					RunOnUiThread (() => { 
						GlobalClass.MsgBox(status.message,this);
					});				
				}
			}
			catch
			{
				RunOnUiThread (() => { 
					GlobalClass.MsgBox(GlobalClass.NoResponseStatus().message,this);
				});
			}
		}

		/// <summary>
		/// Writes an empty string rather than deleting the file; OnCreate treats an empty cache as
		/// "nothing cached".
		/// </summary>
		private void ClearCacheFile()
		{
			GlobalClass.StorePrireLixData("pn5_todo.dat","");
		}
					
		private void ShowLoading(string text)
		{
			loadDialog = new ProgressDialog(this);
			loadDialog.SetMessage(text);
			loadDialog.SetCancelable(true);
			loadDialog.Indeterminate = true;
			loadDialog.Show();
		}

		/// <summary>
		/// Once the menu exists the spinning action-bar icon is used; before that, a cancelable
		/// progress dialog is shown instead.
		/// </summary>
		private void ShowLoading()
		{
			if (menuLoaded)
			{
				Refresh();
			}
			else
			{
				ShowLoading("Loading to do...");
			}
		}

		private void HideLoading()
		{
			if (loadDialog!=null) loadDialog.Dismiss();
			
			CompleteRefresh();
		}
		
		/// <summary>
		/// The flag is set even when the menu is not loaded yet, so OnCreateOptionsMenu can start
		/// the animation later. Failures while inflating or animating are ignored.
		/// </summary>
		private void Refresh()
		{
			refreshAnimActive=true;
			
			try
			{			
				if (menuLoaded)
				{				
					// The refresh item's action view is replaced by an inflated ImageView that
					// rotates indefinitely until CompleteRefresh removes it.
					ImageView refreshIcon=(ImageView)((LayoutInflater)GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.ActionBarTodo,null);
					Animation refreshAnim=AnimationUtils.LoadAnimation(this,Resource.Animation.RefreshAnim);
					refreshAnim.RepeatCount=Animation.Infinite;
					
					refreshIcon.StartAnimation(refreshAnim);
					
					refreshItem.SetActionView(refreshIcon);
				}
			}
			catch
			{
			}
		}
		
		private void CompleteRefresh()
		{
			refreshAnimActive=false;
			
			try
			{
				if (menuLoaded)
				{
					// Removing the action view restores the normal refresh icon; errors, such as
					// no action view having been set, are swallowed.
					refreshItem.ActionView.ClearAnimation();
					refreshItem.SetActionView(null);
				}
			}
			catch
			{
			}
		}
	}
}
