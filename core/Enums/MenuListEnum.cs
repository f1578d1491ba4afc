namespace FenveTro.MVVM
{
    /// <summary>Rows of the side menu (CustomAdapter.SelectedMenu); the subscription screen sits under Settings.</summary>
    public enum MenuListEnum
    {
        DASHBOARD = 0,
        SUBSCRIPTION = 8
    }
}
