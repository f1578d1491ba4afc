/*
 * Passes its target to ImageResizeCustomBinding with width and height both zero; nothing is
 * overridden.
 */
namespace FenveTro.Android.Bindings
{
    public class PrizeResizeCustomBinding : ImageResizeCustomBinding
    {
        public PrizeResizeCustomBinding(object target) : base(target, 0, 0)
        {
        }
    }
}
