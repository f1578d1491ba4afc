namespace FenveTro.Android.Support
{
    public static class Constants
    {
    }
}
