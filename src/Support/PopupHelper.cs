/*
 * Builds and tears down alert, loading, list, marketing-email and delete dialogs and custom
 * toasts, moving all UI work onto the activity's UI thread with RunOnUiThread. Each dialog kind
 * keeps its dialog, and where used its builder, in its own static fields, so one instance of each
 * kind is tracked at a time. Most Show methods first call the matching Dismiss method, which
 * dismisses, disposes and nulls those fields. DismissAll and Flush clear the general alert,
 * marketing-email and loading slots together. Exceptions raised inside the UI-thread work are
 * caught there and are not passed to callers.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using FenveTro.MVVM;

namespace FenveTro.Android.Support
{
    public static class PopupHelper
    {
        /// <summary>
        /// Shared by ShowAlertDialog and ShowCustomDialog, so DismissAlertDialog closes whichever
        /// of the two built the current dialog.
        /// </summary>
        static AndroidX.AppCompat.App.AlertDialog.Builder alertDialogBuilder;
        static AppCompatDialog dialog;

        static AndroidX.AppCompat.App.AlertDialog.Builder alertDialogBuilderMarketingEmail;
        static AndroidX.AppCompat.App.AlertDialog alertDialogMarketingEmail;

        /// <summary>
        /// The loading dialog and its spinner animation are kept together, so the animation can be
        /// stopped when the dialog is dismissed.
        /// </summary>
        static AppCompatDialog dialogLoading;
        static AnimationDrawable adLoading;
        /// <summary>
        /// A separate slot for the loading variant with a cancel button, so it is tracked apart
        /// from the plain loading dialog.
        /// </summary>
        static AppCompatDialog dialogLoadingHrm;
        static AnimationDrawable adLoadingHrm;

        /// <summary>
        /// No Dismiss method clears this field. Each ShowDeleteMessageDialog call overwrites it.
        /// </summary>
        static AppCompatDialog dialogDeleteMessage;

        /// <summary>
        /// The list dialog and the calendar list dialog each have their own builder and dialog
        /// pair. DismissListDialog and DismissListDialogCalendar release them.
        /// </summary>
        static AndroidX.AppCompat.App.AlertDialog.Builder alertDialogBuilderListDialog;
        static AndroidX.AppCompat.App.AlertDialog.Builder alertDialogBuilderCalendarListDialog;

        static AndroidX.AppCompat.App.AlertDialog alertDialogListDialog;
        static AndroidX.AppCompat.App.AlertDialog alertDialogCalendarListDialog;

        /// <summary>
        /// A button is left off when its text is null, empty or whitespace, so the defaults give a
        /// single OK button. A button with text but no callback gets a handler that dismisses the
        /// dialog. The return value is the shared dialog field as read after the UI work has been
        /// scheduled.
        /// </summary>
        public static AppCompatDialog ShowAlertDialog(this Activity activity, string title = "",
                                                    string message = "",
                                                    string positiveButtonText = "OK", EventHandler<DialogClickEventArgs> positiveButtonCallback = null,
                                                    string negativeButtonText = "", EventHandler<DialogClickEventArgs> negativeButtonCallback = null,
                                                    string neutralButtonText = "", EventHandler<DialogClickEventArgs> neutralButtonCallback = null,
                                                    int viewResourceId = -1)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // This lambda is already on the UI thread, so this call runs at once. The
                    // previous alert is gone before the new one replaces the shared fields.
                    DismissAlertDialog(activity);

                    // The fallback handler goes through DismissAlertDialog, so a plain button
                    // click also disposes the dialog and builder and nulls their fields.
                    EventHandler<DialogClickEventArgs> defaultClickAction = (EventHandler<DialogClickEventArgs>)((sender, de) => DismissAlertDialog(activity));

                    alertDialogBuilder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity, Resource.Style.MyDarkAlertDialogStyle);

                    // Back press and outside touch do not close this dialog, so closing it depends
                    // on a button, a custom view or an explicit dismiss.
                    alertDialogBuilder.SetCancelable(false);
                    alertDialogBuilder.SetTitle(title);
                    alertDialogBuilder.SetMessage(message);

                    if (!string.IsNullOrWhiteSpace(positiveButtonText))
                    {
                        alertDialogBuilder.SetPositiveButton(positiveButtonText, positiveButtonCallback ?? defaultClickAction);
                    }

                    if (!string.IsNullOrWhiteSpace(negativeButtonText))
                    {
                        alertDialogBuilder.SetNegativeButton(negativeButtonText, negativeButtonCallback ?? defaultClickAction);
                    }

                    if (!string.IsNullOrWhiteSpace(neutralButtonText))
                    {
                        alertDialogBuilder.SetNeutralButton(neutralButtonText, neutralButtonCallback ?? defaultClickAction);
                    }

                    // Only positive ids inflate a layout. The default -1 means no custom view.
                    if (viewResourceId > 0)
                    {
                        LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
                        alertDialogBuilder.SetView(inflater.Inflate(viewResourceId, null));
                    }

                    // The new dialog goes into the shared field that DismissAlertDialog,
                    // DismissAll and Flush act on.
                    dialog = alertDialogBuilder.Create();
                    dialog.Show();

                    // The title view is looked up by the platform's "alertTitle" id after Show. If
                    // the lookup finds nothing, the title keeps its default gravity.
                    TextView textView = (TextView)dialog.FindViewById(activity.Resources.GetIdentifier("alertTitle", "id", "android"));

                    if (textView != null)
                    {
                        textView.Gravity = GravityFlags.Center;
                    }
                }
                catch (Exception ex)
                {
                }
            });

            return dialog;
        }

        /// <summary>
        /// Uses the same dialog and builder fields as ShowAlertDialog, so DismissAlertDialog also
        /// closes a custom dialog shown here. isCancelable controls whether back press can close
        /// it.
        /// </summary>
        public static AppCompatDialog ShowCustomDialog(Activity activity, int viewResourceId, bool isCancelable = true)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    alertDialogBuilder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                    var view = activity.FindViewById<ViewGroup>(global::Android.Resource.Id.Content);
                    // Inflating against the content root with attachToRoot false resolves the
                    // layout's own layout parameters without adding the view to the activity.
                    alertDialogBuilder.SetView(LayoutInflater.From(activity).Inflate(viewResourceId, view, false));
                    dialog = alertDialogBuilder.Create();
                    dialog.SetCancelable(isCancelable);
                    dialog.Show();
                }
                catch (Exception ex)
                {
                }
            });

            return dialog;
        }

        /// <summary>
        /// When nothing is shown, the null-conditional calls do nothing. Dispose follows Dismiss so
        /// the window is closed before the wrappers are released. The fields are then nulled so the
        /// next Show starts with fresh ones.
        /// </summary>
        public static void DismissAlertDialog(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    dialog?.Dismiss();
                    dialog?.Dispose();
                    alertDialogBuilder?.Dispose();

                    dialog = null;
                    alertDialogBuilder = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Shows the loading dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        /// <param name="message">Message.</param>
        public static void ShowLoadingDialog(this Activity activity, String message = "Loading")
        {
            // Marshals the work to the UI thread, so background callers can show the loading
            // overlay.
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Clears any earlier loading dialog and stops its animation before the fields
                    // are replaced.
                    DismissLoadingDialog(activity);

                    // Back press and outside touch are both disabled below, so only
                    // DismissLoadingDialog, DismissAll or Flush close this dialog.
                    dialogLoading = new AppCompatDialog(activity, Resource.Style.MaterialDarkThemeAlertDialog);
                    View layoutLoading = activity.LayoutInflater.Inflate(Resource.Layout.ui_popup_loading, null);
                    dialogLoading.SetContentView(layoutLoading);
                    // A transparent window background leaves only the inflated layout visible.
                    dialogLoading.Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
                    dialogLoading.SetCanceledOnTouchOutside(false);
                    dialogLoading.SetCancelable(false);

                    var tvLoading = layoutLoading.FindViewById<TextView>(Resource.Id.tvLoadingText);
                    var ivLoading = layoutLoading.FindViewById<ImageView>(Resource.Id.ivLoading);

                    // The background is set from the animation drawable resource and then read
                    // back, so its frames can be started here and stopped on dismiss.
                    ivLoading.SetBackgroundResource(Resource.Drawable.bg_loader_animation);
                    adLoading = (AnimationDrawable)ivLoading.Background;
                    tvLoading.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvLoading.Text = message;
                    dialogLoading.Show();
                    // The animation starts after Show. DismissLoadingDialog stops it through the
                    // adLoading field.
                    adLoading.Start();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Dismisses the loading dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public static void DismissLoadingDialog(this Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Stops the animation before the dialog is dismissed, then nulls both fields
                    // so a later ShowLoadingDialog starts fresh.
                    adLoading?.Stop();
                    dialogLoading?.Dismiss();

                    adLoading = null;
                    dialogLoading = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Shows the loading dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        /// <param name="message">Message.</param>
        public static void ShowLoadingDialogHrm(Activity activity, String message = "Loading", Action cancelHrmAction = null)
        {
            // Follows the same steps as ShowLoadingDialog but uses its own fields, layout and
            // font, and adds a cancel button.
            activity.RunOnUiThread(() =>
            {
                try
                {
                    DismissLoadingDialogHrm(activity);

                    dialogLoadingHrm = new AppCompatDialog(activity, Resource.Style.MaterialDarkThemeAlertDialog);
                    View layoutLoading = activity.LayoutInflater.Inflate(Resource.Layout.ui_popup_loadinghrm, null);
                    dialogLoadingHrm.SetContentView(layoutLoading);
                    dialogLoadingHrm.Window.SetBackgroundDrawableResource(global::Android.Resource.Color.Transparent);
                    dialogLoadingHrm.SetCanceledOnTouchOutside(false);
                    dialogLoadingHrm.SetCancelable(false);

                    var tvLoading = layoutLoading.FindViewById<TextView>(Resource.Id.tvLoadingText);
                    var ivLoading = layoutLoading.FindViewById<ImageView>(Resource.Id.ivLoading);
                    // The button must exist in the loading layout. If it is missing, the click
                    // hookup throws and the dialog is never shown.
                    var btnCancel = layoutLoading.FindViewById<Button>(Resource.Id.btnCancel);

                    // The cancel button only runs cancelHrmAction and does not close the dialog.
                    // Closing it is left to a DismissLoadingDialogHrm call.
                    btnCancel.Click += (sender, e) =>
                    {
                        cancelHrmAction?.Invoke();
                    };

                    ivLoading.SetBackgroundResource(Resource.Drawable.bg_loader_animation);
                    adLoadingHrm = (AnimationDrawable)ivLoading.Background;
                    tvLoading.SetTypeface(Session.FontDinc, TypefaceStyle.Normal);
                    tvLoading.Text = message;
                    dialogLoadingHrm.Show();
                    adLoadingHrm.Start();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Dismisses the loading dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public static void DismissLoadingDialogHrm(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Uses only the fields of the cancellable variant, so a plain loading dialog
                    // shown at the same time stays open.
                    adLoadingHrm?.Stop();
                    dialogLoadingHrm?.Dismiss();

                    adLoadingHrm = null;
                    dialogLoadingHrm = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Returns at once unless SessionContext.IsVersionUpdateAvailable is true. Otherwise
        /// IsVersionAlreadyChecked is set before the dialog appears, so the flag stays set even if
        /// the user chooses Later.
        /// </summary>
        public static void ShowRecommendVersionDialog(Activity activity, EventHandler<DialogClickEventArgs> negativeButtonCallback = null)
        {
            if (!SessionContext.IsVersionUpdateAvailable)
                return;

            SessionContext.IsVersionAlreadyChecked = true;

            string packageName = "com.fenvetro.android";
            // Update first tries the market-scheme URI. If no activity can open it, the
            // ActivityNotFoundException branch opens the https store page instead. Later runs
            // negativeButtonCallback, or dismisses the dialog when that callback is null.
            ShowAlertDialog(activity, "New Version", "There is a new version of DORVEFEN YOGA NOW available. Please upgrade for a better user experience.", "Update", (sender, de) =>
            {
                // Open Store
                string url;

                try
                {
                    url = "market://details?id=" + packageName;
                    activity.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url)));
                }
                catch (ActivityNotFoundException)
                {
                    url = "https://play.google.com/store/apps/details?id=" + packageName;
                    activity.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url)));
                }
            }, "Later", negativeButtonCallback);
        }

        /// <summary>
        /// Builds a non-cancelable dialog from a custom layout with Yes and No buttons. Each button
        /// first closes the dialog through DismissMarketingEmailDialog and then runs its own
        /// callback.
        /// </summary>
        public static void ShowMarketingEmailDialog(Activity activity, Action positiveButtonCallback = null, Action negativeButtonCallback = null)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
                    alertDialogBuilderMarketingEmail = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                    alertDialogBuilderMarketingEmail.SetView(inflater.Inflate(Resource.Layout.ui_popup_marketing_email, null));
                    alertDialogBuilderMarketingEmail.SetCancelable(false);
                    alertDialogMarketingEmail = alertDialogBuilderMarketingEmail.Create();
                    alertDialogMarketingEmail.Show();
                    // A transparent window lets the layout's own background decide the dialog's
                    // visible shape.
                    alertDialogMarketingEmail.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

                    // The views are found on the dialog itself, because the inflated layout was
                    // handed straight to the builder without keeping a reference.
                    var textView = (TextView)alertDialogMarketingEmail.FindViewById(Resource.Id.tvTitle);
                    var btnYes = (Button)alertDialogMarketingEmail.FindViewById(Resource.Id.btnYesMarketingEmail);
                    var btnNo = (Button)alertDialogMarketingEmail.FindViewById(Resource.Id.btnNoMarketingEmail);

                    textView.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
                    btnYes.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
                    btnNo.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);

                    textView.Text = "From time to time, we send out exclusive offers and discounts on DORVEFEN YOGA products and services. Would you like to receive them via email?";

                    btnYes.Click += (sender, e) =>
                    {
                        // The click already runs on the UI thread, so this dismiss happens before
                        // positiveButtonCallback runs.
                        DismissMarketingEmailDialog(activity);

                        positiveButtonCallback?.Invoke();
                    };

                    btnNo.Click += (sender, e) =>
                    {
                        // Same ordering as Yes: the dialog closes first, then
                        // negativeButtonCallback runs if one was supplied.
                        DismissMarketingEmailDialog(activity);

                        negativeButtonCallback?.Invoke();
                    };
                }
                catch (Exception ex)
                {
                }
            });
        }

        public static void DismissMarketingEmailDialog(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Dismisses, disposes and nulls the marketing dialog and its builder. A second
                    // call finds null fields and does nothing.
                    alertDialogMarketingEmail?.Dismiss();
                    alertDialogMarketingEmail?.Dispose();
                    alertDialogBuilderMarketingEmail?.Dispose();

                    alertDialogMarketingEmail = null;
                    alertDialogBuilderMarketingEmail = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Each call creates a new dialog in dialogDeleteMessage. Both buttons dismiss it and then
        /// forward the click, with the button as sender. BtnNo_Click may be null, in which case No
        /// only closes the dialog.
        /// </summary>
        public static void ShowDeleteMessageDialog(Activity activity, EventHandler BtnYes_Click, EventHandler BtnNo_Click = null)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    dialogDeleteMessage = new AppCompatDialog(activity, Resource.Style.MaterialDarkThemeAlertDialog);
                    var viewAddPopup = activity.LayoutInflater.Inflate(Resource.Layout.ui_popup_delete_message, null);

                    TextView tvYesNo = viewAddPopup.FindViewById<TextView>(Resource.Id.tvYesNo);
                    ImageButton btnYesPoup = viewAddPopup.FindViewById<ImageButton>(Resource.Id.btnYesPoup);
                    ImageButton btnNOPoup = viewAddPopup.FindViewById<ImageButton>(Resource.Id.btnNOPoup);

                    // The prompt text is fixed here, whatever the layout holds.
                    tvYesNo.Text = "ARE YOU SURE YOU WANT\nTO DELETE THIS MESSAGE?";

                    tvYesNo.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                    // Button YES Click
                    btnYesPoup.Click += (sender, e) =>
                    {
                        dialogDeleteMessage.Dismiss();
                        BtnYes_Click?.Invoke(sender, e);
                    };

                    // Button No Click
                    btnNOPoup.Click += (sender, e) =>
                    {
                        dialogDeleteMessage.Dismiss();
                        BtnNo_Click?.Invoke(sender, e);
                    };

                    var popuplayout = viewAddPopup.FindViewById<RelativeLayout>(Resource.Id.popuplayout);

                    BitmapFactory.Options options = new BitmapFactory.Options();
                    // InSampleSize 1 with InScaled false decodes the customdialog bitmap at full
                    // size, without density scaling.
                    options.InSampleSize = 1;
                    options.InScaled = false;
                    // The using blocks dispose the bitmap and drawable wrappers at the end of the
                    // statement, after the drawable has been assigned as the background.
                    using (Bitmap bmp = BitmapFactory.DecodeResource(((Context)activity).Resources, Resource.Drawable.customdialog, options))
                    using (Drawable d = new BitmapDrawable(((Context)activity).Resources, bmp))
                        popuplayout.Background = d;

                    // The size is fixed at 320 by 130 density-independent pixels converted to
                    // pixels. At density 2.0 that is 640 by 260; at 1.5 it is 480 by 195. The int
                    // cast truncates any fraction.
                    ViewGroup.LayoutParams mWindowParam = new ViewGroup.LayoutParams((int)(320 * ((Context)activity).Resources.DisplayMetrics.Density),
                                                                            (int)(((Context)activity).Resources.DisplayMetrics.Density * 130));

                    dialogDeleteMessage.SetContentView(viewAddPopup, mWindowParam);
                    // A transparent window background leaves the decoded bitmap as the only
                    // visible frame.
                    dialogDeleteMessage.Window.SetBackgroundDrawableResource(Resource.Color.transparent);

                    dialogDeleteMessage.Show();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Tapping an item passes its zero-based index, e.Which, to itemClickCallback and then
        /// closes the list. If items is null, no list is added and the dialog shows only its title.
        /// </summary>
        public static void ShowListDialog(Activity activity, string title, string[] items, Action<int> itemClickCallback)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Closes any previous list dialog first, so one list is tracked at a time.
                    DismissListDialog(activity);

                    alertDialogBuilderListDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(activity, Resource.Style.MyDarkAlertDialogStyle);

                    alertDialogBuilderListDialog.SetTitle(title);
                    dialogLoading?.Window?.SetBackgroundDrawableResource(global::Android.Resource.Color.Black);
                    dialogLoading?.SetCanceledOnTouchOutside(false);

                    if (items != null)
                        alertDialogBuilderListDialog.SetItems(items, (sender, e) =>
                        {
                            itemClickCallback?.Invoke(e.Which);

                            // Runs after the callback, so the callback can still read the open
                            // list before it is disposed.
                            DismissListDialog(activity);
                        });

                    alertDialogListDialog = alertDialogBuilderListDialog.Create();
                    alertDialogListDialog.Show();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Dismisses the list dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public static void DismissListDialog(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    alertDialogListDialog?.Dismiss();
                    alertDialogListDialog?.Dispose();
                    alertDialogBuilderListDialog?.Dispose();

                    alertDialogListDialog = null;
                    alertDialogBuilderListDialog = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Same flow as ShowListDialog with the calendar style, but no loading-dialog changes. The
        /// dialog is not cancelable, so it closes when an item is tapped or when
        /// DismissListDialogCalendar is called.
        /// </summary>
        public static void ShowListDialogCalendar(Activity activity, string title, string[] items, Action<int> itemClickCallback)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    DismissListDialogCalendar(activity);

                    alertDialogBuilderCalendarListDialog = new AndroidX.AppCompat.App.AlertDialog.Builder(activity, Resource.Style.MyDarkAlertDialogStyleCalendar);

                    alertDialogBuilderCalendarListDialog.SetTitle(title);

                    if (items != null)
                        alertDialogBuilderCalendarListDialog.SetItems(items, (sender, e) =>
                        {
                            itemClickCallback?.Invoke(e.Which);

                            DismissListDialogCalendar(activity);
                        });

                    alertDialogCalendarListDialog = alertDialogBuilderCalendarListDialog.Create();
                    // Set on the created dialog rather than the builder. Back press and outside
                    // touch then leave it open.
                    alertDialogCalendarListDialog.SetCancelable(false);
                    alertDialogCalendarListDialog.Show();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Dismisses the calendar list dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public static void DismissListDialogCalendar(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Releases only the calendar pair, so an open plain list dialog is left alone.
                    alertDialogCalendarListDialog?.Dismiss();
                    alertDialogCalendarListDialog?.Dispose();
                    alertDialogBuilderCalendarListDialog?.Dispose();

                    alertDialogCalendarListDialog = null;
                    alertDialogBuilderCalendarListDialog = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// The battery level is read once, while the message is built, and is printed after a
        /// literal percent sign; a returned 15 reads "%15". Ok runs callbackAction in place of the
        /// default dismiss-only handler.
        /// </summary>
        public static void ShowBatteryLowDialog(Activity activity, Action callbackAction)
        {
            ShowAlertDialog(
                activity,
                "Warning",
                $"Your phone battery level is too low to start workout. Make sure you fully charge your phone before workout.\n\nPhone Battery Level: %{DeviceStatusHelper.Battery.GetCurrentBatteryLevel(activity)}",
                "Ok",
                (sender, args) =>
                {
                    callbackAction?.Invoke();
                });
        }

        /// <summary>
        /// Shows the toast.
        /// </summary>
        /// <param name="activity">Activity.</param>
        /// <param name="message">Message.</param>
        /// <param name="toastLength">Toast length.</param>
        public static void ShowToast(Activity activity, String message, ToastLength toastLength = ToastLength.Long)
        {
            // Marshals onto the UI thread, so callers on background threads can raise a toast.
            activity.RunOnUiThread(() =>
            {
                try
                {
                    Toast.MakeText(activity, message, toastLength).Show();
                }
                catch (Exception ex)
                {
                }
            });
        }

        public static void ShowPointsToast(Activity activity, string points, string message)
        {
            // A null activity falls back to the current activity reported by the
            // CrossCurrentActivity plugin, before any member of activity is used.
            if (activity == null)
                activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;

            activity.RunOnUiThread(() =>
            {
                try
                {
                    var toast = new Toast(activity);
                    var viewPoints = activity.LayoutInflater.Inflate(Resource.Layout.ui_view_toast, null);
                    var tvPointsPositive = viewPoints.FindViewById<TextView>(Resource.Id.tvPointsPositive);
                    var tvPointsBonusPositve = viewPoints.FindViewById<TextView>(Resource.Id.tvPointsBonusPositve);
                    var tvPoints = viewPoints.FindViewById<TextView>(Resource.Id.tvPoints);
                    var ivStar = viewPoints.FindViewById<ImageView>(Resource.Id.ivStar);

                    tvPointsPositive.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvPointsBonusPositve.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvPoints.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                    // FillHorizontal with Top stretches the custom view across the top edge of the
                    // screen, with zero offsets.
                    toast.SetGravity(GravityFlags.FillHorizontal | GravityFlags.Top, 0, 0);
                    toast.Duration = ToastLength.Long;
                    toast.View = viewPoints;

                    tvPoints.Text = message;
                    // points is shown as given with a "+" in front, so "10" reads "+10". The text
                    // is not checked as a number.
                    tvPointsPositive.Text = "+" + points;

                    // Only the exact string "0" matches. It hides the bonus label, the star and
                    // the message text, leaving "+0". Values such as "00" or " 0" keep all views
                    // visible.
                    if (points == "0")
                    {
                        tvPointsBonusPositve.Visibility = ivStar.Visibility = tvPoints.Visibility = ViewStates.Gone;
                    }

                    Task.Delay(1500);

                    toast.Show();
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Fills the wheel layout with points and bonusPoints, each prefixed by "+"; 25 and 5 give
        /// "+25" and "+5". The _Copy views and the congratulation labels only receive the font
        /// here.
        /// </summary>
        public static void ShowPrizeWheelPointsToast(Activity activity, string points, string bonusPoints)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    var toast = new Toast(activity);
                    var viewPoints = activity.LayoutInflater.Inflate(Resource.Layout.ui_view_toast_wheel, null);
                    var tvPoints = viewPoints.FindViewById<TextView>(Resource.Id.tvPoints);
                    var tvBonusPoints = viewPoints.FindViewById<TextView>(Resource.Id.tvBonusPoints);
                    var tvPoints_Copy = viewPoints.FindViewById<TextView>(Resource.Id.tvPoints_Copy);
                    var tvBonusPoints_Copy = viewPoints.FindViewById<TextView>(Resource.Id.tvBonusPoints_Copy);
                    var tvCongratulations = viewPoints.FindViewById<TextView>(Resource.Id.tvCongratulations);
                    var tvHaveBeenAwardedFor = viewPoints.FindViewById<TextView>(Resource.Id.tvHaveBeenAwardedFor);

                    tvPoints.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvBonusPoints.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvPoints_Copy.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvBonusPoints_Copy.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvCongratulations.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
                    tvHaveBeenAwardedFor.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);

                    toast.SetGravity(GravityFlags.FillHorizontal | GravityFlags.Top, 0, 0);
                    toast.Duration = ToastLength.Long;
                    toast.View = viewPoints;

                    tvPoints.Text = "+" + points;
                    tvBonusPoints.Text = "+" + bonusPoints;

                    Task.Delay(1500);

                    // This code is already on the UI thread, so the nested call runs the Show at
                    // once.
                    activity.RunOnUiThread(() =>
                    {
                        toast.Show();
                    });
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Dismisses the general alert, marketing-email and loading dialogs and nulls their fields
        /// without disposing them. The HRM loading, list, calendar and delete dialogs are left as
        /// they are.
        /// </summary>
        public static void DismissAll(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // The loading animation is stopped before its dialog is dismissed, matching
                    // DismissLoadingDialog.
                    adLoading?.Stop();

                    dialog?.Dismiss();
                    alertDialogMarketingEmail?.Dismiss();
                    dialogLoading?.Dismiss();

                    dialog = null;
                    alertDialogBuilder = null;

                    alertDialogMarketingEmail = null;
                    alertDialogBuilderMarketingEmail = null;

                    dialogLoading = null;
                    adLoading = null;
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Covers the same slots as DismissAll but also disposes the dialogs, the alert builder and
        /// the loading animation before nulling them.
        /// </summary>
        public static void Flush(Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // All three dialogs are dismissed before any of them is disposed, so no window
                    // is still showing when its wrapper is released.
                    dialog?.Dismiss();
                    alertDialogMarketingEmail?.Dismiss();
                    dialogLoading?.Dismiss();

                    dialog?.Dispose();
                    alertDialogBuilder?.Dispose();

                    alertDialogMarketingEmail?.Dispose();

                    dialogLoading?.Dispose();
                    adLoading?.Dispose();

                    dialog = null;
                    alertDialogBuilder = null;

                    alertDialogMarketingEmail = null;
                    alertDialogBuilderMarketingEmail = null;

                    dialogLoading = null;
                    adLoading = null;
                }
                catch (Exception ex)
                {
                }
            });
        }
    }
}
