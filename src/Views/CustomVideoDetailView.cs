/*
 * Runs a near-full-screen dialog before a custom workout session starts. It scans for Bluetooth LE
 * heart-rate monitors, connects one (the remembered one matched by address, or one the user picks
 * from a list) and shows live beats, while workout types load through the view model. OnCreate
 * checks Bluetooth and location permission and starts a scan, and OnResume wires the Plugin.BLE
 * adapter events. When a scan times out, the code either reconnects the remembered monitor or
 * fills the device list. A connect event stores the monitor and subscribes to its characteristic,
 * whose updates drive the heart animation. Shared state is the adapter, deviceToConnect,
 * cancellationTokenSource, App.Current.State.SelectedDevice/SelectedService and the single
 * HeartrateMonitor row.
 */
namespace FenveTro.Android.Views
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Reactive.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using global::Android.App;
	using global::Android.Bluetooth;
	using global::Android.Content;
	using global::Android.Content.PM;
	using global::Android.Graphics;
	using global::Android.Graphics.Drawables;
	using global::Android.OS;
	using global::Android.Runtime;
	using global::Android.Views;
	using global::Android.Widget;
	using FenveTro.Android;
	using FenveTro.Android.Adapters;
	using FenveTro.Android.Support;
	using FenveTro.MVVM;
	using FenveTro.MVVM.Database;
	using FenveTro.MVVM.Messages;
	using FenveTro.MVVM.ViewModels;
	using MvvmCross;
	using MvvmCross.Plugin.Messenger;
	using Plugin.BLE;
	using Plugin.BLE.Abstractions;
	using Plugin.BLE.Abstractions.Contracts;
	using Plugin.BLE.Abstractions.EventArgs;
	using Plugin.BLE.Abstractions.Exceptions;
	using Xamarin.Essentials;

	[Activity(Label = "STRETCHWELL", Theme = "@style/CustomDialogTheme")]
	public class CustomVideoDetailView : BaseOActivity
	{
		/// <summary>
		/// Resolved from the MvvmCross container when the activity is constructed; it is used only
		/// to publish CloseSessionMessage when a session starts.
		/// </summary>
		readonly IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

		/// <summary>
		/// Built when a scan times out; LlDevice_ItemClick reads it by clicked row position, so its
		/// item order must match the rows shown.
		/// </summary>
		DevicesAdapter listAdapter;
		/// <summary>
		/// The device last picked or auto-connected. Cancel and rescan disconnect this one, and the
		/// disconnect handler clears it only when its address matches the remembered monitor.
		/// </summary>
		IDevice deviceToConnect;
		CustomVideoDetailViewModel viewModel;
		/// <summary>
		/// Its token is passed to every ConnectToDeviceAsync call; BtnCancelHrm_Click cancels it
		/// and then replaces it so later connects get a live token.
		/// </summary>
		CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// Native Android adapter, null on hardware without Bluetooth; it is used to test
		/// IsEnabled, while the Plugin.BLE adapter below does the scanning and connecting.
		/// </summary>
		BluetoothAdapter bluetoothAdapter;
		IAdapter adapter;

		Button btnStartSession;
		ImageView ivSearching;
		ImageView ivHrDetected;
		ImageView ivSmallHeart;
		ImageView ivBiggerHeart;
		ImageView ivCircleHeart;
		ImageView ivThumbnail;
		ImageButton ibPurchase;
		ListView lvDevice;
		TextView tvHr;
		TextView tvBpm;
		ProgressBar pbScan;
		VideoView vvEkg;
		View btnReScan;

		/// <summary>
		/// Once set, the low-battery warning is skipped, so the dialog's callback (or a second
		/// click) goes straight to starting the session.
		/// </summary>
		bool IsBatteryLevelChecked;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			RequestWindowFeature(WindowFeatures.NoTitle);
			Window.AddFlags(WindowManagerFlags.KeepScreenOn);

			SetContentView(Resource.Layout.CustomVideoDetailView);

			this.analyticsService.LogScreen("CustomWorkoutDetails");
			this.SetFinishOnTouchOutside(false);

			WindowManagerLayoutParams window_params = Window.Attributes;

			// Leaves a 10-pixel margin in each dimension, e.g. a 1080x1920 display gives a
			// 1070x1910 window.
			window_params.Height = Resources.DisplayMetrics.HeightPixels - 10;
			window_params.Width = Resources.DisplayMetrics.WidthPixels - 10;

			Window.Attributes = window_params;

			// Cast throws if the bound view model is of any other type.
			viewModel = (CustomVideoDetailViewModel)ViewModel;

			// Created before any connect can run, since both connect paths read its Token.
			cancellationTokenSource = new CancellationTokenSource();

			var lblWorkoutType = FindViewById<TextView>(Resource.Id.lblWorkoutType);
			var lblHeartRate = FindViewById<TextView>(Resource.Id.lblHeartRate);
			var btnClose = FindViewById<View>(Resource.Id.btnClose);

			ivSearching = FindViewById<ImageView>(Resource.Id.ivSearching);
			ivHrDetected = FindViewById<ImageView>(Resource.Id.ivHrDetected);
			ivSmallHeart = FindViewById<ImageView>(Resource.Id.ivSmallHeart);
			ivBiggerHeart = FindViewById<ImageView>(Resource.Id.ivBiggerHeart);
			ivCircleHeart = FindViewById<ImageView>(Resource.Id.ivCircleHeart);
			ivThumbnail = FindViewById<ImageView>(Resource.Id.ivThumbnail);
			lvDevice = FindViewById<ListView>(Resource.Id.lvDevice);
			tvBpm = FindViewById<TextView>(Resource.Id.tvBpm);
			tvHr = FindViewById<TextView>(Resource.Id.tvHr);
			ibPurchase = FindViewById<ImageButton>(Resource.Id.ibPurchase);
			btnReScan = FindViewById(Resource.Id.btnReScan);
			btnStartSession = FindViewById<Button>(Resource.Id.btnStartSession);
			pbScan = FindViewById<ProgressBar>(Resource.Id.pbScan);
			vvEkg = FindViewById<VideoView>(Resource.Id.vvEkg);

			// Starts the looping EKG clip at once; StartEkgVideo posts the actual playback to the
			// UI thread.
			StartEkgVideo(Resource.Raw.EKG_Loop);

			lblWorkoutType.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			lblHeartRate.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
			tvHr.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
			tvBpm.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

			pbScan.Animate();

			btnClose.Click += (sender, e) => { OnBackPressed(); };

			ibPurchase.SetImageBitmap(Session.PurchaseHrm);
			ivSearching.SetImageBitmap(Session.ScanningEllipse);
			ivCircleHeart.SetImageBitmap(Session.CircleHeart);
			ivSmallHeart.SetImageBitmap(Session.SmallHeart);
			ivBiggerHeart.SetImageBitmap(Session.BigHeart);
			ivHrDetected.SetImageBitmap(Session.HeartRateDetected);

			btnReScan.Click += BtnReScan_Click;

			adapter = CrossBluetoothLE.Current?.Adapter;
			bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

			// Without a Bluetooth adapter nothing is scanned here; OnResume shows the "not
			// supported" alert.
			if(bluetoothAdapter != null)
			{
				// Bluetooth off: hide the scan indicators and ask the user to turn it on; no scan
				// starts from this branch.
				if(!bluetoothAdapter.IsEnabled)
				{
					ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;
					PopupHelper.ShowAlertDialog(
						this,
						"",
						"Turn on Bluetooth to Allow FenveTro to Connect Accessories.",
						"OK");
				}
				else if((int)Build.VERSION.SdkInt >= 23)
				{
					// From API 23, scanning needs a runtime location grant; without fine location
					// the scan waits for the permission result.
					if(CheckSelfPermission(global::Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
					{
						ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;

						var PermissionsLocation = new string[]
						{
							global::Android.Manifest.Permission.AccessCoarseLocation,
							global::Android.Manifest.Permission.AccessFineLocation,
						};

						// The request is made only after the user taps the explanation dialog's
						// button; the answer comes back to OnRequestPermissionsResult with request
						// code 0.
						PopupHelper.ShowAlertDialog(
							this,
							"This app needs location access",
							"Please grant location access so this app can detect bluetooth devices.",
							"Ok",
							(de, ev) => { RequestPermissions(PermissionsLocation, 0); });
					}
					else
					{
						StartScanning();
					}
				}
				else
				{
					// Below API 23 the permissions come with installation, so scanning starts
					// directly.
					StartScanning();
				}
			}

			// Offline: make sure the cached workout types hold at least the "+ ADD NEW TYPE" entry
			// so the type list is never empty, then end OnCreate.
			if(!DownloadSupport.IsNetworkAvailable(this))
			{
				if(SessionContext.CachedWorkoutTypes == null || SessionContext.CachedWorkoutTypes.Count == 0)
				{
					var workoutTypeList = new ObservableCollection<WorkoutTypesCache>();

					workoutTypeList.Add(new WorkoutTypesCache
					{
						Name = "+ ADD NEW TYPE"
					});

					SessionContext.CachedWorkoutTypes = workoutTypeList;
				}

				return;
			}
			else
			{
				// Online: fetch workout types on a pool thread behind a loading dialog; the
				// continuation runs whatever the outcome and hops to the UI thread for dialogs and
				// Finish.
				PopupHelper.ShowLoadingDialog(this, "Loading");

				Task.Run(new Action(() =>
				{
					viewModel.GetWorkoutTypeList();

				})).ContinueWith(task =>
				{
					RunOnUiThread(new Action(async () =>
					{
						PopupHelper.DismissLoadingDialog(this);

						// On a failed load with HasExpectationFailed also set, the user is logged
						// out and the security context cleared before finishing; the error message
						// is shown in either case.
						if(viewModel.HasException)
						{
							if(SessionContext.HasExpectationFailed)
							{
								await viewModel.Logout();
								SecurityContext.Clear();
								Finish();
							}

							ErrorHandling.ShowErrorMessage("Custom Video Details", this);
						}
						// A finished program sends the user to the dashboard and closes this
						// dialog.
						if(SecurityContext.IsProgramFinished)
						{
							await NavigateTo<DashboardViewModel>(true);
							Finish();
						}
					}));
				});
			}

			// On TV the start button takes focus so the remote's D-pad lands on it.
			if(DeviceInfo.Idiom == DeviceIdiom.TV)
			{
				btnStartSession.RequestFocus();
			}
		}

		/// <summary>
		/// Event subscriptions made here are undone in OnPause, so each resume adds one handler per
		/// event rather than stacking duplicates.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			vvEkg.Completion += VvEkg_Completion;
			ibPurchase.Click += IbPurchase_Click;
			btnStartSession.Click += BtnStartSession_Click;
			ErrorHandling.Refresh += ErrorHandling_Refresh;

			// With Bluetooth missing or off, no adapter handlers are wired, so scan and connection
			// events do not reach this screen until a later resume finds Bluetooth on.
			if(bluetoothAdapter == null || !bluetoothAdapter.IsEnabled)
			{
				ivSearching.Visibility = pbScan.Visibility = ViewStates.Invisible;

				//Restart Video
				StartEkgVideo(Resource.Raw.EKG_Loop);

				// Only a missing adapter produces an alert here.
				if(bluetoothAdapter == null)
				{
					PopupHelper.ShowAlertDialog(this,
						"",
						"Device does not support bluetooth",
						"OK");
				}

				return;
			}

			WireupLocalHandlers();
			WireupExternalHandlers();

			// The clip reflects connection state: the EKG loop while nothing is connected, the OK
			// clip when a device is still connected, e.g. after returning from another screen.
			if(adapter.ConnectedDevices.Count == 0)
			{
				//Restart Video
				StartEkgVideo(Resource.Raw.EKG_Loop);
			}
			else
			{
				StartEkgVideo(Resource.Raw.OK);
			}
		}

		/// <summary>
		/// Stops the scan and detaches adapter, list, video, refresh and purchase handlers so no
		/// callbacks touch this activity while it is in the background.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();

			if(bluetoothAdapter != null && bluetoothAdapter.IsEnabled)
			{
				StopScanning();
				RemoveExternalHandlers();

				if(lvDevice != null)
				{
					lvDevice.ItemClick -= LlDevice_ItemClick;
				}
			}

			vvEkg.Completion -= VvEkg_Completion;
			ErrorHandling.Refresh -= ErrorHandling_Refresh;
			RemoveExternalHandlers();
			ibPurchase.Click -= IbPurchase_Click;

			// Playback stops while paused; OnResume chooses and restarts the clip.
			StopEkgVideo();
		}

		/// <summary>
		/// Async void: base.OnDestroy runs first, then the thumbnail is released and any running
		/// scan is stopped without the caller waiting.
		/// </summary>
		protected override async void OnDestroy()
		{
			base.OnDestroy();

			// Dropping the drawable before Dispose releases the view's reference to the bitmap.
			ivThumbnail.SetImageDrawable(null);

			ivThumbnail.Dispose();
			ivThumbnail = null;

			if(adapter.IsScanning)
			{
				await adapter.StopScanningForDevicesAsync();
			}

			System.GC.Collect();
		}

		/// <summary>
		/// Disconnects every connected device and clears the shared selection so other screens see
		/// no monitor; any failure is swallowed and Finish still runs.
		/// </summary>
		public override async void OnBackPressed()
		{
			try
			{
				foreach(var device in adapter.ConnectedDevices)
				{
					await adapter.DisconnectDeviceAsync(device);
				}

				App.Current.State.SelectedDevice = null;
				App.Current.State.SelectedService = null;
			}
			catch(Exception) { }

			Finish();
		}

		/// <summary>
		/// Request code 0 is the location request made from OnCreate.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			if(requestCode == 0)
			{
				// Only the first result is checked, which is AccessCoarseLocation given the order
				// of the requested array.
				if(grantResults.Length > 0 && grantResults[0] == Permission.Granted)
				{
					// The adapter is fetched again before scanning, since OnCreate may have left
					// it unset.
					adapter = CrossBluetoothLE.Current.Adapter;
					StartScanning();

					Toast result = Toast.MakeText(this, "Bluetooth result permission granted.", ToastLength.Long);
					result.Show();
				}
				else
				{
					ivSearching.Visibility = ViewStates.Gone;

					if(pbScan != null)
					{
						pbScan.Visibility = ViewStates.Gone;
					}

					Toast tstMessage = Toast.MakeText(
						this,
						"Location services for STRETCHWELL must be active to access your bluetooth heartrate monitor.",
						ToastLength.Long);

					tstMessage.Show();
				}
			}
		}

		/// <summary>
		/// Repeats OnCreate's workout-type load when ErrorHandling.Refresh fires, without the
		/// program-finished navigation; offline it only ensures the placeholder entry.
		/// </summary>
		private void ErrorHandling_Refresh(object sender, bool e)
		{
			if(DownloadSupport.IsNetworkAvailable(this))
			{
				PopupHelper.ShowLoadingDialog(this, "Loading");

				Task.Run(new Action(() =>
				{
					viewModel.GetWorkoutTypeList();

				})).ContinueWith(task =>
				{
					RunOnUiThread(new Action(() =>
					{
						PopupHelper.DismissLoadingDialog(this);

						if(viewModel.HasException)
						{
							if(SessionContext.HasExpectationFailed)
							{
								viewModel.Logout();
								SecurityContext.Clear();
								Finish();
							}

							ErrorHandling.ShowErrorMessage("Custom Video Details", this);
						}
					}));
				});
			}
			else
			{
				if(SessionContext.CachedWorkoutTypes == null || SessionContext.CachedWorkoutTypes.Count == 0)
				{
					var workoutTypeList = new ObservableCollection<WorkoutTypesCache>();

					workoutTypeList.Add(new WorkoutTypesCache
					{
						Name = "+ ADD NEW TYPE"
					});

					SessionContext.CachedWorkoutTypes = workoutTypeList;
				}
			}

		}


		/// <summary>
		/// First click with a low battery shows the warning and sets the flag; the dialog's
		/// callback re-enters with nulls and, the flag now being set, runs StartSession, publishes
		/// CloseSessionMessage with 2 and finishes.
		/// </summary>
		private void BtnStartSession_Click(object sender, EventArgs e)
		{
			if(!IsBatteryLevelChecked && DeviceStatusHelper.Battery.IsBatteryLow(this))
			{
				IsBatteryLevelChecked = true;
				PopupHelper.ShowBatteryLowDialog(this, () =>
				{
					BtnStartSession_Click(null, null);
				});
			}
			else
			{
				viewModel.StartSession.Execute(null);
				messenger.Publish(new CloseSessionMessage(this, 2));
				Finish();
			}
		}

		/// <summary>
		/// Cancel comes before the replacement so the in-flight connect sees cancellation; then
		/// notifications stop, the connecting dialog closes and the chosen device is disconnected.
		/// </summary>
		async Task BtnCancelHrm_Click()
		{
			if(cancellationTokenSource != null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource = new CancellationTokenSource();
				StopUpdates();

				PopupHelper.DismissLoadingDialogHrm(this);

				if(deviceToConnect != null)
				{
					try
					{
						await adapter.DisconnectDeviceAsync(deviceToConnect);
						// A failed disconnect is swallowed, and in that case this rescan does not
						// run.
						BtnReScan_Click(btnReScan, new EventArgs());
					}
					catch(Exception) { }
				}
			}
		}

		/// <summary>
		/// Resets to the searching state: stops notifications, disconnects, restores the scan UI
		/// and starts a new scan whose end arrives in Adapter_ScanTimeoutElapsed.
		/// </summary>
		async void BtnReScan_Click(object sender, EventArgs e)
		{
			analyticsService.LogClick("Re-scanHRMButton");

			// The remembered monitor is forgotten, whether or not its row has a UserId, so the
			// next scan timeout lists devices instead of auto-connecting.
			if(databaseService.Count<HeartrateMonitor>() > 0)
			{
				var hrMonitor = databaseService.GetItem<HeartrateMonitor>();

				// Only a row with a non-zero Id is deleted.
				if(hrMonitor != null && hrMonitor.Id != 0)
				{
					databaseService.DeleteItem<HeartrateMonitor>(hrMonitor);
				}
			}

			StopUpdates();

			IReadOnlyList<IDevice> devices;

			// The picked device is preferred; without one, every currently connected device is
			// disconnected. deviceToConnect is not cleared here.
			if(deviceToConnect != null)
			{
				List<IDevice> deviceList = new List<IDevice>
				{
					deviceToConnect
				};

				devices = deviceList;
			}
			else
			{
				devices = adapter.ConnectedDevices;
			}

			foreach(var device in devices)
			{
				await adapter.DisconnectDeviceAsync(device);
			}

			// Marshalled to the UI thread because this also runs from connection callbacks and
			// cancel paths.
			RunOnUiThread(new Action(() =>
			{
				ivSearching.SetImageBitmap(Session.ScanningEllipse);
				ivHrDetected.Visibility = ViewStates.Invisible;
				btnReScan.Visibility = ViewStates.Invisible;
				lvDevice.Visibility = ViewStates.Invisible;
				ivSmallHeart.Visibility = ViewStates.Invisible;
				ivBiggerHeart.Visibility = ViewStates.Invisible;
				ivCircleHeart.Visibility = ViewStates.Invisible;
				ibPurchase.Visibility = ViewStates.Invisible;
				tvHr.Visibility = ViewStates.Invisible;
				tvBpm.Visibility = ViewStates.Invisible;
				pbScan.Visibility = ViewStates.Visible;
			}));

			await adapter.StartScanningForDevicesAsync();
		}

		void IbPurchase_Click(object sender, EventArgs e)
		{
			analyticsService.LogClick("PurchaseHRMButton");
			// Opens the purchase link with a generic view intent, handled by whichever app claims
			// that URI.
			StartActivity(new Intent(Intent.ActionView, Session.GetPurchaseHrmUri(this)));
		}

		/// <summary>
		/// Stops scanning, highlights the row, remembers the device and connects behind a
		/// cancellable dialog; on success Adapter_DeviceConnected finishes the setup.
		/// </summary>
		async void LlDevice_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			analyticsService.LogClick("SelectHRMButton");

			StopScanning();

			lvDevice.ClearFocus();
			lvDevice.Post(() => lvDevice.SetSelection(e.Position));

			lvDevice.SetItemChecked(e.Position, true);

			deviceToConnect = listAdapter.Items[e.Position];

			PopupHelper.ShowLoadingDialogHrm(
				this,
				"Connecting to " + deviceToConnect.Name,
				async () => { await BtnCancelHrm_Click(); });

			try
			{
				// Plugin.BLE ConnectParameters(autoConnect, forceBleTransport): API 23 and below
				// use autoConnect true, e.g. API 24 gets false; BLE transport is forced in both
				// cases.
				var bleParams = new ConnectParameters(true, true);

				if((int)Build.VERSION.SdkInt > 23)
				{
					bleParams = new ConnectParameters(false, true);
				}

				await adapter.ConnectToDeviceAsync(listAdapter[e.Position], bleParams, cancellationTokenSource.Token);
			}
			catch(Exception)
			{
				PopupHelper.DismissLoadingDialogHrm(this);

				// The toast is posted through a main-looper Handler from inside RunOnUiThread, so
				// it shows on the UI thread.
				RunOnUiThread(() =>
				{
					Handler ha = new Handler(Looper.MainLooper);
					ha.Post(() =>
					{
						Toast.MakeText(this, "An error occured.", ToastLength.Long).Show();
					});
				});

				// A failed connect falls back to a full rescan, which also forgets the remembered
				// monitor.
				BtnReScan_Click(btnReScan, new EventArgs());
			}

			if(pbScan != null)
			{
				pbScan.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// Loops the current clip: on completion it seeks to the start and plays again.
		/// </summary>
		void VvEkg_Completion(object sender, EventArgs e)
		{
			vvEkg.SeekTo(0);
			vvEkg.Start();
		}

		/// <summary>
		/// Scans only when idle and nothing is connected; with a device already connected it shows
		/// the detected state and the rescan button instead; if a scan is already running only the
		/// EKG loop restarts.
		/// </summary>
		async void StartScanning()
		{
			if(!adapter.IsScanning)
			{
				if(adapter.ConnectedDevices.Count == 0)
				{
					RunOnUiThread(() =>
					{
						ivSearching.Visibility = pbScan.Visibility = ViewStates.Visible;
					});

					await adapter.StartScanningForDevicesAsync();
				}
				else
				{
					RunOnUiThread(() =>
					{
						ivSearching.SetImageBitmap(Session.HrDetected);
						btnReScan.Visibility = ViewStates.Visible;
						pbScan.Visibility = ViewStates.Gone;
					});
				}
			}
			else
			{
				StartEkgVideo(Resource.Raw.EKG_Loop);
			}
		}

		/// <summary>
		/// Async void, so callers go on before the scan has actually stopped.
		/// </summary>
		async void StopScanning()
		{
			if(adapter.IsScanning)
			{
				await adapter.StopScanningForDevicesAsync();
			}
		}

		/// <summary>
		/// Called on a pool thread after a scan timeout. The first discovered device whose MAC
		/// matches the remembered row is connected; if none match, a dialog offers Retry, which
		/// keeps the row, or Rescan, which deletes all rows so the next timeout lists devices.
		/// </summary>
		async Task ConnectCachedHrm()
		{
			if(adapter.DiscoveredDevices.Count > 0)
			{
				var cachedHrMonitor = databaseService
					.GetItem<HeartrateMonitor>();

				foreach(var device in adapter.DiscoveredDevices)
				{
					if(device.NativeDevice != null)
					{
						var bleDevice = (BluetoothDevice)device.NativeDevice;

						// Both sides come from BluetoothDevice.Address, so the stored string and
						// the live one share the same format for this ordinal comparison.
						if(bleDevice.Address.Equals(cachedHrMonitor.DeviceAddress))
						{
							PopupHelper.ShowLoadingDialogHrm(
								this,
								"Connecting to " + device.Name,
								async () => { await BtnCancelHrm_Click(); });

							try
							{
								var bleParams = new ConnectParameters(true, true);

								if((int)Build.VERSION.SdkInt > 23)
								{
									bleParams = new ConnectParameters(false, true);
								}

								await adapter.ConnectToDeviceAsync(device, bleParams, cancellationTokenSource.Token);
							}
							catch(Exception)
							{
								PopupHelper.DismissLoadingDialogHrm(this);

								RunOnUiThread(() =>
								{
									Handler ha = new Handler(Looper.MainLooper);
									ha.Post(() =>
									{
										Toast.MakeText(this, "An error occured.", ToastLength.Long).Show();
									});
								});

								BtnReScan_Click(btnReScan, new EventArgs());
								// After a failure the rescan has already started, so returning
								// skips the retry dialog below.
								return;
							}

							PopupHelper.DismissLoadingDialog(this);

							deviceToConnect = device;

							if(pbScan != null)
							{
								RunOnUiThread(() =>
								{
									pbScan.Visibility = ViewStates.Gone;
								});
							}

							// Pairing points are requested only when not yet paired and online;
							// the synchronous view model call runs on a pool thread behind a blank
							// loading dialog.
							if(!SecurityContext.PairedHRM && DownloadSupport.IsNetworkAvailable(this))
							{
								PopupHelper.ShowLoadingDialog(this, string.Empty);

								await Task.Run(() =>
								{
									viewModel.EarnPointsForHRMPairing();
								});

								PopupHelper.DismissLoadingDialog(this);
							}

							return;
						}
					}
				}
			}

			PopupHelper.ShowAlertDialog(
				this,
				"",
				"Could not connect to the previously used heart rate monitor",
				"Retry",
				async (se, de) =>
				{
					ivSearching.SetImageBitmap(Session.ScanningEllipse);
					btnReScan.Visibility = ViewStates.Invisible;
					pbScan.Visibility = ViewStates.Visible;
					lvDevice.Visibility = ViewStates.Invisible;
					ivSmallHeart.Visibility = ViewStates.Invisible;
					ivBiggerHeart.Visibility = ViewStates.Invisible;
					ibPurchase.Visibility = ViewStates.Invisible;
					ivCircleHeart.Visibility = ViewStates.Invisible;
					await adapter.StartScanningForDevicesAsync();
				},
				"Rescan",
				async (se, de) =>
				{
					databaseService.DeleteItems<HeartrateMonitor>();

					ivSearching.SetImageBitmap(Session.ScanningEllipse);
					btnReScan.Visibility = ViewStates.Invisible;
					pbScan.Visibility = ViewStates.Visible;
					lvDevice.Visibility = ViewStates.Invisible;
					ivSmallHeart.Visibility = ViewStates.Invisible;
					ivBiggerHeart.Visibility = ViewStates.Invisible;
					ibPurchase.Visibility = ViewStates.Invisible;
					ivCircleHeart.Visibility = ViewStates.Invisible;
					await adapter.StartScanningForDevicesAsync();
				});
		}

		/// <summary>
		/// The lookup runs on a pool thread that is not awaited, so callers continue before
		/// notifications stop; the handler is detached before StopUpdatesAsync so no value arrives
		/// after unsubscribing.
		/// </summary>
		void StopUpdates()
		{
			try
			{
				Task.Run(async () =>
				{
					if(App.Current.State.SelectedService != null)
					{
						var characteristic = await App.Current.State.SelectedService
							.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));

						if(characteristic != null)
						{
							characteristic.ValueUpdated -= Characteristic_ValueUpdated;
							await characteristic.StopUpdatesAsync();
						}
					}
				});
			}
			catch(Exception) { }
		}

		/// <summary>
		/// Serves both connection-lost and disconnected events. It always shows the no-monitor art
		/// and clears the shared selection; only when deviceToConnect matches the remembered
		/// address does it also disconnect, forget the device and restart the EKG loop.
		/// </summary>
		private async void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
		{
			try
			{
				RunOnUiThread(new Action(() =>
				{
					tvHr.Visibility = ViewStates.Invisible;
					tvBpm.Visibility = ViewStates.Invisible;
					ivBiggerHeart.Visibility = ViewStates.Invisible;
					ivSmallHeart.Visibility = ViewStates.Invisible;
					ivSearching.SetImageBitmap(Session.NoHrm);
				}));

				var bleDevice = (BluetoothDevice)deviceToConnect?.NativeDevice;

				if(databaseService.Count<HeartrateMonitor>() > 0 && bleDevice != null
					&& databaseService.GetItem<HeartrateMonitor>().DeviceAddress.Equals(bleDevice.Address))
				{
					try
					{
						await adapter.DisconnectDeviceAsync(deviceToConnect);
					}
					catch(Exception) { }

					App.Current.State.SelectedDevice = null;
					App.Current.State.SelectedService = null;

					deviceToConnect = null;

					//Restart Video
					StartEkgVideo(Resource.Raw.EKG_Loop);
				}

				App.Current.State.SelectedService = null;
				App.Current.State.SelectedDevice = null;
			}
			catch(Exception ex)
			{
				System.Console.Write(ex.Message);
			}
		}

		/// <summary>
		/// On connect: show the connected UI, stop scanning, persist the monitor, switch to the OK
		/// clip, record the device, look up the service, subscribe to the characteristic, close the
		/// connecting dialog and maybe award pairing points.
		/// </summary>
		private async void Adapter_DeviceConnected(object sender, DeviceEventArgs e)
		{
			RunOnUiThread(() =>
			{
				lvDevice.Visibility = ViewStates.Invisible;
				ivSearching.SetImageBitmap(Session.HrDetected);
				ivHrDetected.Visibility = ViewStates.Invisible;
				btnReScan.Visibility = ViewStates.Visible;
				pbScan.Visibility = ViewStates.Gone;
				tvHr.Visibility = ViewStates.Visible;
				tvBpm.Visibility = ViewStates.Visible;
			});

			if(adapter.IsScanning)
			{
				await adapter.StopScanningForDevicesAsync();
			}

			var bleDevice = (BluetoothDevice)e.Device.NativeDevice;

			HeartrateMonitor hrMonitor;

			// When any monitor row exists, the new row reuses Id 1 so InsertUpdateItem overwrites
			// it. Only the first insert records the UserId; the overwritten row has none. At most
			// one remembered monitor is kept.
			if(databaseService.Count<HeartrateMonitor>() > 0)
			{
				hrMonitor = new HeartrateMonitor
				{
					DeviceAddress = bleDevice.Address,
					DeviceName = bleDevice.Name,
					Id = 1
				};
			}
			else
			{
				hrMonitor = new HeartrateMonitor
				{
					DeviceAddress = bleDevice.Address,
					DeviceName = bleDevice.Name,
					UserId = SecurityContext.UserId
				};
			}

			databaseService.InsertUpdateItem(hrMonitor);

			//Start correct video
			StartEkgVideo(Resource.Raw.OK);

			App.Current.State.SelectedDevice = e.Device;

			try
			{
				// If the service lookup throws, the device is kept in deviceToConnect so the
				// rescan disconnects it.
				App.Current.State.SelectedService = await e.Device.GetServiceAsync(Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb"));
			}
			catch(Exception)
			{
				deviceToConnect = e.Device;
				BtnReScan_Click(btnReScan, new EventArgs());
			}

			if(App.Current.State.SelectedService != null)
			{
				var characteristic = await App.Current.State.SelectedService
					.GetCharacteristicAsync(Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb"));

				try
				{
					// If notifications cannot start, the device is disconnected, the shared
					// selection cleared and the EKG loop restarted.
					await characteristic.StartUpdatesAsync();
				}
				catch(Exception)
				{
					try
					{
						await adapter.DisconnectDeviceAsync(App.Current.State.SelectedDevice);
					}
					catch(Exception) { }

					App.Current.State.SelectedDevice = null;
					App.Current.State.SelectedService = null;
					deviceToConnect = null;

					//Restart Video
					StartEkgVideo(Resource.Raw.EKG_Loop);
				}

				// StopUpdates later detaches this handler through the same service and
				// characteristic lookup.
				characteristic.ValueUpdated += Characteristic_ValueUpdated;
			}

			PopupHelper.DismissLoadingDialogHrm(this);

			if(!SecurityContext.PairedHRM && DownloadSupport.IsNetworkAvailable(this))
			{
				PopupHelper.ShowLoadingDialog(this, string.Empty);

				await Task.Run(() =>
				{
					viewModel.EarnPointsForHRMPairing();
				});

				PopupHelper.DismissLoadingDialog(this);
			}
		}

		/// <summary>
		/// Each notification toggles the bigger heart, so consecutive values alternate it to draw a
		/// pulse, and tvHr shows byte 1 as a decimal: a value of {0x00, 0x48} shows "72", giving a
		/// range of 0 to 255. Byte 0 is not read, and values shorter than two bytes are ignored.
		/// </summary>
		void Characteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs args)
		{
			var bytes = args.Characteristic.Value;

			if(bytes.Length > 1)
			{
				RunOnUiThread(new Action(() =>
				{
					var heartRateValue = bytes[1].ToString();

					if(ivBiggerHeart.Visibility == ViewStates.Visible)
					{
						ivBiggerHeart.Visibility = ViewStates.Invisible;
					}
					else
					{
						ivBiggerHeart.Visibility = ViewStates.Visible;
					}

					ivSmallHeart.Visibility = ViewStates.Visible;
					ivSmallHeart.SetImageBitmap(Session.SmallHeart);

					tvHr.Text = heartRateValue;
				}));
			}
		}

		/// <summary>
		/// A scan ended without a connection. Bluetooth off detaches the handlers and alerts; a
		/// remembered monitor is reconnected; otherwise discovered devices are filtered into the
		/// pick list.
		/// </summary>
		void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				pbScan.Visibility = ViewStates.Gone;
				btnReScan.Visibility = ViewStates.Visible;
			});

			if(bluetoothAdapter == null)
			{
				return;
			}

			if(!bluetoothAdapter.IsEnabled)
			{
				RunOnUiThread(() =>
				{
					ivSearching.Visibility = ViewStates.Invisible;
					btnReScan.Visibility = ViewStates.Invisible;
				});

				// After detaching, adapter events are ignored until the next OnResume wires them
				// again.
				RemoveExternalHandlers();

				PopupHelper.ShowAlertDialog(
					this,
					"",
					"Please check your bluetooth connection.",
					"OK");

				return;
			}
			else if(databaseService.Count<HeartrateMonitor>() > 0)
			{
				Task.Run(async () =>
				{
					await ConnectCachedHrm();
				});
			}
			else
			{
				List<IDevice> devicesList = new List<IDevice>();

				foreach(var device in adapter.DiscoveredDevices)
				{
					if(device.NativeDevice != null)
					{
						var bleDevice = (BluetoothDevice)device.NativeDevice;

						// Kept only when the major class is Health or Uncategorized, the type is
						// LE-only and the name is not blank.
						if(bleDevice.BluetoothClass != null &&
							(bleDevice.BluetoothClass.MajorDeviceClass == MajorDeviceClass.Health
							|| bleDevice.BluetoothClass.MajorDeviceClass == MajorDeviceClass.Uncategorized))
						{
							if(bleDevice.Type == BluetoothDeviceType.Le &&
								!string.IsNullOrWhiteSpace(device.Name))
							{
								devicesList.Add(device);
							}
						}
					}
				}

				RunOnUiThread(() =>
				{
					// No candidates: show the no-monitor art with the heart circle and the
					// purchase button instead of an empty list.
					if(devicesList.Count == 0)
					{
						ivSearching.SetImageBitmap(Session.NoHrm);
						ivCircleHeart.Visibility = ViewStates.Visible;
						ibPurchase.Visibility = ViewStates.Visible;
						return;
					}

					// A new adapter each timeout keeps list rows in DiscoveredDevices order, which
					// the item click relies on by position.
					listAdapter = new DevicesAdapter(this, devicesList.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList());
					lvDevice.Adapter = listAdapter;
					lvDevice.Visibility = ViewStates.Visible;
					ivSearching.SetImageBitmap(Session.SelectToPair);
					ivHrDetected.Visibility = ViewStates.Visible;

					if(ivSmallHeart.Visibility == ViewStates.Visible)
					{
						ivSmallHeart.Visibility = ViewStates.Invisible;
					}
				});
			}
		}

		private void WireupLocalHandlers()
		{
			lvDevice.ItemClick += LlDevice_ItemClick;
		}

		private void WireupExternalHandlers()
		{
			// Connection-lost and disconnected both route to the same handler;
			// RemoveExternalHandlers must mirror these four lines so repeated resumes do not
			// double-fire.
			adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
			adapter.DeviceConnected += Adapter_DeviceConnected;
			adapter.DeviceConnectionLost += Adapter_DeviceDisconnected;
			adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
		}

		private void RemoveExternalHandlers()
		{
			adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
			adapter.DeviceConnected -= Adapter_DeviceConnected;
			adapter.DeviceConnectionLost -= Adapter_DeviceDisconnected;
			adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
		}

		/// <summary>
		/// Posted to the UI thread because BLE callbacks call it from other threads; it stops the
		/// current clip, loads the resource and plays from the start, and VvEkg_Completion supplies
		/// the looping.
		/// </summary>
		private void StartEkgVideo(int resourceId)
		{
			if(vvEkg == null)
			{
				return;
			}

			RunOnUiThread(() =>
			{
				StopEkgVideo();
				vvEkg.SetVideoURI(Session.GetResourceUri(this, resourceId));
				vvEkg.SeekTo(0);
				vvEkg.Start();
			});
		}

		private void StopEkgVideo()
		{
			// IsPlaying is read on the caller's thread; only the stop itself is posted to the UI
			// thread.
			if(vvEkg == null || !vvEkg.IsPlaying)
			{
				return;
			}

			RunOnUiThread(() =>
			{
				vvEkg.StopPlayback();
			});
		}
	}
}
