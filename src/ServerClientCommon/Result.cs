namespace Pridelio.Licensing.ServerClientCommon
{
    /// <summary>
    /// Results wrap if a single action has succeeded or failed.
    /// </summary>
    public enum Result
    {
        /// <summary>
        /// Commands succeeded with the action but don't have available results.
        /// </summary>
        Success,

        /// <summary>
        /// The command failed.
        /// </summary>
        Fail,

        /// <summary>
        /// The server has no license to attain.
        /// </summary>
        OutOfLicenses,
        
        /// <summary>
        /// The client has attempted to aquire a license that the 
        /// server doesn't know of.
        /// </summary>
        NoSuchLicense
    }
}
