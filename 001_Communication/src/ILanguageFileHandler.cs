/*
 * Lets a caller decide, per connection cache key and language, whether a language file should be
 * fetched, and then receive its text table once it arrives.
 */
using System.Collections.Generic;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication;

public interface ILanguageFileHandler
{
    bool ShouldLoadLanguageFile(ConnectionCacheKey forCacheKey, Language language);
    bool OnLanguageFileReceived(ConnectionCacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile);
}
