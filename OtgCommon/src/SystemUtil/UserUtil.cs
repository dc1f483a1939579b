namespace OtgCommon.SystemUtil
{
    /// <summary>
    /// Utility interface for gathering use information
    /// </summary>
    public interface UserUtil
    {
        /// <summary>
        /// Get the current user's username. If domain user, will return:
        /// DOMAIN\username
        /// </summary>
        string GetCurrentUsername();

        /// <summary>
        /// Always returns a UPN, constructing one when the directory gives none.
        /// </summary>
        string GetUserUPN(string username);

        string GetUserUUID(string username);

    } // end of interface
}
