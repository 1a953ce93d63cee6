/// <summary>
/// Constants used all throught the Server to Client communication.
/// </summary>


namespace Pridelio.Licensing.ServerClientCommon
{
    /// <summary>
    /// All four markers must differ from each other and from any text inside a SWID. Otherwise,
    /// splitting a joined string on one of them cuts the fields wrongly.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// string used as a separator between SWID's when transmitting in a string format
        /// </summary>
        public const char SwidStringSeparator = '|';

        /// <summary>
        /// string used as a separator between SWID's and total licenses when 
        /// transmitting in a string format
        /// </summary>
        public const char SwidLicenseCountSeparator = '=';

        /// <summary>
        /// string used as a separator between SWID and total available licenses when
        /// transmitting in a string format
        /// </summary>
        public const char SwidLicenseAvailCountSeparator = '/';

        /// <summary>
        /// string literal used to identify a trial SWID.
        /// </summary>
        public const string SwidTrialIdentifier = "[T#]";
    }
}
