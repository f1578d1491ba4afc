namespace FenveTro.Android.Bindings
{
    /// <summary>
    /// The image of an in-app product, shown over the subscription item placeholder.
    /// </summary>
    public class InAppImageResizeCustomBinding : ImageResizeCustomBinding
    {
        public InAppImageResizeCustomBinding(object target, int width, int height) : base(target, width, height)
        {
        }

        protected override string Placeholder => "placeholder_signupsubsriptionitem";
    }
}
