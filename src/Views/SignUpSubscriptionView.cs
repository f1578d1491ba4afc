/*
 * Offers subscription products during sign-up. The product list is loaded through the host's view
 * model into SessionContext.FetchedProductList and shown as tappable image cards in a horizontal
 * RecyclerView. Tapping a card publishes a BuyProductMessage over the MvvmCross messenger for the
 * product at that position. Purchase progress and results come back as Android Messages on
 * PurchasingService.StatusHandler, which this fragment installs in OnAttach.
 * OnBuilderLoadingChange turns them into loading dialogs, toasts and navigation, finishing the
 * host activity when a purchase step ends. The "subscribe later" text skips ahead to the login
 * step.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Messages;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using AndroidX.RecyclerView.Widget;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenveTro.MVVM.Models;
using FenveTro.Android.Adapters;

namespace FenveTro.Android.Views
{
    public class SignUpSubscriptionView : BaseOFragment
    {
        /// <summary>
        /// Resolved in the field initializer, so the IoC container must be ready before NewInstance
        /// constructs the fragment.
        /// </summary>
        readonly IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

        RegisterView activity;

        TextView tvTitleBig, tvSubscribelater;
        RecyclerView rvSubscriptions;
        RvAdapter rvAdapter;

        public static BaseOFragment NewInstance()
        {
            SignUpSubscriptionView frag = new SignUpSubscriptionView();
            return frag;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
            // The Handler is created on the thread running OnAttach, so OnBuilderLoadingChange
            // runs on that looper and can update the UI; installing it here routes purchase
            // updates to this fragment.
            PurchasingService.StatusHandler = new Handler(OnBuilderLoadingChange);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupSubscription");
            return inflater.Inflate(Resource.Layout.signupsubscription, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            tvTitleBig = (TextView)view.FindViewById(Resource.Id.textView26);
            tvSubscribelater = (TextView)view.FindViewById(Resource.Id.textView20);
            rvSubscriptions = (RecyclerView)view.FindViewById(Resource.Id.rvSubscriptions);
            SetTypefaces();
            SetData();
            SetEventHandlers();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }

        class RvAdapter : RecyclerView.Adapter
        {
            private readonly IImageLoadingService imageLoadingService;
            private readonly EventHandler rlSubscriptionPromotion_Click;
            public List<FetchedProduct> lFetchedProducts;
            public RvAdapter(List<FetchedProduct> lFetchedProducts, EventHandler rlSubscriptionPromotion_Click)
            {
                this.lFetchedProducts = lFetchedProducts ?? new List<FetchedProduct>();
                this.rlSubscriptionPromotion_Click = rlSubscriptionPromotion_Click;
                imageLoadingService = Mvx.IoCProvider.Resolve<IImageLoadingService>();
            }
            /// <summary>
            /// Returns 0 if the public list field has been set to null after construction.
            /// </summary>
            public override int ItemCount => lFetchedProducts != null ? lFetchedProducts.Count : 0;
            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_signupsubscription, parent, false);
                VhSubscription vhSubscription = new VhSubscription(itemView);
                return vhSubscription;
            }
            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                FetchedProduct fetchedProduct = lFetchedProducts[position];

                VhSubscription vhSubscription = (VhSubscription)holder;
                // The position, not a product id, goes on the Tag; the click handler uses it to
                // index SessionContext.FetchedProductList, the same list SetData gave this
                // adapter.
                vhSubscription.rlSubscriptionpromotion.Tag = position;
                imageLoadingService.LoadImage(-1, -1, fetchedProduct.ImageUrl, "placeholder_signupsubsriptionitem",
                                  "placeholder_signupsubsriptionitem", vhSubscription.ivSubscriptionPromotion);
                // Removed before adding because recycled holders are bound again, which would
                // otherwise stack duplicate handlers.
                vhSubscription.rlSubscriptionpromotion.Click -= rlSubscriptionPromotion_Click;
                vhSubscription.rlSubscriptionpromotion.Click += rlSubscriptionPromotion_Click;
            }
            public class VhSubscription : RecyclerView.ViewHolder
            {
                public RelativeLayout rlSubscriptionpromotion { get; private set; }
                public ImageView ivSubscriptionPromotion { get; private set; }
                public VhSubscription(View itemView) : base(itemView)
                {
                    rlSubscriptionpromotion = (RelativeLayout)itemView.FindViewById(Resource.Id.rlSubscriptionPromotion1);
                    ivSubscriptionPromotion = (ImageView)itemView.FindViewById(Resource.Id.ivSubscriptionPromotion1);
                }
            }
        }

        private void TvSubscribelater_Click(object sender, EventArgs e)
        {
            analyticsService.LogClick("SignupSubscribeLaterBtn", null);
            activity.GoTo(SignUpViews.Login);
        }

        private void RlSubscriptionPromotion_Click(object sender, EventArgs e)
        {
            // Unboxes the position stored by OnBindViewHolder.
            int position = (int)(sender as View).Tag;

            analyticsService.LogClick($"SignupSelectSubscriptionTierBtn({SessionContext.FetchedProductList[position].Id.ToString()})", null);
            // The purchase itself is started by whatever subscribes to BuyProductMessage; its
            // status returns through StatusHandler.
            messenger.Publish(new BuyProductMessage(sender, SessionContext.FetchedProductList[position]));
        }

        void SetTypefaces()
        {
            tvTitleBig.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.BoldItalic);
            tvSubscribelater.SetTypeface(Session.FontAvenirBlack, global::Android.Graphics.TypefaceStyle.BoldItalic);
        }

        async void SetData()
        {
            var hostActivity = Activity;
            // Captured before the await so the dialog is dismissed on the same activity that
            // showed it.
            PopupHelper.ShowLoadingDialog(hostActivity, "Loading");
            try
            {
                // Products are fetched on a thread-pool task only when the user's role is not
                // "Subscriber"; otherwise the adapter uses whatever FetchedProductList already
                // holds. An InvalidOperationException from the fetch is caught, so the dialog is
                // still dismissed and the list still built.
                if (!FenveTro.MVVM.SecurityContext.UserRoleType.Equals("Subscriber"))
                    await Task.Run(() => activity.viewModel.GetProductList(2));
            }
            catch (InvalidOperationException)
            {
            }
            PopupHelper.DismissLoadingDialog(hostActivity);
            // Skips view setup if the fragment detached while the fetch was running.
            if (activity == null)
                return;
            rvAdapter = new RvAdapter(SessionContext.FetchedProductList, RlSubscriptionPromotion_Click);
            RecyclerView.LayoutManager lm = new LinearLayoutManager(activity, LinearLayoutManager.Horizontal, false);
            rvSubscriptions.SetLayoutManager(lm);
            rvSubscriptions.SetAdapter(rvAdapter);
        }

        /// <summary>
        /// The text of obj.Obj picks the dialog action: "Show" opens the loading dialog, "Dismiss"
        /// closes it, and any other text closes it and is shown as a toast.
        /// </summary>
        void OnBuilderLoadingChange(Message obj)
        {
            if (obj != null)
            {
                if (obj.Obj.ToString() == "Show")
                {
                    PopupHelper.ShowLoadingDialog(Activity, "Loading");
                }
                else if (obj.Obj.ToString() == "Dismiss")
                {
                    PopupHelper.DismissLoadingDialog(Activity);
                }
                else
                {
                    PopupHelper.DismissLoadingDialog(Activity);
                    Toast.MakeText(activity, obj.Obj.ToString(), ToastLength.Long).Show();
                }

                // What picks navigation: 1 means a purchase step finished, 2 opens the
                // subscription screen, and any other value affects only the dialog.
                if (obj.What == 1)
                {
                    // On failure the view model's error text is shown and the user stays on this
                    // screen.
                    if (!activity.viewModel.IsPurchaseBaseCompleted)
                    {
                        Toast.MakeText(activity, activity.viewModel.ErrorBaseText, ToastLength.Long).Show();
                    }
                    else
                    {
                        analyticsService.LogScreen("Dashboard");
                        // Menu selection is reset to 0 before the dashboard opens.
                        CustomAdapter.SelectedMenu = 0;
                        activity.viewModel.ShowDashboardCommand.Execute(null);
                        // Finishes any activity this one started with request code 100, then
                        // closes the registration activity itself.
                        activity.FinishActivity(100);
                        activity.Finish();
                    }
                }
                else if (obj.What == 2)
                {
                    activity.viewModel.ShowSubscriptionCommand.Execute(null);
                    activity.Finish();
                }
            }
        }

        void SetEventHandlers()
        {
            // Removed before adding so repeated setup attaches the handler only once.
            tvSubscribelater.Click -= TvSubscribelater_Click;
            tvSubscribelater.Click += TvSubscribelater_Click;
        }
    }
}
