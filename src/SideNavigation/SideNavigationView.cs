/*
 * A panel holding a list built from a menu resource. It starts hidden, is shown and hidden by
 * switching its visibility, and reports the menu id of a tapped row to an optional callback. No
 * row appears until setMenuItems is called.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace com.devspark.sidenavigation
{
	public class SideNavigationView : LinearLayout
	{
		ListView listView;
		ISideNavigationCallback callback;
		List<SideNavigationItem> menuItems = new List<SideNavigationItem> ();

		public SideNavigationView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			LayoutInflater.From (context).Inflate (BraleLio.Resource.Layout.side_navigation, this, true);

			listView = FindViewById<ListView> (BraleLio.Resource.Id.side_navigation_listview);
			listView.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs args) {
				// Hidden before the callback runs, so the callback may show the panel again; with
				// no callback a tap only hides it.
				hideMenu ();

				if (callback != null)
					callback.onSideNavigationItemClick (menuItems [args.Position].id);
			};

			Visibility = ViewStates.Gone;
		}

		public bool Visible
		{
			get {
				return Visibility == ViewStates.Visible;
			}
		}

		public void setMenuItems (int menu)
		{
			// The menu resource is inflated only to read each item's id and title; the item list
			// and adapter are replaced on each call.
			var m = new Xamarin.ActionbarSherlockBinding.Views.MenuBuilder (Context);
			new Xamarin.ActionbarSherlockBinding.Views.MenuInflater (Context).Inflate (menu, m);

			menuItems = new List<SideNavigationItem> ();
			for (int i = 0; i < m.Size (); i++) {
				var item = m.GetItem (i);
				menuItems.Add (new SideNavigationItem (item.ItemId, item.TitleFormatted.ToString ()));
			}

			listView.Adapter = new SideNavigationAdapter (Context, menuItems);
		}

		public void setMenuClickCallback (ISideNavigationCallback callback)
		{
			this.callback = callback;
		}

		public void toggleMenu ()
		{
			if (Visible) {
				hideMenu ();
			} else {
				showMenu ();
			}
		}

		public void showMenu ()
		{
			Visibility = ViewStates.Visible;
		}

		public void hideMenu ()
		{
			Visibility = ViewStates.Gone;
		}

		private class SideNavigationItem
		{
			public SideNavigationItem (int id, string text)
			{
				this.id = id;
				this.text = text;
			}

			public int id;
			public string text;
		}

		private class SideNavigationAdapter : BaseAdapter
		{
			Context context;
			List<SideNavigationItem> items;

			public SideNavigationAdapter (Context context, List<SideNavigationItem> items)
			{
				this.context = context;
				this.items = items;
			}

			public override int Count
			{
				get {
					return items.Count;
				}
			}

			public override Java.Lang.Object GetItem (int position)
			{
				return position;
			}

			public override long GetItemId (int position)
			{
				// The menu item's id, unlike GetItem, which returns the position.
				return items [position].id;
			}

			public override View GetView (int position, View convertView, ViewGroup parent)
			{
				// A new TextView every time; convertView is not reused.
				TextView view = new TextView (context);
				view.Text = items [position].text;

				return view;
			}
		}
	}
}
