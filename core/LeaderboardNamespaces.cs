// LeaderboardView imports these namespaces; it calls no member of them.
namespace FenveTro.MVVM.Enumerations
{
    internal static class EnumerationsNamespace { }
}

namespace FenveTro.MVVM.ViewAndViewModelAssociation
{
    internal static class ViewAndViewModelAssociationNamespace { }
}

namespace FenveTro.MVVM.ViewModels.Messages
{
    internal static class MessagesNamespace { }
}
