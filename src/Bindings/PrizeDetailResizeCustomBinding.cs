/*
 * Binds an image target through ImageResizeCustomBinding, giving the base zero width and height.
 */
namespace FenveTro.Android.Bindings
{
    public class PrizeDetailResizeCustomBinding : ImageResizeCustomBinding
    {
        public PrizeDetailResizeCustomBinding(object target) : base(target, 0, 0)
        {
        }
    }
}
