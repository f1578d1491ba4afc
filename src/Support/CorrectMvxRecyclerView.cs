/*
 * Makes MvxRecyclerView lay its items out horizontally with a LinearLayoutManager. The attribute
 * constructors create a new MvxRecyclerAdapter and hand it to the four-argument constructor, which
 * builds an item template selector from the XML attributes and installs the adapter.
 */
using Android.Util;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.DroidX.RecyclerView.AttributeHelpers;
using AndroidX.RecyclerView.Widget;
using Android.Content;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.DroidX.RecyclerView.ItemTemplates;

namespace FenveTro.Android.Support
{
    public class CorrectMvxRecyclerView : MvxRecyclerView
    {
        /// <summary>
        /// Used when the runtime wraps an existing Java instance, so none of the layout or template
        /// setup runs.
        /// </summary>
        public CorrectMvxRecyclerView(System.IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        public CorrectMvxRecyclerView(Context context, IAttributeSet attrs) : this(context, attrs, 0, new MvxRecyclerAdapter())
        {
            ;
        }

        public CorrectMvxRecyclerView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs, defStyle, new MvxRecyclerAdapter())
        {
            ;
        }

        public CorrectMvxRecyclerView(Context context, IAttributeSet attrs, int defStyle, IMvxRecyclerAdapter adapter)
            : base(context, attrs, defStyle, adapter)
        {
            // With a null adapter, only the base constructor's setup applies and no layout manager
            // is set.
            if (adapter == null)
            {
                return;
            }

            var layoutManager = new LinearLayoutManager(context);
            layoutManager.Orientation = LinearLayoutManager.Horizontal;
            SetLayoutManager(layoutManager);

            int templateId = context.ReadListItemTemplateId(attrs);
            IMvxTemplateSelector itemTemplateSelector = MvxRecyclerViewAttributeExtensions.BuildItemTemplateSelector(context, attrs, templateId);

            adapter.ItemTemplateSelector = itemTemplateSelector;
            Adapter = adapter;
            // The template id is stored on the view only when the default selector type was built.
            if (itemTemplateSelector.GetType() == typeof(MvxDefaultTemplateSelector))
            {
                this.ItemTemplateId = templateId;
            }
        }
    }
}
