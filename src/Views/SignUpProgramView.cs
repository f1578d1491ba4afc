/*
 * Lets the user pick a program during sign-up. The fragment loads programs through the host
 * RegisterView's view model and shows them as cards in a horizontal RecyclerView. When a card is
 * picked, it stores the chosen id in SessionContext.RegisterModel and asks the host to finish
 * sign-up. The host reference is set in OnAttach and cleared in OnDetach, so code that resumes
 * after an await checks it before touching views. The nested adapter puts each program's id on its
 * select button's Tag, and one shared click handler in the fragment reads it back.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FenveTro.Android.Support;
using FenveTro.MVVM;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services;
using FenveTro.MVVM.ViewModels;
using FenveTro.Android.Adapters;
using MvvmCross;
using System;
using System.Collections.Generic;
using Android.Util;
using Android.Content.Res;

namespace FenveTro.Android.Views
{
    public class SignUpProgramView : BaseOFragment
    {
        /// <summary>
        /// Host activity, cast from the attaching context, so the fragment must be hosted by a
        /// RegisterView or OnAttach throws InvalidCastException; null while detached.
        /// </summary>
        private RegisterView activity;

        ImageView ivBack;
        Button btnBack;

        RecyclerView rvPrograms;
        RvAdapter rvAdapter;

        /// <summary>
        /// Takes no arguments because the program list comes from the host's view model once the
        /// view exists.
        /// </summary>
        public static BaseOFragment NewInstance()
        {
            SignUpProgramView frag = new SignUpProgramView();
            return frag;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            activity = (RegisterView)context;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            analyticsService.LogScreen("SignupProgram");
            return inflater.Inflate(Resource.Layout.signupprogram, container, false);
        }

        /// <summary>
        /// async void: the views are looked up only after programs load. If the fragment detaches
        /// while awaiting, activity is null and setup is skipped.
        /// </summary>
        public override async void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Captured before the await so the dialog is dismissed on the same activity instance
            // that showed it.
            var hostActivity = Activity;
            PopupHelper.ShowLoadingDialog(hostActivity, "Loading");
            await activity.viewModel.GetPrograms();
            PopupHelper.DismissLoadingDialog(hostActivity);
            if (activity == null)
                return;

            ivBack = (ImageView)view.FindViewById(Resource.Id.ivBack);
            btnBack = (Button)view.FindViewById(Resource.Id.btnBack);

            rvPrograms = (RecyclerView)view.FindViewById(Resource.Id.rvPrograms);
            // Built from the view model's list only after GetPrograms has finished; a null list
            // becomes an empty one inside the adapter, so the screen shows no cards instead of
            // failing.
            rvAdapter = new RvAdapter(activity.viewModel.ProgramList, BtnProgramSelect_Click);
            // Horizontal and not reversed, so program cards scroll sideways from the first item.
            RecyclerView.LayoutManager lm = new LinearLayoutManager(activity, LinearLayoutManager.Horizontal, false);
            rvPrograms.SetLayoutManager(lm);
            rvPrograms.SetAdapter(rvAdapter);
            // Handlers are attached last, once the early return for a detached fragment can no
            // longer skip view lookup.
            SetEventHandlers();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            activity = null;
        }

        class RvAdapter : RecyclerView.Adapter
        {
            private IImageLoadingService imageLoadingService;
            private EventHandler BtnProgramSelect_Click;
            public List<ProgramListModel> lProgramItems;

            public RvAdapter(List<ProgramListModel> lProgramItems, EventHandler BtnProgramSelect_Click)
            {
                // Null becomes an empty list so ItemCount and indexing never dereference null.
                this.lProgramItems = lProgramItems ?? new List<ProgramListModel>();
                this.BtnProgramSelect_Click = BtnProgramSelect_Click;
                imageLoadingService = Mvx.IoCProvider.Resolve<IImageLoadingService>();
            }
            public override int ItemCount => lProgramItems.Count;
            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                ProgramListModel workout = lProgramItems[position];
                VhProgram vhProgram = (VhProgram)holder;
                vhProgram.tvTitle.Text = workout.Name;
                vhProgram.tvDescription.Text = workout.Description;
                // The program id rides on the button's Tag so one shared handler can tell which
                // card was tapped; BtnProgramSelect_Click unboxes it back to int.
                vhProgram.btnSelect.Tag = workout.Id;

                vhProgram.tvTitle.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);
                vhProgram.tvDescription.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Normal);
                vhProgram.btnSelect.SetTypeface(Session.FontAvenirBlack, TypefaceStyle.Bold);

                // Both sizes are passed as -1, and the image path is joined onto
                // ServicesConfiguration.RootUrl by PathCombine.
                imageLoadingService.LoadImage(-1, -1, PathCombine(ServicesConfiguration.RootUrl, workout.ImageUrl), "loading", "loading", vhProgram.ivThumbnail);
                // GetDifficultyHexColorCode must return text Color.ParseColor accepts, such as
                // "#RRGGBB", or the parse throws.
                vhProgram.btnSelect.SetBackgroundColor(Color.ParseColor(workout.GetDifficultyHexColorCode()));

                // Holders are recycled and rebound, so the handler is removed before it is added;
                // otherwise a reused button would fire it once per bind.
                vhProgram.btnSelect.Click -= BtnProgramSelect_Click;
                vhProgram.btnSelect.Click += BtnProgramSelect_Click;
            }
            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_signupprogram, parent, false);
                VhProgram vhProgram = new VhProgram(itemView);
                return vhProgram;
            }
            /// <summary>
            /// Path.Combine returns path2 alone when path2 is rooted, so leading separators are
            /// trimmed first. With a RootUrl ending in a slash and ImageUrl "/img/a.png", the
            /// untrimmed call would give "/img/a.png"; trimmed, it gives RootUrl followed by
            /// "img/a.png".
            /// </summary>
            private string PathCombine(string path1, string path2)
            {
                if (System.IO.Path.IsPathRooted(path2))
                {
                    path2 = path2.TrimStart(System.IO.Path.DirectorySeparatorChar);
                    path2 = path2.TrimStart(System.IO.Path.AltDirectorySeparatorChar);
                }

                return System.IO.Path.Combine(path1, path2);
            }
            public class VhProgram : RecyclerView.ViewHolder
            {
                public ImageView ivThumbnail { get; private set; }
                public ImageView ivPlayButton { get; private set; }
                public TextView tvTitle { get; private set; }
                public TextView tvDescription { get; private set; }
                public Button btnSelect { get; private set; }
                public VhProgram(View itemView) : base(itemView)
                {
                    ivThumbnail = (ImageView)itemView.FindViewById(Resource.Id.ivThumbnail);
                    tvTitle = (TextView)itemView.FindViewById(Resource.Id.tvTitle1);
                    tvDescription = (TextView)itemView.FindViewById(Resource.Id.tvDescription1);
                    btnSelect = (Button)itemView.FindViewById(Resource.Id.btnSelect);
                }
            }
        }

        void LlBack_Click(object sender, EventArgs e)
        {
            activity.OnBackPressed();
        }

        void BtnProgramSelect_Click(object sender, EventArgs e)
        {
            // Tag holds the program id set in OnBindViewHolder; the unboxing cast assumes the
            // sender is a bound select button.
            int programId = (int)(sender as View).Tag;

            analyticsService.LogClick($"SignupSelectAProgramBtn({programId.ToString()})", null);
            // Written to the shared registration model before DoSignUp so the sign-up step sees
            // the chosen program.
            SessionContext.RegisterModel.ProgramId = programId;
            activity.DoSignUp();
        }

        void SetEventHandlers()
        {
            // Removing before adding keeps each handler attached once, even if this method runs
            // again.
            ivBack.Click -= LlBack_Click;
            btnBack.Click -= LlBack_Click;
            ivBack.Click += LlBack_Click;
            btnBack.Click += LlBack_Click;
        }
    }
}
