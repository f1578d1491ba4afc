/*
 * Runs a full-screen, landscape intro carousel: a ViewPager shows one fragment per
 * IntroCarouselModel, and a row of dots marks the current page. OnCreate builds the four
 * image-page models and hands them to IntroCarouselAdapter, which creates an
 * IntroCarouselPageFragment for each position. Each fragment inflates the layout whose resource id
 * is its Pages value. If that layout has a video player view, the fragment plays its video through
 * ExoPlayer only while the page is visible. Register and login buttons on a page navigate through
 * the shared BaseViewModel and then close this activity.
 */
using FenveTro.Android.Support;
using FenveTro.MVVM.ViewModels;
using System;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Views;
using Android.OS;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.Core.Content;
using AndroidX.ViewPager.Widget;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Platforms.Android.Views.Fragments;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Util;
using WatchVideoService;
using FenveTro.MVVM.Models;
using Java.IO;
using Xamarin.Essentials;
using Uri = Android.Net.Uri;
using MediaContentType = FenveTro.Android.Support.VideoPlayer.MediaContentType;

namespace FenveTro.Android.Views
{
    [global::Android.App.Activity(
        Label = "DORVEFEN YOGA",
        ScreenOrientation = ScreenOrientation.SensorLandscape,
        Theme = "@style/Theme.MyAppTheme.FullScreen"
        )]
    public class IntroCarouselView : MvxActivity
    {
        /// <summary>
        /// Number of dots in the indicator, set from the model count in OnCreate and read again by
        /// the PageSelected handler.
        /// </summary>
        int countDots;
        /// <summary>
        /// Each member's value is a layout resource id, so casting a member to int gives the layout
        /// that a page fragment inflates.
        /// </summary>
        enum Pages
        {
            ImagePage0 = Resource.Layout.fragment_intro_carousel_page_image_0,
            ImagePage1 = Resource.Layout.fragment_intro_carousel_page_image_1,
            ImagePage2 = Resource.Layout.fragment_intro_carousel_page_image_2,
            ImagePage3 = Resource.Layout.fragment_intro_carousel_page_image_3,
            VideoPage0 = Resource.Layout.fragment_intro_carousel_page_video_0
        }
        /// <summary>
        /// Describes one carousel page: the layout to inflate and, for video pages, the file name
        /// passed to Session.GetAssetUri.
        /// </summary>
        class IntroCarouselModel
        {
            public Pages Page { get; set; }
            public string VideoFileName { get; set; }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // One view model is passed through the adapter to every page fragment, which use its
            // NavigationService for the register and login buttons.
            BaseViewModel viewModel = new BaseViewModel();

            SetContentView(Resource.Layout.activity_intro_carousel);

            var introCarouselModels = new IntroCarouselModel[]
            {
            new IntroCarouselModel { Page = Pages.ImagePage0 },
            new IntroCarouselModel { Page = Pages.ImagePage1 },
            new IntroCarouselModel { Page = Pages.ImagePage2 },
            new IntroCarouselModel { Page = Pages.ImagePage3 },
        };
            // Page view adapter
            ViewPager intoPager = (ViewPager)FindViewById(Resource.Id.introPager);
            IntroCarouselAdapter adapter = new IntroCarouselAdapter(viewModel, SupportFragmentManager, introCarouselModels);
            if (intoPager != null)
            {
                intoPager.Adapter = adapter;
            }

            LinearLayout dotsIndicator = (LinearLayout)FindViewById(Resource.Id.dotSelector);
            // One dot per model keeps the indicator in step with the adapter's Count; four models
            // give four dots.
            countDots = introCarouselModels.Length;
            var dots = new ImageView[countDots];
            for (int i = 0; i < countDots; i++)
            {
                dots[i] = new ImageView(this);
                dots[i].SetImageDrawable(ContextCompat.GetDrawable(this.ApplicationContext, Resource.Drawable.pagerUnselectedDot));
                LinearLayout.LayoutParams lpParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                // SetMargins takes pixels, so each dot gets 16 px of space on its left and right.
                lpParams.SetMargins(16, 0, 16, 0);
                dotsIndicator.AddView(dots[i], lpParams);
            }

            // The pager opens on position 0, so the first dot starts selected before any
            // PageSelected event has fired.
            dots[0].SetImageDrawable(ContextCompat.GetDrawable(this.ApplicationContext, Resource.Drawable.pagerSelectedDot));

            // On each page change, every other dot is reset to the unselected drawable and the dot
            // at e.Position gets the selected one. Exactly one dot stays highlighted.
            intoPager.PageSelected += delegate (object sender, ViewPager.PageSelectedEventArgs e)
            {
                for (int i = 0; i < countDots; i++)
                {
                    if (i != e.Position)
                        dots[i].SetImageDrawable(ContextCompat.GetDrawable(this.ApplicationContext, Resource.Drawable.pagerUnselectedDot));
                }
                dots[e.Position].SetImageDrawable(ContextCompat.GetDrawable(this.ApplicationContext, Resource.Drawable.pagerSelectedDot));
            };
        }

