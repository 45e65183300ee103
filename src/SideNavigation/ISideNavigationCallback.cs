/*
 * Callback for a side navigation menu: implementers receive the id of the clicked item.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text;

namespace com.devspark.sidenavigation
{
	public interface ISideNavigationCallback
	{
		void onSideNavigationItemClick (int itemId);
	}
}
