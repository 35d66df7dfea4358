using System;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
	/// <summary>Generic text id, which key must be resolved against the configured text table.</summary>
	[Serializable]
	public class TextId : ITextId, IEquatable<TextId>
	{
		readonly string _TextId;
		public TextId(string value)
		{
			// Null is stored as empty, so the key is never null.
			this._TextId = value ?? String.Empty;
		}

		public static implicit operator string(TextId key) => key?._TextId ?? String.Empty;
		public static implicit operator TextId(string value) => new TextId(value ?? String.Empty);

		public override string ToString() => this._TextId ?? String.Empty;

		#region ITextId

		public bool IsEmpty => String.IsNullOrEmpty(this._TextId);
		public string Key => this._TextId ?? String.Empty;
		public virtual string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback)
		{
			if(texts is null)
			{
				return null;
			}

			if(!texts.TryGetValue(this._TextId, out var text))
			{
				// Resolve using fallback callback f.e. for translations
				return onTextNotFoundCallback?.Invoke(this) ?? String.Empty;
			}

			// A blank entry for a key starting with "text-" resolves to the key itself, e.g.
			// "text-abc" gives "text-abc".
			if(string.IsNullOrWhiteSpace(text) && this._TextId.StartsWith("text-", StringComparison.Ordinal))
			{
				// treat text-xyz as fallback
				return this._TextId;
			}

			return text;
		}

		#endregion

		#region Equality

		/// <summary>
		/// Another TextId of the same type or a string with the same key compares equal here.
		/// </summary>
		public override bool Equals(object obj) => obj is TextId other ? other.GetType() == this.GetType() && this.Equals(other) : obj is string str && (this._TextId ?? String.Empty).Equals(str, StringComparison.Ordinal);

		public override int GetHashCode()
		{
			return this._TextId?.GetHashCode(StringComparison.Ordinal) ?? default;
		}

		public static bool operator ==(TextId left, TextId right)
		{
			if(ReferenceEquals(left, null)) return ReferenceEquals(right, null);
			return left.Equals(right);
		}

		public static bool operator !=(TextId left, TextId right) => !(left == right);

		public bool Equals(TextId other)
		{
			if(other is null) return false;
			return (this._TextId ?? String.Empty).Equals(other._TextId, StringComparison.Ordinal);
		}

		#endregion
	}
}