        /// <summary>
        /// Supplies one page per model. The pager calls GetItem when it needs the fragment for a
        /// position.
        /// </summary>
        class IntroCarouselAdapter : FragmentPagerAdapter
        {
            private readonly BaseViewModel viewModel;
            private readonly IntroCarouselModel[] introCarouselModels;

            public override int Count
            {
                get
                {
                    return introCarouselModels.Length;
                }
            }
            public IntroCarouselAdapter(
                BaseViewModel viewModel,
                FragmentManager fragmentManager,
                IntroCarouselModel[] introCarouselModels
                )
                : base(fragmentManager)
            {
                this.viewModel = viewModel;
                this.introCarouselModels = introCarouselModels;
            }

            /// <summary>
            /// Every page fragment gets the same view model and the model at its position.
            /// </summary>
            public override Fragment GetItem(int position)
            {
                return new IntroCarouselPageFragment(viewModel, introCarouselModels[position]);
            }
        }

        /// <summary>
        /// One carousel page. It inflates the layout named by its model, and it owns an ExoPlayer
        /// instance when that layout contains the video view.
        /// </summary>
        class IntroCarouselPageFragment : MvxFragment
        {
            private readonly BaseViewModel viewModel;
            private IntroCarouselModel introCarouselModel;
            private SimpleExoPlayerView simpleExoPlayerView;
            private SimpleExoPlayer simpleExoPlayer;
            private readonly DefaultTrackSelector trackSelector;
            /// <summary>
            /// Inflated page view, kept so later OnCreateView calls return the same view instead of
            /// inflating again.
            /// </summary>
            private ViewGroup vRoot;

            // Android re-creates a restored page with this constructor; its page comes back
            // through the arguments that the other constructor saved.
            public IntroCarouselPageFragment() : this(new BaseViewModel(), null) { }

            public IntroCarouselPageFragment(
                BaseViewModel viewModel,
                IntroCarouselModel introCarouselModel)
            {
                this.viewModel = viewModel;
                this.introCarouselModel = introCarouselModel;
                if (introCarouselModel != null)
                {
                    // The page and video name are stored in Arguments so that OnCreateView can
                    // rebuild the model when the parameterless constructor was used.
                    Arguments = new Bundle();
                    Arguments.PutInt("page", (int)introCarouselModel.Page);
                    Arguments.PutString("video", introCarouselModel.VideoFileName);
                }

                // Adaptive track selection uses a bandwidth meter to choose track quality. The
                // selector is built once per fragment and passed to the player in PreparePlayer.
                var adaptiveTrackSelectionFactory = new AdaptiveTrackSelection.Factory(new DefaultBandwidthMeter());
                trackSelector = new DefaultTrackSelector(adaptiveTrackSelectionFactory);
                var parameters = new DefaultTrackSelector.ParametersBuilder().Build();
                trackSelector.SetParameters(parameters);
            }

            public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
            {
                base.OnCreateView(inflater, container, savedInstanceState);
                // The model is null only after the parameterless constructor runs. It is then
                // rebuilt from the page id and video name saved in Arguments.
                introCarouselModel ??= new IntroCarouselModel { Page = (Pages)Arguments.GetInt("page"), VideoFileName = Arguments.GetString("video") };
                int pageResourceId = (int)introCarouselModel.Page;
                // Recorded before inflation so that the button handlers below are attached only on
                // the call that inflates vRoot.
                bool newlyInflated = vRoot == null;
                if (vRoot == null)
                {
                    try
                    {
                        vRoot = (ViewGroup)inflater.Inflate(pageResourceId, container, false);
                    }
                    catch (Java.Lang.Exception)
                    {
                        // If the layout cannot be inflated, the fragment returns no view.
                        return null;
                    }
                }

                if (simpleExoPlayerView == null)
                {
                    // Only layouts that contain this view get a player. For image pages the lookup
                    // returns null and no player is created.
                    simpleExoPlayerView = vRoot.FindViewById<SimpleExoPlayerView>(Resource.Id.video_player_dialog);
                    if (simpleExoPlayerView != null)
                    {
                        ((PlayerView)simpleExoPlayerView).UseController = false;
                        PreparePlayer(Session.GetAssetUri(this.Context, introCarouselModel.VideoFileName));
                        // Playback starts immediately only if this page is the visible one.
                        // Otherwise the UserVisibleHint setter starts it later.
                        simpleExoPlayer.PlayWhenReady = UserVisibleHint;
                    }
                }

                var registerButton = vRoot.FindViewById<Button>(Resource.Id.introPageButton2);
                var loginButton = vRoot.FindViewById<Button>(Resource.Id.backToLogin);

                if (registerButton != null && newlyInflated)
                {
                    // Handlers are added only when vRoot is first inflated, since vRoot is reused
                    // on later calls and already holds them.
                    registerButton.Click += async (sender, e) =>
                    {
                        await viewModel.NavigationService.Navigate<RegisterViewModel>();
                        // After navigation completes, the carousel activity is closed.
                        Activity.Finish();
                    };
                }
                if (loginButton != null && newlyInflated)
                {
                    loginButton.Click += async (sender, e) =>
                    {
                        await viewModel.NavigationService.Navigate<LoginViewModel>();
                        Activity.Finish();
                    };
                }

                return vRoot;
            }

