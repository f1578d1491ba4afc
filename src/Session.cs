/*
 * Static process-wide cache of typefaces, decoded bitmaps, flags and URI helpers used by the
 * Android views and value converters. Each Setup method takes a Context, decodes drawables or
 * loads asset fonts, and stores them in static properties. A converter reading one of those
 * properties therefore gets null until the matching Setup method has run. Every bitmap decode
 * passes the shared Opts instance. Most Setup methods skip work once a guard property is set,
 * while SetupDashboardImages decodes again on every call.
 */
using System;
using AndroidX.Fragment.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using AndroidX.ViewPager.Widget;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using FFImageLoading;
using Java.IO;
using Xamarin.Social.Services;

namespace FenveTro.Android
{

    public static class Session
    {

        /// <summary>
        /// Client id assigned to the FacebookService that the Facebook property creates.
        /// </summary>
        public const string FacebookAppId = "YOUR_FACEBOOK_APP_ID";
        public const string FacebookAppSecret = "YOUR_FACEBOOK_APP_SECRET";

        /// <summary>
        /// Backing field for Facebook; it stays null until that property is first read.
        /// </summary>
        static FacebookService facebookService;

        /// <summary>
        /// Plain static flags with no logic in this class; they keep their values for the life of
        /// the process.
        /// </summary>
        public static bool AreImagesCreated { get; set; }
        public static bool AnimateScorecard { get; set; }
        public static bool GoToRedeem { get; set; }
        public static bool FromSelection { get; set; }
        public static bool ServicePaused { get; set; }
        public static bool FromDashboard { get; set; }

		/// <summary>
		/// These typefaces are null until SetupFonts loads them from the app's assets.
		/// </summary>
		public static Typeface FontDcc { get; set; }
		public static Typeface FontDinc { get; set; }
		public static Typeface FontDincBold { get; set; }
		public static Typeface FontAvenirRegular { get; set; }
		public static Typeface FontAvenirItalic { get; set; }
		public static Typeface FontAvenirBlack { get; set; }
        public static Typeface FontAvenirNextLTPro { get; set; }
        public static Typeface FontDaniel { get; set; }
        public static Typeface FontPaintedLady { get; set; }

		public static TimeZoneInfo AppTimeZone { get; set; }
        public static Handler FullScreenMessageHandler { get; set; }

		/// <summary>
		/// Creates one FacebookService on first access, sets its ClientId, and returns that same
		/// instance on later reads.
		/// </summary>
		public static FacebookService Facebook
		{
			get
			{
				if (Session.facebookService == null)
				{
					var service = new FacebookService();
					service.ClientId = Session.FacebookAppId;
					Session.facebookService = service;
				}
				return Session.facebookService;
			}
		}

		/// <summary>
		/// Backing field for Opts; the getter fills it with defaults on first read.
		/// </summary>
		static BitmapFactory.Options _opts;
		/// <summary>
		/// Shared decode options for every BitmapFactory call here. InSampleSize 1 keeps full
		/// resolution and InScaled false turns off density scaling, so bitmaps keep the pixel size
		/// of the drawable file. Because the same object goes to every decode, changing it through
		/// the setter affects all later Setup calls.
		/// </summary>
		public static BitmapFactory.Options Opts
		{
			get
			{
				// Only a null field is replaced with new defaults, so a value assigned through the
				// setter is kept, and assigning null resets to defaults on the next read.
				var localOpts = _opts ?? new BitmapFactory.Options
				{
					InSampleSize = 1,
					InScaled = false
				};
				_opts = localOpts;
				return _opts;
			}
			set { _opts = value; }
		}

		/// <summary>
		/// Bitmaps from here down are null until some code assigns them, mostly the Setup methods
		/// below.
		/// </summary>
		public static Bitmap OrangeLine { get; set; }
        public static Bitmap GreyLargeLocked { get; set; }
        public static Bitmap GreyLarge { get; set; }
        public static Bitmap BlueLargeLocked { get; set; }
        public static Bitmap BlueLarge { get; set; }
        public static Bitmap GreyHeader { get; set; }
        public static Bitmap GreyDark { get; set; }

        public static Bitmap MsgBg { get; set; }

        public static Bitmap SelectToPair { get; set; }
        public static Bitmap SeeAll { get; set; }
        public static Bitmap CollapsedSeeAll { get; set; }
        public static Bitmap HeartRateDetected { get; set; }
        public static Bitmap PurchaseHrm { get; set; }
        public static Bitmap NoHrm { get; set; }
        public static Bitmap HrDetected { get; set; }
        public static Bitmap ScanningEllipse { get; set; }

        public static Bitmap BigHeart { get; set; }
        public static Bitmap CircleHeart { get; set; }
        public static Bitmap SmallHeart { get; set; }

        public static Bitmap LockedImage { get; set; }
        public static Bitmap LoadingImage { get; set; }

        public static Bitmap Polaroid { get; set; }
        public static Bitmap GreyTransparent { get; set; }

