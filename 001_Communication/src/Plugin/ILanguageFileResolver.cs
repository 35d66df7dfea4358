/*
 * Looks up the display string for a text id within the language data of one connection, selected
 * by its cache key.
 */
using Communication.Common.Caching;
using Communication.Common.Data.Text;

namespace Communication.Plugin;

public interface ILanguageFileResolver
{
    string GetString(ITextId resourceKey, ConnectionCacheKey connectionKey);
}
