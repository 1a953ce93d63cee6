// Stand-in for the maker's CryptoTools library. The trial record can't be decrypted here, so the
// call always throws and no trial starts.
using System.Security.Cryptography;

namespace CryptoTools
{
    public static class Crypto
    {
        public static string DecryptTrialLicenseFromRegistry()
        {
            throw new CryptographicException("The trial record can't be decrypted here.");
        }
    }
}
