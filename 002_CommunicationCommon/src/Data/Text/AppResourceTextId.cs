/*
 * A text id whose key is a resource id, resolved first through one static callback shared by every
 * instance. A text dictionary is only consulted when no callback is set. Equality and hashing use
 * the resource id with ordinal comparison.
 */
using System;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
	/// <summary>Generic text id, whose values are resolved against application resources.</summary>
	[Serializable]
	public sealed class AppResourceTextId : ITextId, IEquatable<AppResourceTextId>
	{
		#region local

		static readonly object RESOLVE_FUNCTION_LOCK = new object();
		/// <summary>
		/// This is process-wide. Setting it changes resolution for every instance from then on. The
		/// lock only guards reading and swapping the reference.
		/// </summary>
		static Func<string, string> _ResolveFunction;

		#endregion


		public string ResourceId { get; }
		public AppResourceTextId(string resourceId)
		{
			this.ResourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
		}

		public override string ToString() => this.ResourceId;

		/// <summary>Sets the custom text resolve callback.</summary>
		public static void SetCustomResolveFunction(Func<string, string> callback)
		{
			lock(RESOLVE_FUNCTION_LOCK) _ResolveFunction = callback;
		}


		#region ITextId

		/// <summary>
		/// Because no dictionary is passed, this returns text only when a custom resolve function
		/// is set. Otherwise it returns null.
		/// </summary>
		public string ResolveText() => this.ResolveText(null);

		public bool IsEmpty => String.IsNullOrEmpty(this.ResourceId);
		public string Key => this.ResourceId;
		/// <summary>
		/// If the callback is set and returns null, the not-found callback is used. The texts
		/// dictionary is then ignored entirely.
		/// </summary>
		public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null)
		{
			Func<string, string> callback;
			lock(RESOLVE_FUNCTION_LOCK) callback = _ResolveFunction;

			if(callback != null)
			{
				var s = callback(this.ResourceId);
				if(s == null) s = onTextNotFoundCallback?.Invoke(this);
				return s;
			}

			if(texts != null)
			{
				// The string key becomes a TextId through TextId's implicit conversion, which
				// compares ordinally.
				return texts.TryGetValue(this.ResourceId, out var text) ? text : onTextNotFoundCallback?.Invoke(this);
			}

			return null;
		}

		#endregion

		#region Equality

		public bool Equals(AppResourceTextId other)
		{
			if(ReferenceEquals(other, null)) return false;
			if(ReferenceEquals(this, other)) return true;
			return this.ResourceId == other.ResourceId;
		}

		public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is AppResourceTextId obj2 && this.Equals(obj2);

		public override int GetHashCode()
		{
			return this.ResourceId == null ? 0 : this.ResourceId.GetHashCode(StringComparison.Ordinal);
		}

		public static bool operator ==(AppResourceTextId left, AppResourceTextId right) => Object.Equals(left, right);
		public static bool operator !=(AppResourceTextId left, AppResourceTextId right) => !Object.Equals(left, right);

		#endregion
	}
}
