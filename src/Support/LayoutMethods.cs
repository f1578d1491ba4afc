/*
 * Extension methods on Activity that hide or show the soft keyboard. Each resolves its target by
 * falling back from the passed view to the focused view, then the decor root view, then the
 * content view.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace FenveTro.Android.Support
{
    public static class LayoutMethods
    {
        /// <summary>
        /// Hiding needs only a window token. The first non-null token from the passed view, the
        /// focused view, the decor root or the content view is used, and if none is found nothing
        /// is hidden.
        /// </summary>
        public static void HideSoftInput(this Activity activity, View view = null)
        {
            var im = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
            IBinder token = null;
            if (view?.WindowToken != null)
            {
                token = view.WindowToken;
            }
            else if (activity?.CurrentFocus?.WindowToken != null)
            {
                token = activity.CurrentFocus.WindowToken;
            }
            else if (activity?.Window?.DecorView?.RootView?.WindowToken != null)
            {
                token = activity.Window.DecorView.RootView.WindowToken;
            }
            else
            {
                // The using block disposes the wrapper object returned for the content view once
                // its token has been read.
                using (var decorView = activity?.FindViewById(global::Android.Resource.Id.Content))
                {
                    if (decorView?.WindowToken != null)
                    {
                        token = decorView.WindowToken;
                    }
                }
            }


            if (token != null)
            {
                im.HideSoftInputFromWindow(token, 0);
            }
        }
        public static void ShowSoftInput(this Activity activity, View view = null)
        {
            var im = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
            // When no view is passed, the focused view or the window's root is used. The keyboard
            // is shown for that view once it accepts focus.
            if (view == null)
            {

                if (activity?.CurrentFocus != null)
                {
                    view = activity.CurrentFocus;
                }
                else if (activity?.Window?.DecorView?.RootView != null)
                {
                    view = activity?.Window?.DecorView?.RootView;
                }
                else
                {
                    using (var decorView = activity?.FindViewById(global::Android.Resource.Id.Content))
                    {
                        if (decorView != null)
                        {
                            view = decorView;
                        }
                    }
                }
            }
            if (view != null)
            {
                // RequestFocus returns false when the view cannot take focus, and then the
                // keyboard is not shown. Forced asks the keyboard to stay open until it is
                // explicitly hidden.
                if (view.RequestFocus())
                {
                    im.ShowSoftInput(view, ShowFlags.Forced);
                }
            }
        }
    }

}
