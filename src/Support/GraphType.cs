/*
 * Time ranges a graph can cover: monthly, quarterly, yearly, to date.
 */
namespace FenveTro.Android.Support
{
    public enum GraphType
    {
        Monthly,
        Quarterly,
        Yearly,
        ToDate,
    }
}
