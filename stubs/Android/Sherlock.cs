// Stand-in of the ActionBarSherlock binding (Xamarin.ActionbarSherlockBinding.App and .Views): SherlockActivity and its options menu.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Xamarin.ActionbarSherlockBinding.Views;

namespace Xamarin.ActionbarSherlockBinding.App
{
	public class SherlockActivity : Activity
	{
		public ActionBar SupportActionBar => ActionBar;

		public MenuInflater SupportMenuInflater => new MenuInflater (this);

		public virtual bool OnCreateOptionsMenu (IMenu menu)
		{
			return true;
		}

		public virtual bool OnOptionsItemSelected (IMenuItem item)
		{
			return false;
		}

		internal override void CreateOptionsMenu ()
		{
			menu = menu ?? new MenuBuilder (this);
			menu.items.Clear ();
			OnCreateOptionsMenu (menu);
		}
	}
}

namespace Xamarin.ActionbarSherlockBinding.Views
{
	public interface IMenu
	{
		IMenuItem FindItem (int id);
		int Size ();
		IMenuItem GetItem (int index);
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		bool IsVisible { get; }
		IMenuItem SetVisible (bool visible);
		IMenuItem SetActionView (Android.Views.View view);
		Android.Views.View ActionView { get; }
	}

	public class MenuBuilder : IMenu
	{
		internal readonly List<MenuItem> items = new List<MenuItem> ();

		public MenuBuilder (Context context)
		{
		}

		public IMenuItem FindItem (int id) => items.Find (i => i.ItemId == id);

		public int Size () => items.Count;

		public IMenuItem GetItem (int index) => items [index];
	}

	public class MenuInflater
	{
		public MenuInflater (Context context)
		{
		}

		/// <summary>
		/// Reads only each item's id, title and visible attributes, so icons, showAsAction and
		/// submenus are dropped, unlike the real inflater. A menu that is not a MenuBuilder throws
		/// on the cast.
		/// </summary>
		public void Inflate (int menuRes, IMenu menu)
		{
			foreach (var e in ActivityThread.ResourceXml (menuRes).Descendants ("item")) {
				string id = ActivityThread.Attribute (e, "id");
				string name = id.Substring (id.IndexOf ('/') + 1);
				var item = new MenuItem (ActivityThread.ResourceId ("id/" + name), name, ActivityThread.Attribute (e, "title"));
				item.SetVisible (ActivityThread.Attribute (e, "visible") != "false");
				((MenuBuilder) menu).items.Add (item);
			}
		}
	}

	sealed class MenuItem : IMenuItem
	{
		internal readonly string idName;
		internal readonly string title;

		public MenuItem (int id, string idName, string title)
		{
			ItemId = id;
			this.idName = idName;
			this.title = title;
		}

		public int ItemId { get; }

		public Java.Lang.ICharSequence TitleFormatted => new Title (title);

		public bool IsVisible { get; private set; } = true;

		public Android.Views.View ActionView { get; private set; }

		public IMenuItem SetVisible (bool visible)
		{
			IsVisible = visible;
			return this;
		}

		public IMenuItem SetActionView (Android.Views.View view)
		{
			ActionView = view;
			return this;
		}

		sealed class Title : Java.Lang.Object, Java.Lang.ICharSequence
		{
			readonly string text;

			public Title (string text)
			{
				this.text = text;
			}

			public override string ToString () => text;
		}
	}
}