            /// <summary>
            /// The pager adapter sets this hint when a page becomes or stops being the current one.
            /// That change drives playback on video pages.
            /// </summary>
            public override bool UserVisibleHint
            {
                get => base.UserVisibleHint;
                set
                {
                    base.UserVisibleHint = value;
                    // When the page becomes visible, the video restarts from the beginning. When
                    // it is hidden, playback is paused but the player is kept.
                    if (UserVisibleHint && simpleExoPlayerView != null)
                    {
                        simpleExoPlayer.SeekTo(0);
                        simpleExoPlayer.PlayWhenReady = true;
                    }
                    else if (simpleExoPlayer != null)
                    {
                        simpleExoPlayer.PlayWhenReady = false;
                    }
                }
            }

            public override void OnDestroy()
            {
                base.OnDestroy();
                // The player is released when the fragment is destroyed, not when its view is, so
                // a reused vRoot keeps its player until then.
                ReleasePlayer();
            }
            /// <summary>
            /// Creates and prepares the player only on the first call. Later calls reattach the
            /// existing player to the view and rewind it to 0.
            /// </summary>
            private void PreparePlayer(Uri _contentUri)
            {
                if (simpleExoPlayer == null)
                {
                    simpleExoPlayer = ExoPlayerFactory.NewSimpleInstance(Context, trackSelector);
                    simpleExoPlayer?.Prepare(GetMediaSource(_contentUri));
                }
                if (simpleExoPlayer == null)
                {
                    // If ExoPlayerFactory returned no player, the view is left without one.
                    return;
                }

                simpleExoPlayerView.Player = simpleExoPlayer;
                simpleExoPlayer.SeekTo(0);
            }

            private IMediaSource GetMediaSource(Uri contentUri)
            {
                // A URI that contains "m3u8" anywhere is treated as an HLS playlist. Every other
                // URI goes through the extractor path.
                var contentType = contentUri.ToString().Contains("m3u8") ? MediaContentType.Hls : MediaContentType.Other;

                // Produces DataSource instances through which media data is loaded.
                var defaultHttpDataSourceFactory = new DefaultHttpDataSourceFactory(
                    Util.GetUserAgent(this.Context, "IntroCarousel"),
                    new DefaultBandwidthMeter(),
                    0,
                    0,
                    true);

                // Provides instances of DefaultDataSource.
                var defaultDataSourceFactory = new DefaultDataSourceFactory(
                    Context,
                    Util.GetUserAgent(this.Context, "IntroCarousel"));

                // This is the MediaSource representing the media to be played
                switch (contentType)
                {
                    case MediaContentType.Hls:
                        {
                            return new HlsMediaSource(contentUri, defaultHttpDataSourceFactory, null, null);
                        }
                    case MediaContentType.Other:
                        {
                            DefaultExtractorsFactory extractorsFactory = new Com.Google.Android.Exoplayer2.Extractor.DefaultExtractorsFactory();

                            if (contentUri.ToString().Contains(Context.FilesDir.AbsolutePath) ||
                                contentUri.ToString().Contains("file://"))
                            {
                                return new ExtractorMediaSource(contentUri, defaultDataSourceFactory, extractorsFactory, null, null);

                            }

                            else
                            {
                                return new ExtractorMediaSource(contentUri, defaultHttpDataSourceFactory, extractorsFactory, null, null);

                            }
                        }
                    default:
                        {
                            // Any other content type falls back to HLS over HTTP.
                            return new HlsMediaSource(contentUri, defaultHttpDataSourceFactory, null, null);
                        }
                }

            }

            /// <summary>
            /// Setting the field to null lets a later PreparePlayer call create a new player
            /// instead of reusing the released one.
            /// </summary>
            private void ReleasePlayer()
            {
                simpleExoPlayer?.Release();
                simpleExoPlayer = null;
            }
        }
    }
}
