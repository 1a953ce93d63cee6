// Stand-in for the maker's CMCCommon library: the product's registry key path under HKLM.
namespace CMCCommon
{
    public static class CMCCommonDefs
    {
        public static string GetStudyRegistryRoot()
        {
            return @"SOFTWARE\Pridelio\Study";
        }
    }
}
