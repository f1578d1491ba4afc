/*
 * Holds a measurements menu row, applies the shared font to its text view when there is one, and
 * sets the row label through Update.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using FenveTro.MVVM.Models;
using System;

namespace FenveTro.Android.Adapters
{
    public class MeasurementsMenuViewHolder : Java.Lang.Object
    {
        public ImageView ImageView { get; private set; }
        public TextView TextView { get; private set; }
        public MeasurementsMenuViewHolder(TextView textView, ImageView textView2)
        {
            TextView = textView;
            ImageView = textView2;
            if (textView != null)
            {
                TextView.SetTypeface(Session.FontDcc, TypefaceStyle.Normal);
            }

        }

        public void Update(string name, int imageId)
        {
            // Any exception from setting the text, such as one from a null TextView, is written to
            // the console instead of being thrown to the caller.
            try
            {
                TextView.Text = name;
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }
    }
}
