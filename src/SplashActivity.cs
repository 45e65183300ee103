/*
 * Launcher entry shown with a splash theme that immediately opens Login; NoHistory keeps it out of
 * the back stack.
 */
using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;

namespace BraleLio
{
    [Activity(Label = "BraleLio", MainLauncher = true, Icon = "@drawable/androidIcon", Theme = "@style/Theme.Splash", NoHistory = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            StartActivity(typeof(Login));
        }

    }
}
