/*
 * Wraps ImageResizeCustomBinding for a target, handing the base zero for width and height.
 */
namespace FenveTro.Android.Bindings
{
    public class ProfResizeCustomBinding : ImageResizeCustomBinding
    {
        public ProfResizeCustomBinding(object target) : base(target, 0, 0)
        {
        }
    }
}
