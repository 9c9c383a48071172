namespace PelraNex.Utility
{
    /// <summary>
    /// Which kind of device a check looks for: a HyperPolling receiver or a mouse.
    /// </summary>
    public enum CheckType
    {
        Dongle,
        Mouse
    }
}
