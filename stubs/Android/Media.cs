// Stand-in of Android.Media from Mono.Android: a MediaPlayer that records what it would play.
namespace Android.Media
{
	public class MediaPlayer : Java.Lang.Object
	{
		readonly int resId;

		MediaPlayer (int resId)
		{
			this.resId = resId;
		}

		public static MediaPlayer Create (Android.Content.Context context, int resid)
		{
			return new MediaPlayer (resid);
		}

		public void Start ()
		{
			// Records the sound's name instead of playing it, as Android would.
			Android.App.ActivityThread.Record ("sound played: " + Android.App.ActivityThread.ResourceName (resId));
		}

		public void Release ()
		{
		}
	}
}
