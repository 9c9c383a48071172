namespace PelraNex.Utility
{
    /// <summary>
    /// The stages of UpgradeWindow, in the order they are passed through.
    /// </summary>
    public enum UpgradeSteps
    {
        CheckDevice,
        DeviceDdetected,
        NoNeedUpgrade,
        Upgrade,
        End
    }
}
