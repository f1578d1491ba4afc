// Stand-in runtime for Mono.Android's LayoutInflater (not Android API): builds views from the app's embedded layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
    internal sealed class XmlAttributes : IAttributeSet
    {
        public readonly List<KeyValuePair<string, string>> List;
        public XmlAttributes(XElement e) { List = e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value)).ToList(); }
        public int AttributeCount => List.Count;
        public string GetAttributeName(int index) => List[index].Key;
        public string GetAttributeValue(int index) => List[index].Value;
        /// <summary>
        /// The namespace argument is ignored and the first attribute with that local name is
        /// returned, whereas Android's AttributeSet matches the namespace as well.
        /// </summary>
        public string GetAttributeValue(string namespaceUri, string name) => List.FirstOrDefault(kv => kv.Key == name).Value;
    }

    internal static class Inflater
    {
        static readonly string[] shortNamespaces = { "Android.Widget.", "Android.Views.", "Android.Webkit." };
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static int assemblyCount;

        // onView is called for every view made, after its attributes are read (the binding inflater binds MvxBind there).
        public static View Inflate(Context context, int layoutId, ViewGroup root, bool attach, Action<View> onView)
        {
            var doc = ResourceTable.LayoutXml(layoutId);
            if (doc == null) throw new InflateException("Binary XML file: layout resource #0x" + layoutId.ToString("x") + " (" + (ResourceTable.Name(layoutId) ?? "?") + ") not found");
            var e = doc.Root;
            if (e.Name.LocalName == "merge")
            {
                if (root == null || !attach) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                foreach (var c in e.Elements()) Build(context, c, root, onView);
                return root;
            }
            var view = Create(context, e, root, onView);
            if (root != null && attach) { root.AddView(view); return root; }
            return view;
        }

        static void Build(Context context, XElement e, ViewGroup parent, Action<View> onView)
        {
            var tag = e.Name.LocalName;
            // A requestFocus tag is dropped here, whereas Android's inflater gives focus to the
            // enclosing view.
            if (tag == "requestFocus") return;
            if (tag == "include")
            {
                var id = ResourceTable.Resolve((string)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "layout"));
                var doc = ResourceTable.LayoutXml(id) ?? throw new InflateException("include: layout not found");
                if (doc.Root.Name.LocalName == "merge") { foreach (var c in doc.Root.Elements()) Build(context, c, parent, onView); return; }
                var merged = new XElement(doc.Root);
                foreach (var a in e.Attributes().Where(a => a.Name.LocalName != "layout" && !a.IsNamespaceDeclaration)) merged.SetAttributeValue(a.Name, a.Value);
                parent.AddView(Create(context, merged, parent, onView));
                return;
            }
            parent.AddView(Create(context, e, parent, onView));
        }

        static View Create(Context context, XElement e, ViewGroup parent, Action<View> onView)
        {
            var tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            var type = FindType(tag) ?? throw new InflateException("Binary XML file: Error inflating class " + tag);
            var attrs = new XmlAttributes(e);
            View view;
            try
            {
                var ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
                view = ctor != null ? (View)ctor.Invoke(new object[] { context, attrs }) : (View)Activator.CreateInstance(type, context);
            }
            catch (TargetInvocationException ex) { throw new InflateException("Binary XML file: Error inflating class " + tag + ": " + ex.InnerException?.Message, ex.InnerException); }
            view.SetContext(context);
            foreach (var kv in attrs.List) view.LayoutAttributes[kv.Key] = kv.Value;
            Apply(view, parent);
            onView?.Invoke(view);
            if (view is ViewGroup group) foreach (var c in e.Elements()) Build(context, c, group, onView);
            view.FinishInflate();
            return view;
        }

        static void Apply(View v, ViewGroup parent)
        {
            var a = v.LayoutAttributes;
            var m = v.Resources.DisplayMetrics;
            if (a.TryGetValue("id", out var id)) v.Id = ResourceTable.Resolve(id) is int i && i != 0 ? i : -1;
            if (a.TryGetValue("visibility", out var vis)) v.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            if (a.TryGetValue("enabled", out var en)) v.Enabled = en != "false";
            if (a.TryGetValue("tag", out var tag)) v.Tag = ResourceTable.ResolveText(tag);
            if (a.TryGetValue("clickable", out var cl)) v.Clickable = cl == "true";
            if (a.TryGetValue("focusable", out var fo)) v.Focusable = fo != "false";
            if (a.TryGetValue("background", out var bg))
            {
                var r = ResourceTable.Resolve(bg);
                if (r != 0) v.SetBackgroundResource(r);
                else if (bg.StartsWith("#")) v.SetBackgroundColor(new Android.Graphics.Color(ResourceTable.ParseColor(bg)));
            }
            if (a.TryGetValue("orientation", out var o) && v is LinearLayout ll) ll.Orientation = o == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
            v.ApplyAttributes(a);
            int Size(string key) => a.TryGetValue(key, out var s) ? (s == "match_parent" || s == "fill_parent" ? -1 : s == "wrap_content" ? -2 : (int)ResourceTable.Dimension(s, m)) : -2;
            var lp = parent != null ? parent.GenerateLayoutParams(Size("layout_width"), Size("layout_height")) : new ViewGroup.LayoutParams(Size("layout_width"), Size("layout_height"));
            if (lp is ViewGroup.MarginLayoutParams mp)
            {
                int D(string key) => a.TryGetValue(key, out var s) ? (int)ResourceTable.Dimension(s, m) : 0;
                int all = D("layout_margin");
                mp.SetMargins(D("layout_marginLeft") + D("layout_marginStart") + all, D("layout_marginTop") + all, D("layout_marginRight") + D("layout_marginEnd") + all, D("layout_marginBottom") + all);
            }
            if (lp is LinearLayout.LayoutParams llp && a.TryGetValue("layout_weight", out var w) && float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var wf)) llp.Weight = wf;
            if (lp is RelativeLayout.LayoutParams rlp)
                foreach (LayoutRules rule in Enum.GetValues(typeof(LayoutRules)))
                {
                    if (rule == LayoutRules.True) continue;
                    var key = "layout_" + char.ToLowerInvariant(rule.ToString()[0]) + rule.ToString().Substring(1);
                    if (!a.TryGetValue(key, out var rv)) continue;
                    if (rv == "true") rlp.AddRule(rule); else if (rv != "false") rlp.AddRule(rule, ResourceTable.Resolve(rv));
                }
            v.LayoutParameters = lp;
        }

        public static Type FindType(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            for (int pass = 0; pass < 2; pass++)
            {
                var all = AppDomain.CurrentDomain.GetAssemblies();
                if (pass == 1 || types.Count == 0 || all.Length != assemblyCount)
                {
                    assemblyCount = all.Length;
                    foreach (var asm in all)
                    {
                        if (asm.IsDynamic) continue;
                        Type[] ts;
                        try { ts = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { ts = ex.Types.Where(t => t != null).ToArray(); }
                        foreach (var t in ts) if (typeof(View).IsAssignableFrom(t) && !t.IsAbstract) types[t.FullName.Replace('+', '.').ToLowerInvariant()] = t;
                    }
                }
                // Names are compared case-insensitively here, whereas Android loads view classes
                // by their exact, case-sensitive name.
                var key = tag.ToLowerInvariant();
                if (!tag.Contains('.'))
                    foreach (var ns in shortNamespaces) if (types.TryGetValue(ns.ToLowerInvariant() + key, out var st)) return st;
                if (types.TryGetValue(key, out var t1)) return t1;
                var shortName = "." + key.Split('.').Last();
                var byShort = types.Where(kv => kv.Key.EndsWith(shortName)).Select(kv => kv.Value).Distinct().ToList();
                // A dotted tag whose full name is not found still resolves here when exactly one
                // view type has that last segment; Android only accepts the exact class name.
                if (tag.Contains('.') && byShort.Count == 1) return byShort[0];
            }
            return null;
        }
    }
}

namespace Android.Views
{
    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message) { }
        /// <summary>
        /// The inner exception is dropped here and never kept as the cause, unlike Android's
        /// InflateException, which keeps the throwable it is given.
        /// </summary>
        public InflateException(string message, System.Exception inner) : base(message) { }
    }
}
