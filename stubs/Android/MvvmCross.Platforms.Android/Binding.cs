// Stand-in for MvvmCross.Platforms.Android.Binding (target bindings for Android views, binding context, binding inflate).
using System;
using System.Windows.Input;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using MvvmCross.Binding;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Binding.Bindings.Target;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.UI;

namespace MvvmCross.Platforms.Android.Binding.Target
{
    public abstract class MvxAndroidTargetBinding : MvxConvertingTargetBinding
    {
        protected MvxAndroidTargetBinding(object target) : base(target) { }
    }

    internal static class AndroidTargetBindings
    {
        public static void Register(IMvxTargetBindingFactoryRegistry r)
        {
            r.RegisterCustomBindingFactory<View>("Visible", v => new VisibilityBinding(v, false));
            r.RegisterCustomBindingFactory<View>("Hidden", v => new VisibilityBinding(v, true));
            r.RegisterCustomBindingFactory<View>("Visibility", v => new VisibilityBinding(v, false));
            r.RegisterCustomBindingFactory<View>("Click", v => new ClickBinding(v));
            r.RegisterCustomBindingFactory<CompoundButton>("Checked", v => new CheckedBinding(v));
            r.RegisterCustomBindingFactory<ImageView>("Bitmap", v => new ImageViewBitmapBinding(v));
            r.RegisterCustomBindingFactory<ImageView>("DrawableId", v => new ImageViewDrawableIdBinding(v));
            r.RegisterCustomBindingFactory<MvvmCross.Platforms.Android.Binding.Views.MvxSpinner>("SelectedItem", v => new SpinnerSelectedItemBinding(v));
        }
    }

    // bool, MvxVisibility or ViewStates -> View.Visibility (false/Collapsed -> Gone).
    internal sealed class VisibilityBinding : MvxAndroidTargetBinding
    {
        readonly bool inverted;
        public VisibilityBinding(View view, bool inverted) : base(view) { this.inverted = inverted; }
        public override Type TargetType => typeof(object);
        protected override void SetValueImpl(object target, object value)
        {
            ViewStates state;
            if (value is ViewStates vs) state = vs;
            else if (value is MvxVisibility mv) state = mv == MvxVisibility.Visible ? ViewStates.Visible : mv == MvxVisibility.Hidden ? ViewStates.Invisible : ViewStates.Gone;
            else state = (value is bool b ? b : value != null) ^ inverted ? ViewStates.Visible : ViewStates.Gone;
            ((View)target).Visibility = state;
        }
    }

    // As MvvmCross's view click binding: runs the command on Click and keeps Enabled in step with CanExecute.
    internal sealed class ClickBinding : MvxAndroidTargetBinding
    {
        ICommand command;
        public ClickBinding(View view) : base(view) { view.Click += OnClick; }
        public override Type TargetType => typeof(ICommand);
        void OnClick(object sender, EventArgs e) { var c = command; if (c != null && c.CanExecute(null)) c.Execute(null); }
        protected override void SetValueImpl(object target, object value)
        {
            if (command != null) command.CanExecuteChanged -= OnCanExecuteChanged;
            command = value as ICommand;
            if (command != null) command.CanExecuteChanged += OnCanExecuteChanged;
            OnCanExecuteChanged(null, EventArgs.Empty);
        }
        void OnCanExecuteChanged(object sender, EventArgs e) { if (Target is View v) v.Enabled = command == null || command.CanExecute(null); }
        protected override void Dispose(bool isDisposing)
        {
            if (Target is View v) v.Click -= OnClick;
            if (command != null) command.CanExecuteChanged -= OnCanExecuteChanged;
        }
    }

    internal sealed class ImageViewBitmapBinding : MvxAndroidTargetBinding
    {
        public ImageViewBitmapBinding(ImageView view) : base(view) { }
        public override Type TargetType => typeof(global::Android.Graphics.Bitmap);
        protected override void SetValueImpl(object target, object value) => ((ImageView)target).SetImageBitmap((global::Android.Graphics.Bitmap)value);
    }

    internal sealed class ImageViewDrawableIdBinding : MvxAndroidTargetBinding
    {
        public ImageViewDrawableIdBinding(ImageView view) : base(view) { }
        public override Type TargetType => typeof(int);
        protected override void SetValueImpl(object target, object value) => ((ImageView)target).SetImageResource(value is int id ? id : 0);
    }

