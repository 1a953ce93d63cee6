// Stand-in for the maker's Pridelio.Shared library: the product SWIDs, the activation tool's
// callback interface and result, and StringLookup, which hides the code's strings. StringLookup
// decodes nothing here: it gives back the id as text.
using System.Collections.Generic;

namespace Pridelio.Shared
{
    public static class ProductCodes
    {
        public const string STUDY_1200 = "10120";
        public const string STUDY_700 = "10070";
        public const string STUDY_500 = "10050";
        public const string STUDY_PRIMARY = "10001";
        public const string SINCLAIR_VOICENET = "20001";
    }

    /// <summary>What the activation tool reports to.</summary>
    public interface IApplicationSharedAction
    {
        void LicenseValidationResult(ValidationResult result);
        string[] GetSWIDs();
    }

    public class ValidationResult
    {
        /// <summary>Paths of the validated licence files.</summary>
        public List<string> Licenses;
    }

    public static class StringLookup
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
