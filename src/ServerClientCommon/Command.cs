namespace Pridelio.Licensing.ServerClientCommon
{
    /// <summary>
    /// Holds all the commads that the server/client comunication 
    /// can have.
    /// </summary>
    public enum Command
    {
        /// <summary>
        /// The user wants to aquire a license from the server.
        /// </summary>
        Aquire,
        /// <summary>
        /// The user wants to release a license to the server.
        /// </summary>
        Release,
        /// <summary>
        /// The server lists all supported upon the server hard. Only Soft version are
        /// supported for all clients.
        /// </summary>
        ListSWIDs,
        /// <summary>
        /// A client can ask for the number of licenses remaining for
        /// aquireing to ensure there's a license before attempting to
        /// aquire one.
        /// Pre-testing for license.
        /// </summary>
        QueryLicenseCount,
        /// <summary>
        /// The client wants to release all the licenses it holds.
        /// Generally, this is done when a client is shuting down an ensure
        /// that all aquired licenses are returned back to the pool
        /// </summary>
        ReleaseAll
    }
}
