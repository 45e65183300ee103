/*
 * Background service that requests a GCM token for GlobalClass.GCM_SenderId and hands it to
 * GlobalClass.SendAndroidGcmId. Any failure is logged through GlobalClass.LogError rather than
 * thrown.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Gms.Gcm;
using Android.Gms.Gcm.Iid;

namespace BraleLio
{
	[Service(Exported = false)]
	class RegistrationIntentService : IntentService
	{
		static readonly string[] Topics = { "global" };

		// Need to declare constructors that can be called from OnCreate
		public RegistrationIntentService() : base("RegistrationIntentService")
		{
		}

		protected override void OnHandleIntent(Intent intent)
		{
			try {
				// The token request is blocking and must not run on the main thread, which
				// IntentService avoids.
				lock (this) {
					InstanceID instanceID = Android.Gms.Gcm.Iid.InstanceID.GetInstance(this);
					string token = instanceID.GetToken(GlobalClass.GCM_SenderId,
						GoogleCloudMessaging.InstanceIdScope, null);

					GlobalClass.SendAndroidGcmId(token);
				}
			} catch (Exception e) {
				GlobalClass.LogError("RegistrationIntentService - Failed to get a registration token - " + e.Message);
			}
		}
	}
}
