using System;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
    public interface ITextId
    {
        bool IsEmpty { get; }

        string Key { get; }

        /// <summary>
        /// The callback is optional and defaults to null.
        /// </summary>
        string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null);
    }
}
