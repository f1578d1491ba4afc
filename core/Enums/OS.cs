/*
 * The device operating system as stored in the Device table; 0 means unknown.
 */
namespace FenveTro.MVVM.Enums
{
    public enum OS
    {
        Unknown = 0,
        Android = 1,
        iOS = 2
    }
}
