/*
 * Shows the scorecard's explanation in a dialog-themed activity built entirely in code: a heading,
 * the fixed InfoText and an OK button that finishes the activity.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace FenveTro.Android.Views
{
    /// <summary>The scorecard's info popup: how points, rank, calories and consistency are counted. Closes on its button.</summary>
    [Activity(Label = "Scorecard info", Theme = "@style/CustomDialogTheme")]
    public class InfoPopupView : Activity
    {
        public const string InfoText =
            "POINTS: earned for each workout you complete (more with a heart rate monitor) and for weekly program goals; prizes unlock as your points grow.\n" +
            "RANK: your place among all members by points.\n" +
            "CALORIES: the calories burned in your logged workouts.\n" +
            "CONSISTENCY: the share of your program's scheduled workouts so far that you completed.";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Views stack top to bottom in the order they are added, so the heading comes first
            // and the button last.
            var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
            root.AddView(new TextView(this) { Text = "SCORECARD" });
            root.AddView(new TextView(this) { Text = InfoText });
            var close = new Button(this) { Text = "OK" };
            // No result is set before Finish, so a caller that started this activity for a result
            // gets Canceled.
            close.Click += (s, e) => Finish();
            root.AddView(close);
            SetContentView(root);
        }
    }
}