        public static Bitmap Diamond1Large { get; set; }
        public static Bitmap Diamond2Large { get; set; }
        public static Bitmap Diamond3Large { get; set; }
        public static Bitmap Diamond4Large { get; set; }
        public static Bitmap Diamond5Large { get; set; }
        public static Bitmap Diamond1Small { get; set; }
        public static Bitmap Diamond2Small { get; set; }
        public static Bitmap Diamond3Small { get; set; }
        public static Bitmap Diamond4Small { get; set; }
        public static Bitmap Diamond5Small { get; set; }

        public static Bitmap Favorite { get; set; }
        public static Bitmap NotFavorite { get; set; }
        public static Bitmap CustomListBg { get; set; }

        /// <summary>
        /// No Setup method here assigns this; LockedIconValueConverter returns whatever value it
        /// holds.
        /// </summary>
        public static Bitmap LockIcon { get; set; }

        public static Bitmap Partially { get; set; }
        public static Bitmap Complete { get; set; }

        public static Bitmap ProfilePicture { get; set; }

        public static Bitmap LoadingImageSub { get; set; }

        public static Bitmap Completed { get; set; }
        public static Bitmap PartiallyCompleted { get; set; }
        public static Bitmap Missed { get; set; }

        public static Bitmap PrgListBg { get; set; }

        public static Bitmap LoadingPrize { get; set; }

        /// <summary>
        /// Read by SetupVideoDetailsImages to choose between two sets of heart-rate images, so it
        /// should be set before that call.
        /// </summary>
        public static ScreenLayout ScreenLayout { get; set; }

        /// <summary>
        /// Decodes the message background once; later calls do nothing while MsgBg is non-null.
        /// </summary>
        public static void SetupMessageImages(global::Android.Content.Context context)
        {
            if (MsgBg == null)
            {
                MsgBg = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.message_background, Opts);
            }
        }

        /// <summary>
        /// Each typeface is checked and loaded on its own, so repeated calls reuse the loaded ones
        /// and only fill those still null.
        /// </summary>
        public static void SetupFonts(global::Android.Content.Context context)
        {
            if (FontDinc == null)
            {
                FontDinc = Typeface.CreateFromAsset(context.Assets, "DINCondMedium.otf");
            }
            if (FontDincBold == null)
            {
                FontDincBold = Typeface.CreateFromAsset(context.Assets, "DinBoldAlternate.otf");
            }
            if (FontDcc == null)
            {
                FontDcc = Typeface.CreateFromAsset(context.Assets, "DCCAsh.otf");
            }
            if (FontAvenirRegular == null)
            {
				FontAvenirRegular = Typeface.CreateFromAsset(context.Assets, "AvenirRegular.otf");
            }
            if (FontAvenirItalic == null)
            {
				FontAvenirItalic = Typeface.CreateFromAsset(context.Assets, "AvenirItalic.otf");
            }
            if (FontAvenirBlack == null)
            {
				FontAvenirBlack = Typeface.CreateFromAsset(context.Assets, "AvenirBlack.ttf");
            }
            if (FontAvenirNextLTPro == null)
            {
                FontAvenirNextLTPro = Typeface.CreateFromAsset(context.Assets, "AvenirNextLTPro-Demi.otf");
            }
            if (FontDaniel == null)
            {
                FontDaniel = Typeface.CreateFromAsset(context.Assets, "danielbk.ttf");
            }
            if (FontPaintedLady == null)
            {
                FontPaintedLady = Typeface.CreateFromAsset(context.Assets, "PaintedLady.otf");
            }
        }

        /// <summary>
        /// Has no guard, unlike the other Setup methods. Every call decodes all these bitmaps again
        /// and replaces the earlier instances. It also records the app's private files directory as
        /// the base path for downloaded content.
        /// </summary>
        public static void SetupDashboardImages(global::Android.Content.Context context)
        {
            OrangeLine = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.OrangeLineBKD, Opts);

