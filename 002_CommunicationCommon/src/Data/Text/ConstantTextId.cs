/*
 * An inline literal token that resolves to its stored string whatever dictionary or callback is
 * passed. Its two flags tell CompositeTextId whether to keep the space before and after it. Key
 * and ToString wrap the value in single quotes.
 */
using System;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
	/// <summary>
	/// Special token to define an inline constant.<br/>
	/// This will be resolved exactly to the exact value it contains.
	/// </summary>
	[Serializable]
	public sealed class ConstantTextId : ITextId, IEquatable<ConstantTextId>
	{
		readonly string _Value;
		public ConstantTextId(string constValue, bool doAddSpaceBefore = true, bool doAddSpaceAfter = true)
		{
			this._Value = constValue ?? throw new ArgumentNullException(nameof(constValue));
			this.DoAddSpaceBefore = doAddSpaceBefore;
			this.DoAddSpaceAfter = doAddSpaceAfter;
		}

		/// <summary>
		/// Only CompositeTextId reads these two flags. Alone, the constant resolves to the bare
		/// value.
		/// </summary>
		public bool DoAddSpaceBefore { get; }
		public bool DoAddSpaceAfter { get; }


		public override string ToString() => $"'{this._Value}'";

		#region ITextId

		public bool IsEmpty => String.IsNullOrEmpty(this._Value);
		public string Key => $"'{this._Value}'";
		/// <summary>
		/// Always returns the stored string and never consults the dictionary or the callback.
		/// </summary>
		public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null) => this._Value;

		#endregion

		#region Equality

		public bool Equals(ConstantTextId other)
		{
			if(ReferenceEquals(other, null)) return false;
			if(ReferenceEquals(this, other)) return true;
			// Only the value is compared, so constants that differ only in their spacing flags are
			// equal and hash alike.
			return this._Value == other._Value;
		}

		public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is ConstantTextId obj2 && this.Equals(obj2);

		public override int GetHashCode()
		{
			return this._Value == null ? 0 : this._Value.GetHashCode(StringComparison.Ordinal);
		}

		public static bool operator ==(ConstantTextId left, ConstantTextId right) => Object.Equals(left, right);
		public static bool operator !=(ConstantTextId left, ConstantTextId right) => !Object.Equals(left, right);

		#endregion
	}
}
