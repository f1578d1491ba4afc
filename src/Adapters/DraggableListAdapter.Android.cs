/*
 * Backs a drag-to-reorder Android list in one of two modes chosen at construction: a week program
 * of ProgramListVideoModel rows grouped by Day, or a list of TagResult categories with on/off
 * checkboxes. GetView builds rows from Items, which the constructor sorts and SwapItems replaces
 * wholesale after each move. Category checkboxes write IsActive straight into the bound TagResult
 * and report analytics through the supplied callback, using labels picked per list kind. In
 * program mode each swap also regroups the week by day and starts a background save whose result
 * is published through the MvvmCross messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.ViewModels;
using static Android.Widget.CompoundButton;
using FenveTro.MVVM.Enums;
using MvvmCross.Plugin.Messenger;
using MvvmCross;
using FenveTro.MVVM.Messages;
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace FenveTro.Android.Adapters
{
    public class DraggableListAdapter : global::Android.Widget.BaseAdapter, IDraggableListAdapter
    {
        /// <summary>
        /// Analytics labels. These defaults stay in force for MyProgram and any kind not listed in
        /// the constructor's switch, which overrides them for Workout, Nutrition and DDPTV.
        /// </summary>
        private readonly string textCategoryTurnOn="EditCategoryTurnOn";
        private readonly string textCategoryTurnOff="EditCategoryTurnOff";
        private readonly string textEditCategoryReorder="EditCategoryReorder";
        private readonly Activity context;
        /// <summary>
        /// Invoked with an event label and a value: an item name for checkbox clicks, or "from &gt;
        /// to" for reorders.
        /// </summary>
        private readonly Action<string,string> OnAnalyticsEvent;
        private readonly UserTagOrderFor userTagOrderFor;

        public IEnumerable<MvxViewModel> Items { get; set; }
        /// <summary>
        /// Holds int.MinValue until the first swap, then the index the moved item landed on.
        /// </summary>
        public int mMobileCellPosition { get; set; }
        /// <summary>
        /// These two flags coalesce saves: a swap arriving while a save runs only sets savePending,
        /// and the running SaveWeek loops once more instead of starting a second save.
        /// </summary>
        private bool isSaving;
        private bool savePending;

        public DraggableListAdapter(Activity context, IEnumerable<MvxViewModel> items, UserTagOrderFor userTagOrderFor,Action<string,string> OnAnalyticsEvent)
        {
            this.OnAnalyticsEvent=OnAnalyticsEvent;
            this.context = context;
            this.userTagOrderFor = userTagOrderFor;

            if (userTagOrderFor==UserTagOrderFor.MyProgram)
            {
                // Program rows are ordered by day first, then by position within the day. Every
                // item must be of the cast type, or the cast fails.
                Items = items.Cast<ProgramListVideoModel>().OrderBy(x => x.Day).ThenBy(x => x.Ordinal).ToList();
            }
            else
            {
                Items = items.Cast<TagResult>().OrderBy(x => x.Ordinal).ToList();
            }
            mMobileCellPosition = int.MinValue;
            switch (userTagOrderFor)
            {
                default:
                    break;
                case UserTagOrderFor.Workout:
                    textEditCategoryReorder="EditWorkoutCategoryReorder";
                    textCategoryTurnOn="EditWorkoutCategoryTurnOn";
                    textCategoryTurnOff="EditWorkoutCategoryTurnOff";
                    break;
                case UserTagOrderFor.Nutrition:
                    textEditCategoryReorder="EditNutritionsCategoryReorder";
                    textCategoryTurnOn="EditNutritionsCategoryTurnOn";
                    textCategoryTurnOff="EditNutritionsCategoryTurnOff";
                    break;
                case UserTagOrderFor.DDPTV:
                    textEditCategoryReorder="EditDDPTVCategoryReorder";
                    textCategoryTurnOn="EditDDPTVCategoryTurnOn";
                    textCategoryTurnOff="EditDDPTVCategoryTurnOff";
                    break;
            }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            if (userTagOrderFor == UserTagOrderFor.MyProgram)
            {
                // The string is returned as the row's Java object; positions follow the sorted
                // order of Items.
                return Items.Cast<ProgramListVideoModel>().ToList()[position].VideoName;
            }
            return Items.Cast<TagResult>().ToList()[position].FormattedName;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View currentItemView;

            if (userTagOrderFor == UserTagOrderFor.MyProgram)
            {
                MyProgramListViewHolder holder;
                if (convertView == null)
                {
                    // A new row gets a holder stored in its Tag, so a recycled row can skip
                    // inflation and lookups.
                    currentItemView = context.LayoutInflater.Inflate(Resource.Layout.item_video_reorder_list, parent, false);
                    holder = new MyProgramListViewHolder(currentItemView);
                    currentItemView.Tag = holder;
                }
                else
                {
                    currentItemView = convertView;
                    holder = (MyProgramListViewHolder)currentItemView.Tag;
                }

                var value = Items.Cast<ProgramListVideoModel>().ToList()[position];
                holder.Update(value);
            }
            else
            {
                CategoryListViewHolder holder;
                CheckBox check;
                if (convertView == null)
                {
                    currentItemView = context.LayoutInflater.Inflate(Resource.Layout.items_workouts_categories_reorder, parent, false);
                    check = currentItemView.FindViewById<CheckBox>(Resource.Id.myProgramListCheckBox);
                    holder = new CategoryListViewHolder(
                        currentItemView.FindViewById<TextView>(Resource.Id.myCategoryItemsPreferenceTextView),
                        check, null, null);
                    // The row position is kept on the checkbox so the shared handlers can find
                    // their item. It is rewritten when a row is reused, because a recycled
                    // checkbox still carries its old position.
                    check.Tag = position;
                    currentItemView.Tag = holder;
                }
                else
                {
                    currentItemView = convertView;
                    check = currentItemView.FindViewById<CheckBox>(Resource.Id.myProgramListCheckBox);
                    check.Tag = position;
                    holder = (CategoryListViewHolder)currentItemView.Tag;
                }

                string text="";
                bool isActive=false;
                var result = Items.Cast<TagResult>().ToList()[position];
                // Binding a category row writes its display index back into Ordinal, so ordinals
                // follow on-screen order once rows are drawn.
                result.Ordinal = position;
                text=result.FormattedName;
                isActive=result.IsActive;
                holder.Update(text,isActive);
                // Unsubscribing first keeps a recycled checkbox from gaining a second handler each
                // time it is rebound.
                check.CheckedChange-=Check_CheckedChange;
                check.CheckedChange+=Check_CheckedChange;
                check.Click -= Check_Click;
                check.Click+=Check_Click;
            }
            // A reused row might still be hidden or offset; this resets it to a plain visible
            // state.
            currentItemView.Visibility = ViewStates.Visible;
            currentItemView.TranslationY = 0;
            return currentItemView;
        }

        private void Check_Click(object sender, EventArgs e)
        {
            if (userTagOrderFor==UserTagOrderFor.MyProgram)
            {
                return;
            }
                var check = (CheckBox)sender;
                int pos = (int)check.Tag;
                var value = Items.Cast<TagResult>().ToList()[pos].Name;
                // The label is chosen from the checkbox's Checked state, and the value is the
                // item's Name rather than its FormattedName.
                OnAnalyticsEvent?.Invoke(check.Checked?textCategoryTurnOn:textCategoryTurnOff,value);
        }


        private void Check_CheckedChange(object sender, CheckedChangeEventArgs e)
        {
            if (userTagOrderFor==UserTagOrderFor.MyProgram)
            {
                return;
            }
            var x = (CheckBox)sender;
            int pos =(int)x.Tag;
            var data = Items.Cast<TagResult>().ToList()[pos];
            // Writes the new state straight into the shared model object, with no save here.
            data.IsActive=e.IsChecked;
        }

        public override int Count
        {
            get
            {
                return Items.Count();
            }
        }

        public void SwapItems(int from, int to)
        {
            // Both item types are handled through their common ViewModelWithOrdinal base, so the
            // swap logic is shared.
            var list = Items.Cast<ViewModelWithOrdinal>().ToList();
            string fromStr="", toStr="";
            if (userTagOrderFor == UserTagOrderFor.MyProgram)
            {
                fromStr = Items.Cast<ProgramListVideoModel>().ToList()[from].VideoName;
                toStr = Items.Cast<ProgramListVideoModel>().ToList()[to].VideoName;
            }
            else
            {
                fromStr = Items.Cast<TagResult>().ToList()[from].Name;
                toStr = Items.Cast<TagResult>().ToList()[to].Name;
            }
            OnAnalyticsEvent?.Invoke(textEditCategoryReorder, $"{fromStr} > {toStr}");
            var item = list[from];
            var fromOrdinal = list[from].Ordinal;
            var toOrdinal = list[to].Ordinal;
            // When ordinals differ they are exchanged. When equal, list indexes are used instead,
            // so swapping from=2 to=3 with both ordinals 0 gives ordinals 3 and 2, keeping the two
            // distinct.
            if (fromOrdinal != toOrdinal)
            {
                list[from].Ordinal = list[to].Ordinal;
                list[to].Ordinal = fromOrdinal;
            }
            else {
                list[from].Ordinal = to;
                list[to].Ordinal = from;
            }

            // After this, list[to] holds the item that was dragged and list[from] holds the one it
            // displaced.
            list[from] = list[to];
            list[to] = item;
            mMobileCellPosition = to;

            string dayOffText = context.GetString(Resource.String.dayoff);

            if (userTagOrderFor == UserTagOrderFor.MyProgram)
            {
                List<ProgramListVideoModel> newMyProgram = new List<ProgramListVideoModel>();
                var toItem = (ProgramListVideoModel)list[to];
                var fromItem = (ProgramListVideoModel)list[from];
                // toItem is the dragged item. If it is the only entry on its day, a day-off
                // placeholder is added so that day does not go empty once the item moves away.
                var closestHaveDay = list.Cast<ProgramListVideoModel>().Where(x => x.Day == toItem.Day);
                if (closestHaveDay.Count() == 1)
                {
                    list.Add(new ProgramListVideoModel
                    {
                        Day = toItem.Day,
                        Id = 0,
                        WeekId = toItem.WeekId,
                        VideoName = dayOffText,
                        IsCompleted = -1,
                        ProgramCreatedOn = DateTime.Now,
                        WeekNumber = toItem.WeekNumber,
                        IsSaved = true
                    });
                }
                // The dragged item takes the day of the item it swapped with. The displaced item
                // keeps its own day.
                toItem.Day = fromItem.Day;

                // Rebuilds the week for days 0 through 6 only; items with any other Day value are
                // left out of the new list.
                for (int i = 0; i < 7; i++)
                {
                    int j =  0;
                    var closestDays = list.Cast<ProgramListVideoModel>().Where(x => x.Day == i).ToList();
                    var closestDayOff = closestDays.Where(x => x.VideoName.Equals(dayOffText)).FirstOrDefault();
                    // At most one day-off placeholder per day is dropped, and only when the day
                    // has other entries. A day whose sole entry is the placeholder keeps it.
                    if (closestDayOff != null && closestDays.Count > 1)
                    {
                        closestDays.Remove(closestDayOff);
                    }
                    for (int k = 0; k < closestDays.Count(); k++)
                    {
                        // Ordinals restart at 0 inside each day, following list order. For
                        // example, three items on day 2 get 0, 1 and 2.
                        closestDays[k].Ordinal = j;
                        j++;
                    }
                    newMyProgram.AddRange(closestDays);
                }
                Items = newMyProgram;
            }
            else
            {
                Items = list;
            }

            NotifyDataSetChanged();
            if (userTagOrderFor == UserTagOrderFor.MyProgram)
            {
                // Only program mode persists on each swap; category changes are left in the
                // models.
                SaveWeek();
            }
        }

        private async void SaveWeek()
        {
            // async void, so callers do not wait on it. A call made during a save only marks it
            // pending.
            if (isSaving)
            {
                savePending = true;
                return;
            }
            isSaving = true;
            try
            {
            do
            {
            savePending = false;
            // Each pass snapshots the current Items, so a rerun saves the latest order rather than
            // the one present when the first save began.
            var list = Items.Cast<ProgramListVideoModel>().ToList();
            WorkoutsWeekPopupViewModel popupWeekViewModel = new WorkoutsWeekPopupViewModel
            {
                WeekId = list[0].WeekId,
                ProgramModel = new ProgramListWeekModel()
            };
            popupWeekViewModel.ProgramModel.ProgramVideos = new System.Collections.ObjectModel.ObservableCollection<ProgramListVideoModel>();

            foreach (var item in list)
            {
                popupWeekViewModel.ProgramModel.ProgramVideos.Add(item);
            }

            await Task.Run(() =>
            {
                // SaveCore runs on a worker thread, and its response is published in a
                // ProcessCalendarDragDropMessage from that same thread.
                var response = popupWeekViewModel.SaveCore();
                Mvx.IoCProvider.Resolve<IMvxMessenger>()
                    .Publish<ProcessCalendarDragDropMessage>(new ProcessCalendarDragDropMessage(this, response));
            });
            } while (savePending);
            }
            finally
            {
                // Runs even if saving throws, so later swaps can start a new save.
                isSaving = false;
            }
        }
    }
}
