using System;
using System.Collections.Generic;
using System.Linq;


namespace Communication.Common.Client
{
	/// <summary>Instances of this class are used to transmit configuration change notifications.</summary>
	public class ConfigurationChangedEventArgs : EventArgs
	{
		/// <summary>The client corresponding to this event notification.</summary>
		public string ConnectionId { get; internal set; }

		/// <summary>Specifies which part of the configuration has changed.</summary>
		public EventReason Reason { get; }

		#region local

		/// <summary>
		/// Records which groups already handled this one event instance, so each group can react
		/// only once.
		/// </summary>
		readonly HashSet<string> _HandledByKeys = new HashSet<string>();
		readonly object _HandledByKeysLock = new object();

		#endregion


		public ConfigurationChangedEventArgs(EventReason reason)
		{
			this.Reason = reason;
		}

		/// <summary>Marks this event as handled by calling group.</summary>
		/// <param name="key">The key.</param>
		/// <exception cref="System.ArgumentNullException">if <paramref name="key"/>== null</exception>
		public void SetHandledBy(string key)
		{
			// Empty keys are rejected too, thrown as ArgumentNullException.
			if(String.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

			// Adding the same key twice has no effect.
			lock(this._HandledByKeysLock) this._HandledByKeys.Add(key);
		}

		/// <summary>Checks if event was already handled by calling group.</summary>
		/// <param name="key">The key.</param>
		/// <exception cref="System.ArgumentNullException">if <paramref name="key"/>== null</exception>
		public bool IsHandledBy(string key)
		{
			if(String.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

			// Locked because handlers on different threads may mark and query the same event.
			lock(this._HandledByKeysLock) return this._HandledByKeys.Contains(key);
		}
	}
}
