/*
 * Null gives false; otherwise base equality and matching cache keys decide.
 */
namespace Visualization.App.Model.TrendSystem
{
    internal partial class StringListTrendLine
    {
        public bool Equals(StringListTrendLine other)
        {
            return other is not null && base.Equals(other) && _CacheKey.Equals(other._CacheKey);
        }
    }
}
