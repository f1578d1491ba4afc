/*
 * WebView whose HTML is set through a Text property, which loads the markup and then raises
 * HtmlContentChanged.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Webkit;

namespace FenveTro.Android.Support
{
    public class BindableWebView : WebView
    {
        string _text;

        public event EventHandler HtmlContentChanged;

        public BindableWebView(Context context, IAttributeSet attrs)
            : base(context, attrs) { }

        public string Text
        {
            get => _text;
            set
            {
                // Null or empty text is ignored, so the previous content stays loaded and no event
                // fires.
                if (string.IsNullOrEmpty(value))
                    return;

                _text = value;
                // WebView loads content asynchronously, so the event below can fire before the
                // page is rendered.
                LoadDataWithBaseURL("", _text, "text/html", "utf-8", null);

                UpdatedHtmlContent();
            }
        }

        void UpdatedHtmlContent()
        {
            HtmlContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
