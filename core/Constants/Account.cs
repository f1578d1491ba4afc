namespace FenveTro.MVVM.Constants
{
    public static partial class Defaults
    {
        // RegisterModel.ReferralId before a source is chosen.
        public const int UnknownReferralId = -1;
        // The longer side of a profile picture taken with the camera (the gallery's thumbnail is as large).
        public const int ProfilePicturePixels = 512;
    }

    /// <summary>Message.What of the purchasing service's status messages: 1 a purchase ended, 2 a restore ended (reload).</summary>
    public enum HandlerMessages
    {
        CloseDialogOnRegisterForm = 1,
        CloseDialogOnSubscription = 1,
        CloseDialogOnAccount = 2
    }
}
