// Stand-in of Google Play Services (Android.Gms.Gcm, Android.Gms.Gcm.Iid, Android.Gms.Common): always available, with one token per device.
using System;

namespace Android.Gms.Gcm
{
	/// <summary>
	/// Always returns Success, unlike the library, which checks the device.
	/// </summary>
	public abstract class GcmListenerService : Android.App.Service
	{
		public virtual void OnMessageReceived (string from, Android.OS.Bundle data)
		{
		}
	}

	public static class GoogleCloudMessaging
	{
		public const string InstanceIdScope = "GCM";
	}
}

namespace Android.Gms.Gcm.Iid
{
	public class InstanceIDListenerService : Android.App.Service
	{
		public virtual void OnTokenRefresh ()
		{
		}
	}

	/// <summary>Hands out the device's token, kept in the data folder until Reset.</summary>
	public class InstanceID : Java.Lang.Object
	{
		static readonly object gate = new object ();

		static string TokenFile => System.IO.Path.Combine (Android.App.ActivityThread.DataDir, "gcm_token");

		InstanceID ()
		{
		}

		public static InstanceID GetInstance (Android.Content.Context context)
		{
			return new InstanceID ();
		}

		/// <summary>
		/// Returns a stored random token and makes no network call, unlike the library, which
		/// fetches one from the server.
		/// </summary>
		public string GetToken (string authorizedEntity, string scope, Android.OS.Bundle extras)
		{
			lock (gate) {
				if (System.IO.File.Exists (TokenFile)) {
					string kept = System.IO.File.ReadAllText (TokenFile).Trim ();
					if (kept != "")
						return kept;
				}
				string token = Guid.NewGuid ().ToString ("N");
				System.IO.Directory.CreateDirectory (Android.App.ActivityThread.DataDir);
				System.IO.File.WriteAllText (TokenFile, token);
				return token;
			}
		}

		public static void Reset ()
		{
			lock (gate)
				System.IO.File.Delete (TokenFile);
		}
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
	}

	public static class GooglePlayServicesUtil
	{
		public static int IsGooglePlayServicesAvailable (Android.Content.Context context) => ConnectionResult.Success;

		// Missing, update required, disabled, invalid: the codes a user can fix.
		public static bool IsUserRecoverableError (int errorCode) => errorCode == 1 || errorCode == 2 || errorCode == 3 || errorCode == 9;

		public static string GetErrorString (int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
	}
}
