// Stand-in for Mono.Android (Android.Widget text and button views, Android.Text event args): text is kept and the text events are raised.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";
        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public virtual string Text
        {
            get => text;
            set
            {
                value = value ?? "";
                var old = text;
                BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(old, 0, old.Length, value.Length));
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs(value, 0, old.Length, value.Length));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Editable(value)));
            }
        }
        public void SetText(string value, BufferType type) => Text = value;
        public Java.Lang.ICharSequence TextFormatted { get => new SpannedString(text); set => Text = value?.ToString(); }
        /// <summary>
        /// Append goes through the Text setter, so the text events report the whole text as
        /// replaced from 0, where Android's editable append reports only the added characters at
        /// the old end.
        /// </summary>
        public void Append(string value) => Text = text + value;
        public virtual string Hint { get; set; }
        public Typeface Typeface { get; private set; }
        public PaintFlags PaintFlags { get; set; } = PaintFlags.AntiAlias;
        public void SetShadowLayer(float radius, float dx, float dy, Color color) { }
        public TypefaceStyle TypefaceStyle { get; private set; }
        public virtual void SetTypeface(Typeface tf, TypefaceStyle style) { Typeface = tf; TypefaceStyle = style; }
        public void SetTypeface(Typeface tf) => SetTypeface(tf, TypefaceStyle.Normal);
        public Color CurrentTextColor { get; private set; } = Color.Black;
        public void SetTextColor(Color color) => CurrentTextColor = color;
        public Color CurrentHintTextColor { get; private set; } = Color.Gray;
        public void SetHintTextColor(Color color) => CurrentHintTextColor = color;
        public float TextSize { get; set; } = 14f;
        /// <summary>
        /// The unit is ignored and the size is kept as given, while Android converts it to pixels,
        /// which TextSize then returns.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
        public GravityFlags Gravity { get; set; }
        public InputTypes InputType { get; set; }
        public ImeAction ImeOptions { get; set; }
        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }
        internal void Select(int start, int end) { SelectionStart = start; SelectionEnd = end; }
        /// <summary>
        /// This setter and the ones after it keep nothing and change nothing, unlike Android, where
        /// they shape line layout and compound drawables.
        /// </summary>
        public void SetMaxLines(int maxLines) { }
        public void SetLines(int lines) { }
        public void SetSingleLine(bool singleLine) { }
        public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom) { }
        public void SetCompoundDrawablesWithIntrinsicBounds(Android.Graphics.Drawables.Drawable left, Android.Graphics.Drawables.Drawable top, Android.Graphics.Drawables.Drawable right, Android.Graphics.Drawables.Drawable bottom) { }

        public virtual IInputConnection OnCreateInputConnection(EditorInfo outAttrs) => new InputConnection();

        /// <summary>
        /// Only EditorAction is raised; unlike Android, no default step follows when nothing
        /// handles it, such as moving focus for Next or closing the keyboard for Done.
        /// </summary>
        public bool OnEditorAction(ImeAction action)
        {
            var e = new EditorActionEventArgs(false, action, null);
            EditorAction?.Invoke(this, e);
            return e.Handled;
        }

        internal override void ApplyAttributes(IDictionary<string, string> a)
        {
            if (a.TryGetValue("text", out var t)) text = ResourceTable.ResolveText(t);
            if (a.TryGetValue("hint", out var h)) Hint = ResourceTable.ResolveText(h);
            // android:imeOptions="actionDone": the action the keyboard's action key sends.
            if (a.TryGetValue("imeOptions", out var ime) && ime.StartsWith("action") && Enum.TryParse(ime.Substring(6), out ImeAction action)) ImeOptions = action;
        }
        internal override string DumpText => Text;

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public void SetSelection(int index) => Select(index, index);
        public void SetSelection(int start, int stop) => Select(start, stop);
        public void SelectAll() => Select(0, Text.Length);
        internal override void OnFocusChanged(bool gained) { if (gained) InputMethodManager.KeyboardShown = true; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public virtual bool Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public void Toggle() => Checked = !Checked;
        /// <summary>
        /// A disabled button returns false without toggling, while Android's PerformClick toggles
        /// regardless of Enabled and returns whether a click listener handled it.
        /// </summary>
        public override bool PerformClick()
        {
            if (!Enabled) return false;
            Toggle();
            base.PerformClick();
            return true;
        }
        internal override void ApplyAttributes(IDictionary<string, string> a)
        {
            base.ApplyAttributes(a);
            if (a.TryGetValue("checked", out var c)) isChecked = c == "true";
        }
        internal override bool DumpChecked => Checked;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// The base PerformClick is not called, unlike Android, where a radio button's click also
        /// reaches its click listener; an already checked button stays checked, as on Android.
        /// </summary>
        public override bool PerformClick() { if (!Enabled) return false; Checked = true; return true; }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
        public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context) : base(context) { }
        public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4, TextVariationEmailAddress = 32,
        TextVariationPassword = 128, TextVariationVisiblePassword = 144, NumberFlagDecimal = 8192, TextFlagCapSentences = 16384, TextFlagNoSuggestions = 524288
    }

    public interface IEditable { int Length(); }
    public interface ISpanned : Java.Lang.ICharSequence { }
    public class EditableFactory : Java.Lang.Object { }

    internal sealed class SpannedString : Java.Lang.Object, ISpanned
    {
        readonly string text;
        public SpannedString(string text) { this.text = text ?? ""; }
        public override string ToString() => text;
    }

    internal sealed class Editable : IEditable
    {
        readonly string text;
        public Editable(string text) { this.text = text; }
        public int Length() => text.Length;
        public override string ToString() => text;
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount) { Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount; }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
        public IEditable Editable { get; }
    }
}

namespace Android.Views
{
    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }
}

namespace Android.Text.Method
{
    // The app only names this namespace in a using; a type is needed for it to exist.
    internal static class TextMethodNamespace { }
}
