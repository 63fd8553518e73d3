/*
 * Holds the Prism region name that navigated content views are placed into.
 */
namespace Common
{
    public static class RegionNames
    {
        public const string ContentRegion = "ContentRegion";
    }
}
