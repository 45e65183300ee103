// Stand-in of Android.Widget from Mono.Android: the views the layouts name, ListView with its adapter, and LinearLayout.
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		string text = "";
		internal string textColor;

		public enum BufferType
		{
			Normal,
			Spannable,
			Editable,
		}

		public TextView (Context context) : base (context)
		{
		}

		public TextView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		/// <summary>Setting it raises TextChanged, as typing does.</summary>
		public string Text {
			get => text;
			set {
				int before = text.Length;
				text = value ?? "";
				TextChanged?.Invoke (this, new TextChangedEventArgs (text, 0, before, text.Length));
			}
		}

		public string Hint { get; set; }

		public PaintFlags PaintFlags { get; set; }

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public void SetText (string text, BufferType type)
		{
			Text = text;
		}

		public void Append (string text)
		{
			Text = this.text + text;
		}

		public void SetTextColor (Color color)
		{
			textColor = color.ToString ();
		}

		/// <summary>
		/// Does nothing, so the text keeps its size, while Android applies the size in the given
		/// unit.
		/// </summary>
		public void SetTextSize (ComplexUnitType unit, float size)
		{
		}
	}

	public class EditText : TextView
	{
		public EditText (Context context) : base (context)
		{
		}

		public EditText (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		/// <summary>
		/// Has no effect here, unlike Android, which keeps the field to one line.
		/// </summary>
		public void SetSingleLine (bool singleLine)
		{
		}
	}

	public class Button : TextView
	{
		public Button (Context context) : base (context)
		{
		}

		public Button (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public class CompoundButton : Button
	{
		public CompoundButton (Context context) : base (context)
		{
		}

		public CompoundButton (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		/// <summary>
		/// Setting it raises no CheckedChange event here, unlike Mono.Android.
		/// </summary>
		public bool Checked { get; set; }

		public void Toggle ()
		{
			Checked = !Checked;
		}

		// A click toggles it before the Click handlers run.
		public override bool PerformClick ()
		{
			Toggle ();
			return base.PerformClick ();
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox (Context context) : base (context)
		{
		}

		public CheckBox (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}

	public class ImageView : View
	{
		internal Bitmap bitmap;
		internal int resource;

		public ImageView (Context context) : base (context)
		{
		}

		public ImageView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public void SetImageBitmap (Bitmap bm)
		{
			bitmap = bm;
			resource = 0;
		}

		public void SetImageResource (int resId)
		{
			resource = resId;
			bitmap = null;
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout (Context context) : base (context)
		{
		}

		public LinearLayout (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams (int width, int height) : base (width, height)
			{
			}
		}
	}

	public abstract class BaseAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }

		public abstract Java.Lang.Object GetItem (int position);

		public abstract long GetItemId (int position);

		public abstract View GetView (int position, View convertView, ViewGroup parent);

		// The device draws every row again for each screen, so there is nothing to redraw here.
		public void NotifyDataSetChanged ()
		{
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public BaseAdapter Adapter { get; set; }

		public int Count => Adapter?.Count ?? 0;

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		/// <summary>
		/// Moves nothing here, while Android scrolls the list to that row.
		/// </summary>
		public void SetSelection (int position)
		{
		}

		internal void PerformItemClick (View view, int position)
		{
			ItemClick?.Invoke (this, new ItemClickEventArgs (this, view, position, Adapter.GetItemId (position)));
		}

		internal void PerformItemLongClick (View view, int position)
		{
			ItemLongClick?.Invoke (this, new ItemLongClickEventArgs (true, this, view, position, Adapter.GetItemId (position)));
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs (AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : ItemClickEventArgs
		{
			public ItemLongClickEventArgs (bool handled, AdapterView parent, View view, int position, long id) : base (parent, view, position, id)
			{
				Handled = handled;
			}

			public bool Handled { get; set; }
		}
	}

	public class ListView : AdapterView
	{
		public ListView (Context context) : base (context, null)
		{
		}

		public ListView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}
	}
}
