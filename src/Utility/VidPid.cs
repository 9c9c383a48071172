namespace PelraNex.Utility
{
    /// <summary>
    /// A device's USB vendor and product ID, each as four uppercase hex digits. The windows compare
    /// instances by reference, so every device is one of the instances that Common holds.
    /// </summary>
    public class VidPid
    {
        public string strVID { get; private set; }
        public string strPID { get; private set; }

        public VidPid(string vid, string pid)
        {
            strVID = vid;
            strPID = pid;
        }
    }
}
