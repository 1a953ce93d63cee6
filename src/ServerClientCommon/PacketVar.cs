namespace Pridelio.Licensing.ServerClientCommon
{
    /// <summary>
    /// Used by the host to identify the variable name being transmitted.  The client will 
    /// be aware of the variable name, but if there is a need for the host to transmit
    /// the variable name, it is available.
    /// </summary>
    internal enum PacketVar : int
    {
        /// <summary>
        /// Values are set explicitly so host and client agree; renumbering breaks ends built
        /// separately.
        /// </summary>
        Command = 0,
        SWID = 1,
        SWIDs = 2,
        Result = 3,
        License = 4,
        Tag = 5,
    }
}
