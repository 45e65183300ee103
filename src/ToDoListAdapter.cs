using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Graphics.Drawables;
using Android.Graphics;
using Java.Lang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraleLio.JSON;

namespace BraleLio
{
    class ToDoListAdapter : BaseAdapter
    {
        Activity context;
        Todo m_parent;

		/// <summary>
		/// 0 hides completed entries, 1 hides open ones, and any other value shows both.
		/// </summary>
		public int showCompleted = 0;
		/// <summary>
		/// 0 or less shows entries from all lists; a positive id shows only that list.
		/// </summary>
		public long showListId = 0;
		public List<ToDoList> lists = new List<ToDoList>();
		private List<ToDoItem> items = new List<ToDoItem>();
		private List<ToDoItem> itemsDisplay = new List<ToDoItem>();
		public string filter = "";

        public ToDoListAdapter(Todo _parent, Activity context)
        {
            this.context = context;
            m_parent = _parent;
        }

		/// <summary>
		/// Rebuilds lists and items only. itemsDisplay is untouched until UpdateList runs. A bad
		/// entry is skipped alone, while a bad list ends parsing of the remaining lists.
		/// </summary>
		public void SetData(GetToDoLists getToDoLists)
		{
			lists.Clear();
			items.Clear();

			try
			{
				for (int i = 0; i < getToDoLists.lists.Count; i++)
				{
					ToDoList _list = JsonConvert.DeserializeObject<ToDoList>(getToDoLists.lists[i].ToString());
					lists.Add(_list);

					if (_list.items != null)
					{
						for (int j = 0; j < _list.items.Count; j++)
						{
							try
							{
								ToDoItem item = JsonConvert.DeserializeObject<ToDoItem>(_list.items[j].ToString());
								item.title = item.title?.Replace("&amp;", "&");
								// An entry counts as completed exactly when the server sent a
								// completedDate.
								item.completed = item.completedDate != null;
								item.listId = _list.id;
								item.canEdit = _list.canEdit;

								items.Add(item);
							}
							catch
							{
							}
						}
					}
				}
			}
			catch
			{
			}
		}

        public override int Count
        {
            get
            {
                return itemsDisplay.Count;
            }
        }

        public override Java.Lang.Object GetItem(int position)
        { 
            return position; 
        } 

        public override long GetItemId(int position)
        { 
            return position; 
        }

		/// <summary>
		/// An entry must pass the list, completion and text filters to be shown. For example, with
		/// showCompleted 0 and filter "milk", an open entry titled "Buy milk" is kept and a
		/// completed one is dropped.
		/// </summary>
		public void UpdateList()
		{
			itemsDisplay.Clear();
			try
			{
				foreach (var item in items)
				{
					bool toRemove = false;
					if (showListId > 0 && showListId != item.listId)
						toRemove = true;
					
					if (showCompleted == 0 && item.completed)
						toRemove = true;
					else if (showCompleted == 1 && !item.completed)
						toRemove = true;
					else if (filter != "" && !GlobalClass.TextContains(item.title, filter))
						toRemove = true;

					if (!toRemove)
						itemsDisplay.Add(item);
				}
			}
			catch
			{
			}
		}

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
			var item = itemsDisplay[position];

			var view = context.LayoutInflater.Inflate(Resource.Layout.todo_item, parent, false) as LinearLayout;
			ImageView image = view.FindViewById<ImageView>(Resource.Id.todoImage); 
			TextView title = view.FindViewById<TextView>(Resource.Id.calItemName);

			if (item.canEdit)
			{
				// Toggles the entry in place and syncs the matching object in items, then tells
				// the parent. The entry stays visible even if the new state no longer passes the
				// filters, until UpdateList runs again.
				image.Click += (sender, e) =>
				{
					ToDoItem _item = itemsDisplay[position];
					_item.completed = !_item.completed;

					// locally update
					UpdateCompleted(_item.id, _item.completed);
					NotifyDataSetChanged();

					// inform server
					m_parent.ToDoItemDone(item.id, item.completed);
				};
			}

			if (item.completed)
			{
				image.SetImageResource(Resource.Drawable.ic_action_radio_on);
				title.PaintFlags = Android.Graphics.PaintFlags.StrikeThruText;
			}
			else
			{
				image.SetImageResource(Resource.Drawable.ic_action_radio_off);
			}

			// set info
			title.SetText(item.title, TextView.BufferType.Normal);
			return view;
        }

        public ToDoItem GetItemAtPosition(int position)
        {
			return itemsDisplay[position]; 
        }

		private void UpdateCompleted(long id, bool completed)
		{
			foreach (var _item in items)
			{
				if (_item.id == id)
				{
					_item.completed = completed;
					return;
				}
			}
		}

		/// <summary>
		/// With bothLists false, the entry is hidden only from itemsDisplay and returns on the next
		/// UpdateList.
		/// </summary>
		public void RemoveToDoItem(long id, bool bothLists)
		{
			if (bothLists)
				items.RemoveAll(todo => todo.id == id);

			itemsDisplay.RemoveAll(todo => todo.id == id);
			NotifyDataSetChanged();
		}

		/// <summary>
		/// The new entry goes to the top of both lists without filtering, and the view is not
		/// notified here.
		/// </summary>
		public void AddNewToDoItem(ToDoItem item)
		{
			items.Insert(0, item);
			itemsDisplay.Insert(0, item);
		}
    }
}