    internal sealed class CheckedBinding : MvxAndroidTargetBinding
    {
        public CheckedBinding(CompoundButton view) : base(view) { }
        public override Type TargetType => typeof(bool);
        public override MvxBindingMode DefaultMode => MvxBindingMode.TwoWay;
        public override void SubscribeToEvents() { if (Target is CompoundButton c) c.CheckedChange += Changed; }
        void Changed(object sender, CompoundButton.CheckedChangeEventArgs e) => FireValueChanged(e.IsChecked);
        protected override void SetValueImpl(object target, object value) => ((CompoundButton)target).Checked = value is bool b && b;
        protected override void Dispose(bool isDisposing) { if (Target is CompoundButton c) c.CheckedChange -= Changed; }
    }
    // As MvvmCross's MvxSpinnerSelectedItemBinding: the bound item <-> the spinner's selection.
    internal sealed class SpinnerSelectedItemBinding : MvxAndroidTargetBinding
    {
        public SpinnerSelectedItemBinding(MvvmCross.Platforms.Android.Binding.Views.MvxSpinner view) : base(view) { }
        MvvmCross.Platforms.Android.Binding.Views.MvxSpinner Spinner => Target as MvvmCross.Platforms.Android.Binding.Views.MvxSpinner;
        public override Type TargetType => typeof(object);
        public override MvxBindingMode DefaultMode => MvxBindingMode.TwoWay;
        public override void SubscribeToEvents() { if (Spinner != null) Spinner.ItemSelected += Changed; }
        void Changed(object sender, AdapterView.ItemSelectedEventArgs e) => FireValueChanged(Spinner.Adapter?.GetRawItem(e.Position));
        protected override void SetValueImpl(object target, object value)
        {
            var s = (MvvmCross.Platforms.Android.Binding.Views.MvxSpinner)target;
            int i = 0;
            foreach (var item in s.ItemsSource ?? new object[0]) { if (Equals(item, value)) { if (s.SelectedItemPosition != i) s.SetSelection(i); return; } i++; }
        }
        protected override void Dispose(bool isDisposing) { if (Spinner != null) Spinner.ItemSelected -= Changed; }
    }
}

namespace MvvmCross.Platforms.Android.Binding.BindingContext
{
    public interface IMvxAndroidBindingContext : IMvxBindingContext
    {
        View BindingInflate(int resourceId, ViewGroup viewGroup);
        View BindingInflate(int resourceId, ViewGroup viewGroup, bool attachToRoot);
    }

    public class MvxAndroidBindingContext : MvxBindingContext, IMvxAndroidBindingContext
    {
        readonly Func<Context> context;
        public MvxAndroidBindingContext(Context context, object dataContext) : base(dataContext) { this.context = () => context; }
        internal MvxAndroidBindingContext(Func<Context> context, object dataContext) : base(dataContext) { this.context = context; }
        public virtual View BindingInflate(int resourceId, ViewGroup viewGroup) => BindingInflate(resourceId, viewGroup, viewGroup != null);
        /// <summary>
        /// Only the MvxBind layout attribute is bound here. MvvmCross's binding inflater also reads
        /// other attributes such as MvxLang, and in this stub those have no effect.
        /// </summary>
        public virtual View BindingInflate(int resourceId, ViewGroup viewGroup, bool attachToRoot)
            => Inflater.Inflate(context(), resourceId, viewGroup, attachToRoot, v => { if (v.LayoutAttributes.TryGetValue("MvxBind", out var text)) Bind(v, text); });
    }

    public static class MvxBindingContextOwnerExtensions
    {
        public static View BindingInflate(this IMvxBindingContextOwner owner, int resourceId, ViewGroup viewGroup)
            => ((IMvxAndroidBindingContext)owner.BindingContext).BindingInflate(resourceId, viewGroup);
        public static View BindingInflate(this IMvxBindingContextOwner owner, int resourceId, ViewGroup viewGroup, bool attachToRoot)
            => ((IMvxAndroidBindingContext)owner.BindingContext).BindingInflate(resourceId, viewGroup, attachToRoot);
    }
}

namespace MvvmCross.Platforms.Android.Binding.ResourceHelpers
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class ResourceHelpersNamespace { }
}
