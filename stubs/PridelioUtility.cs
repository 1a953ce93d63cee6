// Stand-in for the maker's Pridelio.Utility library: the appSettings key that LicenseHelper reads.
namespace Pridelio.Utility
{
    public static class Resources
    {
        public const string KeyForTimeZone = "TimeZone";
    }
}
