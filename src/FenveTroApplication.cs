/*
 * Keeps the current-activity plugin pointed at the activity that was most recently created,
 * started or resumed. It does this by registering the application for activity lifecycle callbacks
 * at startup and unregistering at terminate. Firebase is initialized once in OnCreate, after the
 * MvvmCross base setup has run.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.OS;
using MvvmCross.Platforms.Android.Views;
using Plugin.CurrentActivity;

namespace FenveTro.Android
{
	[Application(Name = "fenvetro.DORVEFENApp")]
	[IntentFilter(
		new[] { "com.urbanairship.VIEW_RICH_PUSH_INBOX" },
		Categories = new[] { "android.intent.category.DEFAULT" })]
	[IntentFilter(
		new[] { "com.urbanairship.VIEW_RICH_PUSH_INBOX" },
		Categories = new[] { "android.intent.category.DEFAULT" },
		DataScheme = "message")]
	public class FenveTroApplication : MvxAndroidApplication, Application.IActivityLifecycleCallbacks
	{
		public FenveTroApplication() 
		{
		}
        
		// Xamarin.Android uses this constructor when it wraps an existing Java instance, so the
		// handle and ownership go straight to the base.
		public FenveTroApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}

		// used to intialize resources that are used throughout the whole application.
		public override void OnCreate()
		{
			base.OnCreate ();

			// Passing this works because the class implements IActivityLifecycleCallbacks.
			RegisterActivityLifecycleCallbacks (this);

			Firebase.FirebaseApp.InitializeApp(this);
		}

		// used to Release resources that are used throughout the whole application.
		public override void OnTerminate()
		{
			base.OnTerminate ();

			UnregisterActivityLifecycleCallbacks (this);
		}

		public void OnActivityCreated (Activity activity, Bundle savedInstanceState)
		{
			CrossCurrentActivity.Current.Activity = activity;
        }

		public void OnActivityStarted (Activity activity) 
		{
			CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityResumed (Activity activity) 
		{
			CrossCurrentActivity.Current.Activity = activity;
        }

		// These callbacks do nothing, so a destroyed activity stays as the plugin's current
		// activity until another one is created, started or resumed.
		public virtual void OnActivityDestroyed (Activity activity) { }
		public virtual void OnActivityPaused (Activity activity) { }
		public virtual void OnActivitySaveInstanceState (Activity activity, Bundle outState) { }
		public virtual void OnActivityStopped (Activity activity) {}
	}
}
