/*
 * When the instance ID token is refreshed, starts RegistrationIntentService so a new token is
 * obtained and passed to GlobalClass.SendAndroidGcmId.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Gms.Gcm;
using Android.Gms.Gcm.Iid;

namespace BraleLio
{
	[Service(Exported = false), IntentFilter(new[] { "com.google.android.gms.iid.InstanceID" })]
	class MyInstanceIDListenerService : InstanceIDListenerService
	{
		public override void OnTokenRefresh()
		{
			Intent intent = new Intent(this, typeof(RegistrationIntentService));
			StartService(intent);
		}
	}
}
