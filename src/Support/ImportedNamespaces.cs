// MeasureView imports FenveTro.Android.Design and ProgressPicsView FenveTro.Android.CustomClasses but use nothing
// from them; these empty holders only let those imports resolve.
namespace FenveTro.Android.Design { internal static class NamespaceHolder { } }
namespace FenveTro.Android.CustomClasses { internal static class NamespaceHolder { } }
