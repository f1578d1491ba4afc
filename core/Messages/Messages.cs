using FenveTro.MVVM.Models;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.MVVM.Messages
{
    // Content the user's role may not open (UserRoleType set), or a refresh of the list (empty).
    public class AlertMessage : MvxMessage
    {
        public AlertMessage(object sender, string userRoleType = null) : base(sender) { UserRoleType = userRoleType; }
        public string UserRoleType { get; }
    }

    // Asks open screens to close; 2: the session ended.
    public class CloseSessionMessage : MvxMessage
    {
        public CloseSessionMessage(object sender, int userRoleType) : base(sender) { UserRoleType = userRoleType; }
        public int UserRoleType { get; }
    }

    public class ErrorOccuredMessage : MvxMessage
    {
        public ErrorOccuredMessage(object sender, bool isOpen = false) : base(sender) { IsOpen = isOpen; }
        public bool IsOpen { get; }
    }

    public class DetailOpenedMessage : MvxMessage
    {
        public DetailOpenedMessage(object sender, bool isOpened) : base(sender) { IsOpened = isOpened; }
        public bool IsOpened { get; }
        public bool IsOpen => IsOpened;
    }

    // Opens the "add to my program" pop-up for a workout.
    public class ShowMyProgramPopupMessage : MvxMessage
    {
        public ShowMyProgramPopupMessage(object sender, VideoResult selectedWorkout) : base(sender) { SelectedWorkout = selectedWorkout; }
        public VideoResult SelectedWorkout { get; }
    }

    public class DismissMyProgramPopupMessage : MvxMessage
    {
        public DismissMyProgramPopupMessage(object sender) : base(sender) { }
    }

    public class SaveWeeksMyProgramPopupMessage : MvxMessage
    {
        public SaveWeeksMyProgramPopupMessage(object sender) : base(sender) { }
    }

    // A message picked in the messages list (also sent again before it is deleted).
    public class ItemSelectedMessage : MvxMessage
    {
        public ItemSelectedMessage(object sender, MessageModel videoToAdd) : base(sender) { VideoToAdd = videoToAdd; }
        public MessageModel VideoToAdd { get; }
    }

    // A subscription product chosen on the sign-up's subscription step.
    public class BuyProductMessage : MvxMessage
    {
        public BuyProductMessage(object sender, FetchedProduct productToBuy) : base(sender) { ProductToBuy = productToBuy; }
        public FetchedProduct ProductToBuy { get; }
    }
}
