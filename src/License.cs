/*
 * Serializable record of one license's terms. LicenseHelper fills it from license XML,
 * ClientExtension deserializes it from packets, and ToString gives a text dump for logging.
 */
using System;
using System.Globalization;

namespace Pridelio.Licensing
{
    /// <summary>
    /// Required because ClientExtension rebuilds instances from packet bytes through
    /// BinarySerialization.
    /// </summary>
    [Serializable()]
    public class License
    {
        #region Members
        public string ProductId;
        public int InstallationId;
        public bool IsTimeLimited;
        public DateTime ExpirationDate;
        public bool IsUserLimited;
        public int AllowedUsers;
        public string ProductCode;
        public string LicenseUser;
        public string LicenseName;
        public bool IsTrial;
        public string[] hashList;
        public int pronounceClientFeature;
        #endregion Members

        #region Methods
        /// <summary>
        /// The defaults describe an unrestricted license: no expiry (DateTime.MaxValue),
        /// int.MaxValue users, not trial. ProductCode, LicenseUser and LicenseName stay null, and
        /// pronounceClientFeature stays 0.
        /// </summary>
        public License()
        {
            this.ProductId = null;
            this.InstallationId = -1;
            this.IsTimeLimited = false;
            this.ExpirationDate = DateTime.MaxValue;
            this.IsUserLimited = false;
            this.AllowedUsers = int.MaxValue;
            this.IsTrial = false;
            this.hashList = null;
        }

        public override string ToString()
        {
            // The date uses the invariant culture, so the dump reads the same under any thread
            // culture; hashList shows only its length or the word null.
            return
                "ProductId: " + ProductId +
                "\nInstallationId: " + InstallationId +
                "\nIsTimeLimited: " + IsTimeLimited.ToString() +
                "\nExpirationDate: " + ExpirationDate.ToString(CultureInfo.InvariantCulture) +
                "\nIsUserLimited: " + IsUserLimited.ToString() +
                "\nAllowedUsers: " + AllowedUsers.ToString() +
                "\nProductCode: " + ProductCode +
                "\nLicenseUser: " + LicenseUser +
                "\nLicenseName: " + LicenseName +
                "\nIsTrial: " + IsTrial.ToString() +
                "\nhash items: " + ((this.hashList != null) ? this.hashList.Length.ToString() : @"null") +
                "\npronounceClientFeature: " + pronounceClientFeature;
        }
        #endregion Methods
    }
}
