// ProgressPicsView imports FenveTro.MVVM.Controllers but uses nothing from it; this holder only lets the import resolve.
namespace FenveTro.MVVM.Controllers { internal static class NamespaceHolder { } }
