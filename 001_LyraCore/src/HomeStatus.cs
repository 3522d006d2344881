namespace Lyra.Core
{
    /// <summary>The outcome kinds of <see cref="DataHome.Check"/>.</summary>
    public enum HomeStatus
    {
        Ready,
        NeedsCreateConfirmation,
        DriveUnavailable,
        Refused
    }
}
