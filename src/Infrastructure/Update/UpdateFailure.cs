namespace SyveTix.Infrastructure.Update
{
    /// <summary>Why the last check, download or launch did not go through.</summary>
    public enum UpdateFailure
    {
        None,
        Network,
        BadManifest,
        HashMismatch,
        UntrustedSignature,
        WrongSigner,
        LaunchCancelled,
        Unknown
    }
}
