/*
 * Chooses one of five rating diamond bitmaps. parameter says which diamond, 1–5, this view shows,
 * and value is the selected rating. The selected diamond uses the small bitmap and the rest use
 * the large one.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using Android.Graphics.Drawables;

namespace FenveTro.Android
{
    public class SummaryRateValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            global::Android.Graphics.Bitmap backgroundDrawable = null;

            try
            {
                var selected = (int)value;
                // Convert.ToInt32 takes the parameter as a string or a number, so "3" becomes 3.
                var index    = System.Convert.ToInt32(parameter);

                var drawables = new global::Android.Graphics.Bitmap[5];

                if (selected != index)
                {
                    drawables[0] = Session.Diamond1Large;
                    drawables[1] = Session.Diamond2Large;
                    drawables[2] = Session.Diamond3Large;
                    drawables[3] = Session.Diamond4Large;
                    drawables[4] = Session.Diamond5Large;
                }
                else
                {
                    drawables[0] = Session.Diamond1Small;
                    drawables[1] = Session.Diamond2Small;
                    drawables[2] = Session.Diamond3Small;
                    drawables[3] = Session.Diamond4Small;
                    drawables[4] = Session.Diamond5Small;
                }

                // Example: selected 3 with parameter 3 gives Diamond3Small, and with parameter 2
                // gives Diamond2Large. An index outside 1–5 or a non-int value throws, and the
                // catch leaves the result null.
                backgroundDrawable = drawables[index - 1];
            }
            catch(Exception e)
            {

            }
            

            return backgroundDrawable;
        }
    }
}
