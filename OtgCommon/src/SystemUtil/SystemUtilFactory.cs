namespace OtgCommon.SystemUtil
{
    /// <summary>
    /// The abstract factory interface for OTGConfigEdit to get the OS specific utility implement.
    /// </summary>
    public interface SystemUtilFactory
    {
        UserUtil GetUserUtil();

        NetworkUtil GetNetworkUtil();
    }
}
