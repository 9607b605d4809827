namespace SyveTix.Models
{
    /// <summary>What one macro entry does: press a key, release it, or wait.</summary>
    public enum MacroActionKind
    {
        KeyPress,
        KeyRelease,
        Delay
    }
}
