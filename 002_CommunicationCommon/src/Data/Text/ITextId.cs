using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
	/// <summary>
	/// Defines an id for some kind of text.<br/>
	/// This can also be a composition of multiple <see cref="ITextId"/>s (see <see cref="CompositeTextId"/>).
	/// </summary>
	public interface ITextId
	{
		/// <summary>TRUE if this instance is empty, FALSE otherwise.</summary>
		bool IsEmpty { get; }

		/// <summary>Gets the key as string. This is an ID (eg. "temp.1") which can be looked up in a text table.</summary>
		string Key { get; }

		/// <summary>
		/// Resolves the text corresponding to this instance with given dictionary.<br/>
		/// In this context <see cref="ConstantTextId"/>s are not replaced by their value; they stay as the are.
		/// </summary>
		string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null);
	}
}
