/*
 * Runs the preferences screen as a landscape activity. It loads the user's preferences through the
 * view model, fills the checkboxes and heart-rate labels, and plays a preview video that matches
 * the chosen rating. Save is turned on by user edits and then calls the view model's save command,
 * after which calendar reminders are added or removed. Control handlers are attached in OnResume
 * and detached in OnPause. The video player is built in OnResume or DisplayUI and released in
 * OnPause, and its playback position is carried across a pause.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Widget;
using FenveTro.Android.Adapters;
using FenveTro.Android.Support;
using static FenveTro.Android.Support.VideoPlayer;
using FenveTro.MVVM;
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Util;
using static Android.Widget.CompoundButton;
using Android.Content.PM;
using static Android.Provider.CalendarContract;
using static Android.Provider.CalendarContract.Events;

namespace FenveTro.Android.Views
{
	/// <summary>
	/// SensorLandscape keeps the screen in landscape but lets the sensor choose which of the two
	/// landscape directions to use.
	/// </summary>
	[Activity(Label = "Preferences", ScreenOrientation = ScreenOrientation.SensorLandscape)]
	public class PreferencesView : BaseOActivity
	{
		PreferencesViewModel viewModel;
		Button btnSubs;
		Button btnDownload;
		Button btnPref;
		Button btnProfile;
		Button btnSave;
		Button btnSupport;
		TextView tvHrMinValue;
		TextView tvHrMaxValue;
		CheckBox cbPg;
		CheckBox cbR;
		CheckBox cbImperial;
		CheckBox cbMetric;
		CheckBox cbForceMobileBandwidth;
		CheckBox cbForceWebBandwidth;
		CheckBox cbEmailAccount;
		CheckBox cbEmailPromotions;
		CheckBox cbReminder;

		LinearLayout llSwitch;
		SimpleExoPlayerView simpleExoPlayerView;
		SimpleExoPlayer simpleExoPlayer;
		DefaultTrackSelector trackSelector;

		/// <summary>
		/// These hold the values loaded by DisplayUI. The checkbox handlers compare the live box
		/// state against them, and Save is turned on only when the state differs; checking a box
		/// back to its loaded value does not turn Save off again.
		/// </summary>
		bool isImp;
		bool isMetric;
		bool isForceMob;
		bool isForceWeb;
		bool isAcc;
		bool isProm;

		public IDatabaseService DBService { get; set; }

		/// <summary>
		/// Set in CbMeasurement_CheckedChange and read only in BtnSave_Click, where it picks the
		/// analytics label for the measurement choice.
		/// </summary>
		bool isImperialCheckedChange;

		private Color blue = Color.ParseColor("#2ba9e0");

		/// <summary>
		/// The preview video currently in use. GetMediaSource builds the player source from it, and
		/// it is null until DisplayUI or the rating handler assigns it.
		/// </summary>
		private global::Android.Net.Uri contentUri;
		
		private FrameLayout frRoot;
		private ExoMediaController prefencesMediaController;

		public bool a = false;

		/// <summary>
		/// Written by ReleasePlayer and passed to SeekTo in PreparePlayer, so a resumed preview
		/// continues where it stopped; OnCreate starts it at 0.
		/// </summary>
		long playerPosition;

		CalendarHelper calendarHelper;

		/// <summary>
		/// The reminder value last applied to the calendar. BtnSave_Click changes calendar events
		/// only when the saved value differs from it.
		/// </summary>
		bool calendarPreferencesValue;

		global::Android.App.Activity context = null;

		public const int REQUESTCODE_PERMISSION_CALENDAR = 176;

		/// <summary>
		/// Because this method is async void, Android carries on to OnResume once the first await
		/// yields. OnResume can therefore attach handlers and try to build the player before the
		/// preferences have arrived.
		/// </summary>
		protected override async void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.preferences);
			playerPosition = 0;

			analyticsService.LogScreen("Preferences");
			DBService = MvvmCross.Mvx.IoCProvider.Resolve<IDatabaseService>();

			// An expired role shows the expiry banner. Any other role hides that banner, then
			// shows the payment notice if the account is in its grace period.
			if (SecurityContext.UserRoleType.Equals("Expired"))
			{
				ShowAccountExpiredText("Your account has expired. Please update your subscription level.");
			}
			else
			{
				if (TvExpired != null)
					TvExpired.Visibility = ViewStates.Gone;

				// this will only appear if the user is in grace period
				if (SecurityContext.IsGracePeriod)
				{
					ShowAccountExpiredText("Update your payment information for uninterrupted service");
				}

			}

			CustomAdapter.SelectedMenu = 8;

			viewModel = (PreferencesViewModel)base.ViewModel;

			IvProfilePicture = FindViewById<ImageView>(Resource.Id.ivProfilePic);
			SetProfileBitmap(IvProfilePicture);

			btnDownload = FindViewById<Button>(Resource.Id.llDownloadsButton);
			btnSubs = FindViewById<Button>(Resource.Id.llSubscriptionButton);
			btnPref = FindViewById<Button>(Resource.Id.llPreferencesButton);
			btnSave = FindViewById<Button>(Resource.Id.btnSave);
			btnProfile = FindViewById<Button>(Resource.Id.btnProfile);
			btnSupport = FindViewById<Button>(Resource.Id.btnSupport);
			frRoot = FindViewById<FrameLayout>(Resource.Id.fr_root);

			// On screens that are not the normal size, the preferences button is marked with an
			// orange icon and orange text. On normal-size screens, the orange drawable becomes its
			// background instead.
			if (Session.ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
			{
				if (btnSubs != null)
				{
					btnPref.SetCompoundDrawablesWithIntrinsicBounds(null, AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.icon_prefs_orange), null, null);
					btnPref.SetTextColor(Color.ParseColor("#f1511a"));

					btnDownload.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
					btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
					btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
					btnProfile.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
					btnSupport.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
					btnSave.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
				}
			}
			else
			{
				btnPref.SetBackgroundResource(Resource.Drawable.icon_prefs_orange);
			}

			simpleExoPlayerView = FindViewById<SimpleExoPlayerView>(Resource.Id.vvFultv);
			llSwitch = FindViewById<LinearLayout>(Resource.Id.llSwitch);
			// Stays hidden until DisplayUI has loaded preferences successfully.
			llSwitch.Visibility = ViewStates.Invisible;

			var txvRating = FindViewById<TextView>(Resource.Id.txvRating);
			var txvMeasurement = FindViewById<TextView>(Resource.Id.txvMeasurement);
			var txvBandwidth = FindViewById<TextView>(Resource.Id.txvBandwidth);
			var txvNotification = FindViewById<TextView>(Resource.Id.txvNotification);
			var txvReminder = FindViewById<TextView>(Resource.Id.txvReminder);
			var tvHrMinLabel = FindViewById<TextView>(Resource.Id.tvHrMinLabel);
			var tvHrMaxLabel = FindViewById<TextView>(Resource.Id.tvHrMaxLabel);

			var tvT1 = FindViewById<TextView>(Resource.Id.tvT1);
			var tvT2 = FindViewById<TextView>(Resource.Id.tvT2);
			var tvT3 = FindViewById<TextView>(Resource.Id.tvT3);
			var tvT4 = FindViewById<TextView>(Resource.Id.tvT4);

			tvHrMinValue = FindViewById<TextView>(Resource.Id.tvHrMinValue);
			tvHrMaxValue = FindViewById<TextView>(Resource.Id.tvHrMaxValue);

			txvRating.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txvMeasurement.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txvBandwidth.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txvNotification.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			txvReminder.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvHrMinLabel.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvHrMaxLabel.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvHrMinValue.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvHrMaxValue.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvT1.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvT2.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvT3.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvT4.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

			txvRating.SetTextColor(blue);
			txvMeasurement.SetTextColor(blue);
			txvBandwidth.SetTextColor(blue);
			txvNotification.SetTextColor(blue);
			txvReminder.SetTextColor(blue);
			tvT1.SetTextColor(blue);
			tvT2.SetTextColor(blue);
			tvT3.SetTextColor(blue);
			tvT4.SetTextColor(blue);

			cbPg = FindViewById<CheckBox>(Resource.Id.cbPg);
			cbR = FindViewById<CheckBox>(Resource.Id.cbR);
			cbImperial = FindViewById<CheckBox>(Resource.Id.cbImperial);
			cbMetric = FindViewById<CheckBox>(Resource.Id.cbMetric);
			cbForceMobileBandwidth = FindViewById<CheckBox>(Resource.Id.cbForceMobileBandwidth);
			cbForceWebBandwidth = FindViewById<CheckBox>(Resource.Id.cbForceWebBandwidth);
			cbEmailAccount = FindViewById<CheckBox>(Resource.Id.cbEmailAccount);
			cbEmailPromotions = FindViewById<CheckBox>(Resource.Id.cbEmailPromotions);
			cbReminder = FindViewById<CheckBox>(Resource.Id.cbReminder);

			cbPg.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbR.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbImperial.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbMetric.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbForceMobileBandwidth.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbForceWebBandwidth.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbEmailAccount.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbEmailPromotions.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			cbReminder.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			btnSubs.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			btnDownload.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			btnPref.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

			// DisplayUI sets the checkboxes in code. Handlers already attached by OnResume react
			// to those changes and can turn Save on, so Save is turned off again after loading.
			// The reminder snapshot is taken from the loaded value, with false if nothing was
			// loaded.
			await GetPreferencesData();
			calendarPreferencesValue = viewModel.PrefResult?.IsReminderOnAndroid ?? false;
			btnSave.Enabled = false;
		}

		/// <summary>
		/// Detaches each handler that OnResume attaches, so a later resume does not attach
		/// duplicates. It then releases the player, which records the playback position.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();

			btnDownload.Click -= BtnDownload_Click;
			btnSubs.Click -= BtnSubscription_Click;
			btnPref.Click -= BtnPreferences_Click;
			btnProfile.Click -= BtnProfile_Click;
			btnSupport.Click -= btnSupport_Click;
			btnSave.Click -= BtnSave_Click;
			cbImperial.CheckedChange -= CbMeasurement_CheckedChange;
			cbMetric.CheckedChange -= CbMeasurement_CheckedChange;
			cbForceMobileBandwidth.CheckedChange -= CbForceMobileBandwidth_CheckedChange;
			cbForceWebBandwidth.CheckedChange -= CbForceWebBandwidth_CheckedChange;
			cbEmailAccount.CheckedChange -= CbEmailAccount_CheckedChange;
			cbEmailPromotions.CheckedChange -= CbEmailPromotions_CheckedChange;
			cbPg.CheckedChange -= CbParentalRating_CheckedChange;
			cbR.CheckedChange -= CbParentalRating_CheckedChange;
			cbReminder.CheckedChange -= CbReminder_CheckedChange;
			tvHrMinValue.Click -= TvHrminMaxValue_Click;
			tvHrMaxValue.Click -= TvHrminMaxValue_Click;
			ErrorHandling.Refresh -= ErrorHandling_RefreshAsync;

			ReleasePlayer();
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			// Any result that does not contain exactly two entries is ignored. The whole program
			// is added to the calendar only when both permissions are granted and the session
			// reminder flag is on; the request code is not checked.
			if (grantResults.Length != 2)
			{
				return;
			}
			var granted = grantResults[0] == Permission.Granted && grantResults[1] == Permission.Granted;
			if (granted && SessionContext.IsCalendarReminderOn)
			{
				SessionContext.CalendarPermissionGranted = true;
				AddWholeProgramToCalendar();
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// An unsupported app version logs the user out and closes the screen before any
			// handler or player setup.
			if (!SessionContext.IsAppVersionSupported)
			{
				TriggerLogout();
				Finish();
				return;
			}
			if (!SessionContext.IsVersionAlreadyChecked)
				PopupHelper.ShowRecommendVersionDialog(this, null);

			// After OnPause has released the player, this field is null, so the player is rebuilt
			// here and seeks to the saved position.
			if (simpleExoPlayer == null)
			{
				// PreparePlayer can throw here, for example when contentUri is still null because
				// loading has not finished. The exception is dropped, and DisplayUI prepares the
				// player again once data is present.
				try
				{
					this.PreparePlayer();
				}
				catch (Exception)
				{
				}
			}


			btnDownload.Click += BtnDownload_Click;
			btnSubs.Click += BtnSubscription_Click;
			btnPref.Click += BtnPreferences_Click;
			btnProfile.Click += BtnProfile_Click;
			btnSupport.Click += btnSupport_Click;
			cbImperial.CheckedChange += CbMeasurement_CheckedChange;
			cbMetric.CheckedChange += CbMeasurement_CheckedChange;
			cbForceMobileBandwidth.CheckedChange += CbForceMobileBandwidth_CheckedChange;
			cbForceWebBandwidth.CheckedChange += CbForceWebBandwidth_CheckedChange;
			cbEmailAccount.CheckedChange += CbEmailAccount_CheckedChange;
			cbEmailPromotions.CheckedChange += CbEmailPromotions_CheckedChange;
			cbPg.CheckedChange += CbParentalRating_CheckedChange;
			cbR.CheckedChange += CbParentalRating_CheckedChange;
			cbReminder.CheckedChange += CbReminder_CheckedChange;
			tvHrMinValue.Click += TvHrminMaxValue_Click;
			tvHrMaxValue.Click += TvHrminMaxValue_Click;
			btnSave.Click += BtnSave_Click;
			ErrorHandling.Refresh += this.ErrorHandling_RefreshAsync;
		}

		/// <summary>
		/// The model stores a restriction flag, so a checked box (mail allowed) is saved as false.
		/// The same inversion applies to account mail below.
		/// </summary>
		void CbEmailPromotions_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			if (viewModel.PrefResult != null)
				viewModel.PrefResult.HasMarketingMailRestriction = !e.IsChecked;

			if (cbEmailPromotions.Checked != isProm)
				btnSave.Enabled = true;
		}

		void CbEmailAccount_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			if (viewModel.PrefResult != null)
				viewModel.PrefResult.HasSystemMailRestriction = !e.IsChecked;

			if (cbEmailAccount.Checked != isAcc)
				btnSave.Enabled = true;
		}

		void CbForceWebBandwidth_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			if (viewModel.PrefResult != null)
				viewModel.PrefResult.LowBandwithWeb = e.IsChecked;

			if (cbForceWebBandwidth.Checked != isForceWeb)
				btnSave.Enabled = true;
		}

		void CbForceMobileBandwidth_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			if (viewModel.PrefResult != null)
				viewModel.PrefResult.LowBandwithMobile = e.IsChecked;

			if (cbForceMobileBandwidth.Checked != isForceMob)
				btnSave.Enabled = true;
		}

		/// <summary>
		/// Keeps exactly one measurement box checked. Setting the other box in code raises this
		/// handler again for that box. Example: the user checks Imperial while Metric is checked,
		/// so IsMetric becomes false and Metric is unchecked. The nested call keeps IsMetric false
		/// and sets Imperial to true, which it already is, so no further event fires.
		/// </summary>
		void CbMeasurement_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			var cb = (CheckBox)sender;

			if (viewModel.PrefResult == null)
				return;

			if (cb == cbImperial)
			{
				isImperialCheckedChange = true;
				viewModel.PrefResult.IsMetric = !cbImperial.Checked;
				cbMetric.Checked = !cbImperial.Checked;
			}

			else if (cb == cbMetric)
			{
				isImperialCheckedChange = false;
				viewModel.PrefResult.IsMetric = cbMetric.Checked;
				cbImperial.Checked = !cbMetric.Checked;
			}

			if (cbImperial.Checked != isImp || cbMetric.Checked != isMetric)
				btnSave.Enabled = true;
		}

		/// <summary>
		/// Works like the measurement pair, but it also switches the preview between the PG and
		/// non-PG video. The player is re-prepared only when the resolved URI differs from
		/// contentUri, and Save is turned on for every change, even a change back.
		/// </summary>
		void CbParentalRating_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			var cb = (CheckBox)sender;
			global::Android.Net.Uri uri = null;

			if (viewModel.PrefResult == null)
				return;

			if (cb == cbPg)
			{
				viewModel.PrefResult.PgRating = cbPg.Checked;
				cbR.Checked = !cbPg.Checked;
				uri = Session.ParseUri(viewModel.PrefResult.PgRatedVideo.MobileVideoUrl);
			}

			else if (cb == cbR)
			{
				viewModel.PrefResult.PgRating = !cbR.Checked;
				cbPg.Checked = !cbR.Checked;
				uri = Session.ParseUri(viewModel.PrefResult.NonPgRatedVideo.MobileVideoUrl);
			}


			if (contentUri != uri)
			{
				contentUri = uri;
				this.PreparePlayer();
			}

			btnSave.Enabled = true;
		}

		void CbReminder_CheckedChange(object sender, CheckedChangeEventArgs e)
		{
			var cb = (CheckBox)sender;

			if (viewModel.PrefResult == null)
				return;

			// The if/else sets the box to the value it already holds, so it raises no further
			// event. The calendar itself is changed only when Save is pressed.
			viewModel.PrefResult.IsReminderOnAndroid = cb.Checked;

			if (viewModel.PrefResult.IsReminderOnAndroid)
			{
				cb.Checked = true;
			}
			else
			{
				cb.Checked = false;
			}
			btnSave.Enabled = true;
		}

		/// <summary>
		/// The save command runs on a background thread behind a loading dialog. HasException
		/// decides between the error toast and the success path, and analytics are logged only on
		/// success. The calendar step further down runs in both cases.
		/// </summary>
		async void BtnSave_Click(object sender, EventArgs e)
		{
			PopupHelper.ShowLoadingDialog(this, "Saving");
			await Task.Run(() => viewModel.SavePreferencesCommand.Execute());
			PopupHelper.DismissLoadingDialog(this);

			if (viewModel.HasException)
			{
				Toast.MakeText(this, "An error occured, please try again later.", ToastLength.Long).Show();
			}
			else
			{
				analyticsService.LogClick("PreferencesMarketingMailButton(" + (cbEmailPromotions.Checked ? "Selected" : "Not Selected") + ")");
				analyticsService.LogClick("PreferencesSystemMailButton(" + (cbEmailAccount.Checked ? "Selected" : "Not Selected") + ")");
				// The label depends only on the web flag: "Web" when LowBandwithWeb is on, and
				// "Mobile" otherwise.
				analyticsService.LogClick("PreferencesLowBandwidthButton(" + (viewModel.PrefResult.LowBandwithWeb ? "Web" : "Mobile") + ")");
				analyticsService.LogClick((isImperialCheckedChange ? "PreferencesImperialButton" : "PreferencesMetricButton") + "(selected)");
				analyticsService.LogClick("PreferencesReminderButton(selected)");

				btnSave.Enabled = false;
				Toast.MakeText(this, "Preferences saved.", ToastLength.Long).Show();
			}

			// Turning reminders on adds the whole program when the calendar can be accessed.
			// Otherwise it requests permission, and OnRequestPermissionsResult finishes the add.
			// Turning reminders off removes events from today onward.
			if (calendarPreferencesValue != viewModel.PrefResult.IsReminderOnAndroid)
			{
				calendarPreferencesValue = viewModel.PrefResult.IsReminderOnAndroid;
				if (viewModel.PrefResult.IsReminderOnAndroid)
				{
					if (SessionContext.CanAccessCalendar) {
						AddWholeProgramToCalendar();
					} 
					else {
						checkPermission();
					}
				}
				else
				{
					RemoveAllCalendarEventsFromStartingToday();
					RemoveCalendarEventsFromCurrentDate();
				}
			}
		}

		/// <summary>
		/// Each navigation button runs its view model command and then finishes this activity. The
		/// downloads button runs ShowSettingsCommand.
		/// </summary>
		private void BtnPreferences_Click(object sender, EventArgs e)
		{
			viewModel.ShowPreferencesCommand.Execute();
			Finish();
		}

		private void BtnSubscription_Click(object sender, EventArgs e)
		{
			viewModel.ShowSubscriptionCommand.Execute();
			Finish();
		}

		private void BtnDownload_Click(object sender, EventArgs e)
		{
			viewModel.ShowSettingsCommand.Execute();
			Finish();
		}

		private void BtnProfile_Click(object sender, EventArgs e)
		{
			viewModel.ShowProfileCommand.Execute();
			Finish();
		}

		private void btnSupport_Click(object sender, EventArgs e)
		{
			viewModel.ShowSupportCommand.Execute();
			Finish();
		}

		/// <summary>
		/// Opens a number picker for the minimum or maximum heart-rate zone, depending on which
		/// label was tapped. The chosen value is written to TargetHrZoneLB or TargetHrZoneUB.
		/// </summary>
		void TvHrminMaxValue_Click(object sender, EventArgs e)
		{
			if (viewModel.PrefResult == null)
				return;

			Dialog dialog = null;
			NumberPicker numberPicker = null;
			var isTvMinClicked = (TextView)sender == tvHrMinValue;

			var hrValues = isTvMinClicked ? viewModel.MinTargetHRZones : viewModel.MaxTargetHRZones;

			// The OK callback reads numberPicker through the closure. This works because the
			// callback runs only on a click, after the picker has been found further down.
			dialog = PopupHelper.ShowAlertDialog(this, "Select Value", string.Empty, "OK", (object sender1, DialogClickEventArgs de) =>
			{
				int singleNumericValue = numberPicker.Value;
				// Uses the same "N bpm" format as DisplayUI, so the text comparison detects a real
				// change. Example: picking 120 while the label shows "120 bpm" leaves Save as it
				// was.
				string newValue = singleNumericValue + " bpm";
				var isChanged = false;
				if (isTvMinClicked)
				{
					isChanged = !tvHrMinValue.Text.Equals(newValue);
					viewModel.PrefResult.TargetHrZoneLB = singleNumericValue;
					tvHrMinValue.Text = newValue;
				}
				else
				{
					isChanged = !tvHrMaxValue.Text.Equals(newValue);
					viewModel.PrefResult.TargetHrZoneUB = singleNumericValue;
					tvHrMaxValue.Text = newValue;
				}

				if (isChanged)
					btnSave.Enabled = true;
			}, "", null, "", null, Resource.Layout.numberpicker);

			List<string> names = new List<string>();

			// Zones are sorted by Value, so the first and last entries give the picker's range.
			// Android needs at least MaxValue - MinValue + 1 displayed names, so the Values must
			// cover every integer in that range; for example, Values 100 to 104 need five names.
			// An empty list fails at hrValues[0].
			hrValues = hrValues.OrderBy(x => x.Value).ToList();
			for (int i = 0; i < hrValues.Count; i++)
			{
				names.Add(hrValues[i].Name);
			}

			numberPicker = dialog.FindViewById<NumberPicker>(Resource.Id.numberPicker1);
			numberPicker.MinValue = hrValues[0].Value;
			numberPicker.MaxValue = hrValues[hrValues.Count - 1].Value;
			numberPicker.SetDisplayedValues(names.ToArray());
			numberPicker.Value = isTvMinClicked ? viewModel.PrefResult.TargetHrZoneLB : viewModel.PrefResult.TargetHrZoneUB;

			// Blocking descendant focus keeps the picker's inner text field from taking focus, so
			// values are chosen by scrolling instead of typing.
			numberPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
		}

		/// <summary>
		/// Raised from the error screen. It reloads preferences on a background thread and then
		/// redraws the controls.
		/// </summary>
		private async void ErrorHandling_RefreshAsync(object sender, bool e)
		{
			await Task.Run(() => viewModel.GetPreferences());
			DisplayUI();
		}

		/// <summary>
		/// A URI containing "m3u8" is played as HLS, for example a link ending in index.m3u8. Any
		/// other URI goes to an extractor source. Files under this app's FilesDir are read through
		/// DefaultDataSourceFactory, and other URIs through the HTTP factory, which allows
		/// redirects across protocols.
		/// </summary>
		private IMediaSource GetMediaSource()
		{

			var contentType = MediaContentType.Other;

			if (contentUri.ToString().Contains("m3u8"))
				contentType = MediaContentType.Hls;

			DefaultBandwidthMeter bandwidthMeter = new DefaultBandwidthMeter();
			DefaultHttpDataSourceFactory mediaDataSourceFactory = new DefaultHttpDataSourceFactory(Util.GetUserAgent(this, "Workout"), bandwidthMeter, 0, 0, true);
			DefaultDataSourceFactory dataSourceFactory = new DefaultDataSourceFactory(this, Util.GetUserAgent(this, "Workout"));
			switch (contentType)
			{
				case MediaContentType.Hls:
					return new HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);

				case MediaContentType.Other:
					var extractorsFactory = new DefaultExtractorsFactory();

					if (contentUri.ToString().Contains(this.FilesDir.AbsolutePath))
						return new ExtractorMediaSource(contentUri, dataSourceFactory, extractorsFactory, null, null);
					else
						return new ExtractorMediaSource(contentUri, mediaDataSourceFactory, extractorsFactory, null, null);

				default:
					return new HlsMediaSource(contentUri, mediaDataSourceFactory, null, null);
			}
		}

		/// <summary>
		/// A new track selector is built on every call. The player and its controller are created
		/// together only while the controller is null, as after ReleasePlayer or on first use, so
		/// later calls reprepare the existing player with the current contentUri. The preview
		/// starts paused at playerPosition.
		/// </summary>
		private void PreparePlayer()
		{
			var videoTrackSelectionFactory = new AdaptiveTrackSelection.Factory(new DefaultBandwidthMeter());
			trackSelector = new DefaultTrackSelector(videoTrackSelectionFactory);
			trackSelector.SetParameters(new DefaultTrackSelector.ParametersBuilder().Build());

			if (prefencesMediaController == null)
			{
				simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(this, trackSelector);
				prefencesMediaController = new ExoMediaController(this, frRoot, simpleExoPlayer, simpleExoPlayerView, string.Empty, string.Empty, string.Empty, string.Empty, false);
			}
			
			// If GetMediaSource throws, the player already exists but stays unprepared. A later
			// call reuses it, because the controller is no longer null.
			simpleExoPlayer?.Prepare(GetMediaSource());

			if (simpleExoPlayer == null)
				return;

			simpleExoPlayerView.Player = simpleExoPlayer;
			simpleExoPlayer.SeekTo(playerPosition);
			simpleExoPlayerView.UseController = true;
			simpleExoPlayer.PlayWhenReady = false;
			prefencesMediaController.TrackSelector = trackSelector;
		}

		private void ReleasePlayer()
		{
			// The position is read before Release, while the player still exists. This line and
			// the controller call are skipped when no player or controller was created.
			if (simpleExoPlayer != null)
				playerPosition = simpleExoPlayer.CurrentPosition;
			simpleExoPlayer?.Release();
			// Both fields are cleared together because PreparePlayer decides whether to create a
			// new player by checking the controller alone.
			simpleExoPlayer = null;

			prefencesMediaController?.AbandonAudio();
			prefencesMediaController = null;
		}

		/// <summary>
		/// Shows the error message when nothing was loaded or the load raised an exception.
		/// Otherwise it picks the preview URI from the rating and fills each control. It then
		/// prepares the player.
		/// </summary>
		private void DisplayUI()
		{
			var prefs = viewModel.PrefResult;

			if (prefs == null || viewModel.HasException)
			{
				ErrorHandling.ShowErrorMessage("Preferences", this);
				return;
			}

			contentUri = prefs.PgRating
			? Session.ParseUri(prefs.PgRatedVideo.MobileVideoUrl)
			: Session.ParseUri(prefs.NonPgRatedVideo.MobileVideoUrl);

			llSwitch.Visibility = ViewStates.Visible;

			cbPg.Checked = prefs.PgRating;
			cbR.Checked = !prefs.PgRating;
			tvHrMinValue.Text = prefs.TargetHrZoneLB + " bpm";
			tvHrMaxValue.Text = prefs.TargetHrZoneUB + " bpm";
			// Each chained assignment sets both the checkbox and its snapshot field, so the
			// handlers compare against exactly what was shown. The rating boxes and the reminder
			// box get no snapshot.
			cbImperial.Checked = isImp = !prefs.IsMetric;
			cbMetric.Checked = isMetric = prefs.IsMetric;
			cbForceMobileBandwidth.Checked = isForceMob = prefs.LowBandwithMobile;
			cbForceWebBandwidth.Checked = isForceWeb = prefs.LowBandwithWeb;
			cbEmailPromotions.Checked = isProm = !prefs.HasMarketingMailRestriction;
			cbEmailAccount.Checked = isAcc = !prefs.HasSystemMailRestriction;
			cbReminder.Checked = prefs.IsReminderOnAndroid;

			this.PreparePlayer();
		}

		/// <summary>
		/// Loads preferences on a background thread, then repeats the version checks from OnResume.
		/// If the load failed with the expectation-failed flag set, it logs out, clears the
		/// security context and finishes the activity. The loading dialog is dismissed early when
		/// the version dialog is about to show.
		/// </summary>
		private async System.Threading.Tasks.Task GetPreferencesData()
		{
			PopupHelper.ShowLoadingDialog(this, "Loading");
			await Task.Run(() => viewModel.GetPreferences());

			if (!SessionContext.IsAppVersionSupported)
			{
				TriggerLogout();
				Finish();
				return;
			}

			if(!SessionContext.IsVersionAlreadyChecked)
			{
				PopupHelper.DismissLoadingDialog(this);
				PopupHelper.ShowRecommendVersionDialog(this, null);
			}

			if (viewModel.HasException && SessionContext.HasExpectationFailed)
			{
				await viewModel.Logout();
				SecurityContext.Clear();
				Finish();
			}

			// DisplayUI also runs in the logout branch, where HasException is set, so it shows the
			// error message.
			DisplayUI();
			PopupHelper.DismissLoadingDialog(this);
		}
	}
}