            GreyHeader = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GLBarBKD, Opts);
            GreyDark = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GreyBoxBKD, Opts);

            BlueLarge = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.BlueThumbsBKD, Opts);
            GreyLargeLocked = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GreyThumbsLargeLockedBKD, Opts);
            GreyLarge = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GreyThumbsLargeBKD, Opts);
            BlueLargeLocked = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.BlueThumbsLargeLockedBKD, Opts);
            // LoadingImageValueConverter and ProgressPictureValueConverter read this, so they
            // return null before this method has run.
            LoadingImage = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.WhiteBox, Opts);

            PartiallyCompleted = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamondPart, Opts);
            Completed = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamondfull, Opts);
            Missed = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.missed, Opts);

            SessionContext.DownloadedContentBasePath = context.FilesDir.AbsolutePath;
        }

        /// <summary>
        /// SelectToPair guards the whole heart-rate set. Once it is set, none of those nine bitmaps
        /// are decoded again, even if ScreenLayout changes later.
        /// </summary>
        public static void SetupVideoDetailsImages(global::Android.Content.Context context)
        {
            if (SelectToPair == null)
            {
                // Any layout other than SizeNormal takes the raw variants, including the enum's
                // default value when ScreenLayout was never set. Only SizeNormal uses the standard
                // drawables.
                if (ScreenLayout != global::Android.Content.Res.ScreenLayout.SizeNormal)
                {
                    SelectToPair = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.selectIRaw, Opts);
                    HeartRateDetected = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.heartraw, Opts);
                    PurchaseHrm = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.purchraw, Opts);
                    NoHrm = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.nohrmraw, Opts);
                    HrDetected = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.hrdetectraw, Opts);
                    ScanningEllipse = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.scanningdetail, Opts);

                    BigHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.bigheart, Opts);
                    CircleHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.circleheart, Opts);
                    SmallHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.smallheart, Opts);
                }
                else
                {
                    SelectToPair = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.selectI, Opts);
                    HeartRateDetected = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.heart, Opts);
                    PurchaseHrm = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.purchhrm, Opts);
                    NoHrm = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.nohrm, Opts);
                    HrDetected = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.hrdetect, Opts);
                    ScanningEllipse = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.scanning, Opts);

                    BigHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.BigHeart, Opts);
                    CircleHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.heartcircle, Opts);
                    SmallHeart = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.smallHeart, Opts);
                }
            }

            // LockedImage shares this guard with SetupVideosImages, so whichever runs first
            // decodes it and the other reuses it.
            if (LockedImage == null)
            {
                LockedImage = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GrayBoxLockedBKD, Opts);
            }
        }

        public static void SetupVideosImages(global::Android.Content.Context context)
        {
            // Favorite guards both like images; NotFavorite is decoded only together with it.
            if (Favorite == null)
            {
                Favorite = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.ic_like_textual, Opts);
                NotFavorite = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.ic_dislike_textual, Opts);
            }

            if (LockedImage == null)
            {
                LockedImage = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.GrayBoxLockedBKD, Opts);
            }
        }

        public static void SetupCustomSummaryImages(global::Android.Content.Context context)
        {
            // Decoded once; later calls leave the existing bitmap in place.
            if (CustomListBg == null)
            {
                CustomListBg = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.grey, Opts);
            }
        }

        public static void SetupChangeProgramImages(global::Android.Content.Context context)
        {
            // Decoded once; later calls leave the existing bitmap in place.
            if (PrgListBg == null)
            {
                PrgListBg = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.sky, Opts);
            }
        }

        public static void SetupProgressImages(global::Android.Content.Context context)
        {
            // CollapsedSeeAll guards all three bitmaps, including Polaroid, which
            // SeeAllValueConverter and PolaroidValueConverter read.
            if (CollapsedSeeAll == null)
            {
                SeeAll = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.showallpp, Opts);
                CollapsedSeeAll = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.hideall, Opts);

                Polaroid = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.polaroidframe, Opts);
            }
        }

        public static void SetupStatsImages(global::Android.Content.Context context)
        {
            // Diamond1Large guards all ten diamonds, so the large and small sets are always
            // decoded together.
            if (Diamond1Large == null)
            {
                Diamond1Large = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond_graph_lg_60, Opts);
                Diamond2Large = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond_graph_lg_70, Opts);
                Diamond3Large = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond_graph_lg_80, Opts);
                Diamond4Large = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond_graph_lg_90, Opts);
                Diamond5Large = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond_graph_lg_100, Opts);

                Diamond1Small = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond60, Opts);
                Diamond2Small = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond70, Opts);
                Diamond3Small = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond80, Opts);
                Diamond4Small = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond90, Opts);
                Diamond5Small = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.diamond100, Opts);
            }
        }

		/// <summary>
		/// Thin wrapper over Uri.Parse; no validation happens here.
		/// </summary>
		public static global::Android.Net.Uri ParseUri(string url)
		{
			return global::Android.Net.Uri.Parse(url);
		}

		public static global::Android.Net.Uri GetResourceUri(global::Android.Content.Context context, int resourceId)
		{
			// Builds an android.resource URI from the package name, the platform file separator
			// and the numeric resource id.
			return global::Android.Net.Uri.Parse("android.resource://" + context.PackageName + Java.IO.File.Separator + resourceId);
		}

		public static global::Android.Net.Uri GetAssetUri(global::Android.Content.Context context, string fileName)
		{
			// Wraps a path under the asset folder prefix as a file URI.
			return global::Android.Net.Uri.FromFile(new Java.IO.File("//android_asset/" + fileName));
		}

		public static global::Android.Net.Uri GetGooglePlayStoreUri(global::Android.Content.Context context)
		{
            // Uses a market scheme URI with this app's own package name as the id.
            return global::Android.Net.Uri.Parse("market://details?id=" + context.PackageName);
		}

		public static global::Android.Net.Uri GetSupportUri(global::Android.Content.Context context)
		{
            // Returns a fixed URI for every call.
            return global::Android.Net.Uri.Parse("https://support.example/hc/en-us/requests/new");
		}

		public static global::Android.Net.Uri GetPurchaseHrmUri(global::Android.Content.Context context)
		{
			// Returns a fixed URI for every call.
			return global::Android.Net.Uri.Parse("https://shop.example/collections/mats-accessories/products/bluetooth-smart-heart-rate-monitor?variant=45448803986");
		}
    }
}
