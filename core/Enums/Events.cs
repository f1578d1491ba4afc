namespace FenveTro.MVVM.Enums
{
    // Messages to the full-screen player's handler; CLOSE is the 1 the other details screens send.
    public enum Events
    {
        CLOSE = 1
    }
}
