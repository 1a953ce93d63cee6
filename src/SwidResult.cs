using System;

namespace Pridelio.Licensing
{
    /// <summary>
    /// Holds SWID data needed for client view. Not all data is avaible
    /// due to security matters.
    /// </summary>
    [Serializable]
    public class SwidResult
    {
        public string SWID;
        public int TotalLicenseCount;
        public int AvailableLicenseCount;
        public bool IsTrial;
        public string ExpireDate;

        /// <summary>
        /// -1 in the counts stands for "not set" until filled in.
        /// </summary>
        public SwidResult()
        {
            SWID = string.Empty;
            TotalLicenseCount = -1;
            AvailableLicenseCount = -1;
            IsTrial = false;
            ExpireDate = string.Empty;
        }
    }
}
