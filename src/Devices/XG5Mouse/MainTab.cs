namespace SyveTix.Devices.XG5Mouse
{
    /// <summary>The XG5 view's tabs.</summary>
    public enum MainTab
    {
        Controls,
        Performance,
        Lighting,
        Macros
    }
}
