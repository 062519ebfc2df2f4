/*
 * Wraps string.IsNullOrEmpty: both null and "" give true.
 */
namespace Evrifen.Service.Utilities
{
    public static class Utility
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
