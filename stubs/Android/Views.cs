// Stand-in of Android.Views (with .Animations and .InputMethods), Android.Util and Android.Runtime from Mono.Android.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	[Flags]
	public enum SoftInput
	{
		AdjustResize = 16,
	}

	public class View : Java.Lang.Object
	{
		internal string idName;
		internal string background;

		public View (Context context)
		{
			Context = context;
		}

		public View (Context context, IAttributeSet attrs) : this (context)
		{
		}

		public Context Context { get; }

		public int Id { get; set; } = -1;

		public ViewStates Visibility { get; set; }

		public bool Enabled { get; set; } = true;

		public Java.Lang.Object Tag { get; set; }

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		/// <summary>
		/// Always null here, while an attached Android view has a window token.
		/// </summary>
		public IBinder WindowToken => null;

		public event EventHandler Click;

		public bool RequestFocus ()
		{
			if (Context is Activity activity)
				activity.focus = this;
			return true;
		}

		public void SetBackgroundColor (Android.Graphics.Color color)
		{
			background = color.ToString ();
		}

		/// <summary>
		/// Runs nothing here, unlike Android, which plays the animation on the view.
		/// </summary>
		public void StartAnimation (Animations.Animation animation)
		{
		}

		public void ClearAnimation ()
		{
		}

		public virtual bool PerformClick ()
		{
			if (Click == null)
				return false;
			Click (this, EventArgs.Empty);
			return true;
		}

		public virtual View FindViewById (int id)
		{
			return Id == id ? this : null;
		}

		public T FindViewById<T> (int id) where T : View
		{
			return FindViewById (id) as T;
		}
	}

	public class ViewGroup : View
	{
		internal readonly List<View> children = new List<View> ();

		public ViewGroup (Context context) : base (context)
		{
		}

		public ViewGroup (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public void AddView (View child)
		{
			children.Add (child);
		}

		public override View FindViewById (int id)
		{
			if (Id == id)
				return this;
			foreach (var child in children) {
				var found = child.FindViewById (id);
				if (found != null)
					return found;
			}
			return null;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			/// <summary>
			/// Width and height are dropped, while Android keeps them in the Width and Height
			/// fields.
			/// </summary>
			public LayoutParams (int width, int height)
			{
			}
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams (int width, int height) : base (width, height)
			{
			}

			public int TopMargin { get; set; }
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		readonly Context context;

		LayoutInflater (Context context)
		{
			this.context = context;
		}

		public static LayoutInflater From (Context context)
		{
			return new LayoutInflater (context);
		}

		public View Inflate (int resource, ViewGroup root)
		{
			return Inflate (resource, root, root != null);
		}

		public View Inflate (int resource, ViewGroup root, bool attachToRoot)
		{
			return ActivityThread.Inflate (context, resource, root, attachToRoot);
		}
	}
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object
	{
		public const int Infinite = -1;

		public int RepeatCount { get; set; }
	}

	public static class AnimationUtils
	{
		/// <summary>
		/// Ignores the resource id and returns a blank animation. Android loads the resource and
		/// throws for an unknown id.
		/// </summary>
		public static Animation LoadAnimation (Context context, int id)
		{
			return new Animation ();
		}
	}
}

namespace Android.Views.InputMethods
{
	// The device has no soft keyboard to hide.
	public class InputMethodManager : Java.Lang.Object
	{
		public bool HideSoftInputFromWindow (IBinder windowToken, int flags)
		{
			return true;
		}
	}
}

namespace Android.Util
{
	public enum ComplexUnitType
	{
		Px = 0,
		Dip = 1,
		Sp = 2,
	}

	public interface IAttributeSet
	{
		string GetAttributeValue (string namespaceURI, string name);
	}
}

namespace Android.Runtime
{
	[AttributeUsage (AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute (string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; }

		public bool IsApplication { get; set; }
	}
}
