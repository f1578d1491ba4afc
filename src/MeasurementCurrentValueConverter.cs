/*
 * Formats the current reading of one measurement type as text, where the binding parameter holds
 * the type id and value holds a measurement model. The id decides which model is expected: 22–30
 * body, 6–21 plus 32 and 33 pain, 2–3 blood pressure, 4–5 blood sugar, 1 A1C. A null value, a
 * model of another type, or an id in none of these ranges such as 31 yields the empty string.
 */
using System;
using MvvmCross.Converters;
using System.Globalization;
using FenveTro.MVVM.Models;
using Android.Widget;
using FenveTro.MVVM.ViewModels;
using System.Linq;

namespace FenveTro.Android
{
    public class MeasurementCurrentValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal a;
            string s = "";

            // parameter must be non-null, and it is parsed with the current culture into a
            // decimal, so fractional ids get through.
            if (value != null && decimal.TryParse(parameter.ToString(), out a))
            {
                if (a > 21 && a < 31)
                {
                    var body = value as BodyMeasurementsModel;
                    
                    if (body != null)
                    {
                        var selected = body.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == a);
                        if (selected != null)
                        {
                            // A body reading of zero counts as not entered and shows nothing, as
                            // does a missing type. Otherwise the unit follows: " ''" when not
                            // metric, " cm" when metric.
                            if (selected.Measurement.CurrentValue != 0)
                            {
                                s = selected.Measurement.CurrentValue.ToString();
                            }
                            else
                            {
                                return "";
                            }
                        }
                        else
                        {
                            return "";
                        }

                        if (!body.IsMetric)
                        {
                            s += " ''";
                        }
                        else
                        {
                            s += " cm";
                        }
                    }
                }
                else if ((a > 5 && a < 22) || a == 32 || a == 33)
                {
                    var pain = value as PainMeasurementModel;
                    if (pain != null)
                    {
                        var selected = pain.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == a);
                        if (selected != null)
                        {
                            s = selected.Measurement.CurrentValue.ToString();
                        }
                        else
                        {
                            // Pain and blood readings fall back to "0" when the type is absent,
                            // unlike body readings.
                            s = "0";
                        }
                    }
                }
                else if (a > 1 && a < 4)
                {
                    var bp = value as BloodPressureMeasurementsModel;
                    if (bp != null)
                    {
                        // Only a fractional id strictly between 2 and 3, such as 2.5, reaches
                        // here, showing systolic over diastolic, for example "120 / 80". The text
                        // stays empty if either reading is missing, while ids 2 and 3 show one
                        // reading each.
                        if (a > 2 && a < 3)
                        {
                            var systol = bp.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == 2);
                            var diastol = bp.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == 3);

                            if (systol != null && diastol != null)
                            {
                                s = systol.Measurement.CurrentValue.ToString() + " / " + diastol.Measurement.CurrentValue.ToString();
                            }
                        }
                        else
                        {
                            var value1 = bp.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == a);
                            if (value1 != null)
                            {
                                s = value1.Measurement.CurrentValue.ToString();
                            }
                            else
                            {
                                s = "0";
                            }
                        }
                    }
                }
                else if (a > 3 && a < 6)
                {
                    var bsl = value as BloodSugarMeasurementModel;
                    if (bsl != null)
                    {
                        var value1 = bsl.Measurements.FirstOrDefault(x => x.Measurement.MeasurementTypeId == a);

                        if (value1 != null)
                        {
                            s = value1.Measurement.CurrentValue.ToString();
                        }
                        else
                        {
                            s = "0";
                        }
                    }
                    
                }
                else if (a == 1)
                {
                    // A non-null value that is not an A1C model still shows "0%".
                    var A1C = value as A1CMeasurementModel;
                    if (A1C != null)
                    {
                        s = A1C.Measurement.CurrentValue.ToString() + "%" ;                        
                    }
                    else
                    {
                        s = "0%";
                    }
                }
            }

            return s;
        }
    }
}
