/*
 * A text id made of an ordered list of other text ids. Resolving it resolves each token and joins
 * the results with single spaces, and constant tokens can suppress the space on either side of
 * them. Key and ToString join the token keys or token strings with spaces. Equality compares the
 * tokens in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Communication.Common.Data.Text
{
	/// <summary>Represents the composition of a set of <see cref="ITextId"/>s.</summary>
	[Serializable]
	public sealed class CompositeTextId : ITextId, IEquatable<CompositeTextId>
	{
		readonly ITextId[] _Tokens;
		public CompositeTextId(ITextId[] tokens)
		{
			this._Tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));

			// Computed once here, and true for an empty array or when every token is empty.
			this.IsEmpty = tokens.Length == 0 || tokens.All(x => x.IsEmpty);
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			for(var i = 0; i < this._Tokens.Length; i++)
			{
				sb.Append(this._Tokens[i]);

				if(i != this._Tokens.Length - 1)
					sb.Append(' ');
			}

			return sb.ToString();
		}

		public IEnumerable<ITextId> GetTokens() => this._Tokens;
		public bool IsEmpty { get; }
		public string Key
		{
			get
			{
				var sb = new StringBuilder();
				for(var i = 0; i < this._Tokens.Length; i++)
				{
					sb.Append(this._Tokens[i].Key);

					if(i != this._Tokens.Length - 1)
						sb.Append(' ');
				}

				return sb.ToString();
			}
		}
		public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null)
		{
			// A single token's result is returned unchanged, so there is no fallback to its key in
			// that case.
			if(texts is null || this._Tokens.Length == 0) return null;

			// Combine using TextIds
			if(this._Tokens.Length == 1)
				return this._Tokens[0].ResolveText(texts, onTextNotFoundCallback);

			var sb = new StringBuilder();
			for(var i = 0; i < this._Tokens.Length; i++)
			{
				// Res text
				var token = this._Tokens[i];
				var txt = token.ResolveText(texts, onTextNotFoundCallback);

				// If no text for embedded text id: use text id as fallback
				if(String.IsNullOrEmpty(txt))
					txt = token.Key;

				// For example, "Temp", then a constant ":" with no space before, then "Boiler":
				// the first token gives "Temp ", the trailing space is removed, the constant adds
				// ":" plus a space, and the result is "Temp: Boiler".
				var constToken = token as ConstantTextId;
				if(!(constToken is null))
				{
					// Remove space before constant
					if(!constToken.DoAddSpaceBefore && sb.Length > 0 && sb[sb.Length - 1] == ' ')
					{
						_ = sb.Remove(sb.Length - 1, 1);
					}
				}

				// Add text
				_ = sb.Append(txt);

				// Add spaces
				if(i != this._Tokens.Length - 1)
				{
					// Add
					if(constToken is null || constToken.DoAddSpaceAfter)
						_ = sb.Append(' ');
				}
			}

			return sb.ToString();
		}

		public bool Equals(CompositeTextId other)
		{
			if(ReferenceEquals(other, null)) return false;
			if(ReferenceEquals(this, other)) return true;

			// Order matters: the same tokens in a different order are not equal.
			if(this._Tokens.Length != other._Tokens.Length) return false;

			for(var i = 0; i < this._Tokens.Length; i++)
			{
				if(!Object.Equals(this._Tokens[i], other._Tokens[i]))
					return false;
			}

			return true;
		}
		public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is CompositeTextId obj2 && this.Equals(obj2);

		/// <summary>
		/// Hashes the tokens in order, so equal composites built from different arrays hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			// Uses each token's own GetHashCode, matching the per-token Object.Equals used in
			// Equals.
			var hash = new HashCode();
			foreach(var token in this._Tokens)
				hash.Add(token);
			return hash.ToHashCode();
		}

		public static bool operator ==(CompositeTextId left, CompositeTextId right) => Object.Equals(left, right);
		public static bool operator !=(CompositeTextId left, CompositeTextId right) => !Object.Equals(left, right);
	}
}
