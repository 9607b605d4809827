namespace SyveTix.ViewModels
{
    /// <summary>Where the update flow stands.</summary>
    public enum UpdateStage
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Ready,
        Failed
    }
}
