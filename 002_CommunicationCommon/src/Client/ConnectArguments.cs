using System;
using System.Text;

using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

using Common;

namespace Communication.Common.Client
{
	/// <summary>Base class for all concrete connect argument implementations.</summary>
	/// <seealso cref="System.ICloneable"/>
	public abstract class ConnectArguments : ICloneable
	{
		/// <summary>Converts this instance to a connection string.</summary>
		public abstract string ToConnectionString();

		/// <summary>
		/// Gets the builder and initializes it with the current parameters of this instance.
		/// This can be used to reuse an instance and parameterize it in parts.
		/// </summary>
		/// <returns>Initialized builder instance.</returns>
		public abstract ConnectArgumentsBuilder GetInitializedBuilder();

		/// <summary>Clones this instance.</summary>
		public abstract object Clone();

		/// <summary>Initializes a new instance of the <see cref="ConnectArguments"/> class.</summary>
		/// <param name="loginCredentials">The login credentials.</param>
		/// <param name="doIgnoreInvalidCredentials">If TRUE, invalid credentials will lead to a login to be established as <see cref="LoginStatus.OnlyHeatingView"/>.</param>
		/// <param name="controllerType">Type of the DMX boiler controller to connect to.</param>
		/// <param name="doDeleteCache">if set to <c>true</c> then no cache will be used and every request will be sent to the last physical boiler.</param>
		/// <param name="language">The language of the connected user.</param>
		/// <param name="synchronizeTime">See <see cref="TimeSyncOption"/> description.</param>
		/// <param name="refreshInterval">See <see cref="CommunicatorArguments.InitialDataServiceInterval" /> description.</param>
		/// <param name="isControllerIdLicensedCallback">The is controller identifier licensed callback.</param>
		protected ConnectArguments(LoginCredentials loginCredentials,
			bool doIgnoreInvalidCredentials,
			BoilerControllerType controllerType,
			bool doDeleteCache,
			Language language,
			TimeSyncOption synchronizeTime,
			TimeSpan refreshInterval,
			Func<BoilerInformation, bool> isControllerIdLicensedCallback)
		{
			// No arguments are validated; a null credentials object is stored as is.
			this.LoginCredentials = loginCredentials;
			this.DoIgnoreInvalidCredentials = doIgnoreInvalidCredentials;
			this.ControllerType = controllerType;
			this.DoDeleteCache = doDeleteCache;
			this.Language = language;
			this.SynchronizeTime = synchronizeTime;
			this.InitialRefreshInterval = refreshInterval;
			this.IsControllerIdLicensedCallback = isControllerIdLicensedCallback;
		}

		/// <summary>Gets the login credentials.</summary>
		/// <value>The login credentials.</value>
		public LoginCredentials LoginCredentials { get; }

		/// <summary>Gets a value indicating whether this instance is using cache.</summary>
		/// <value>If <c>true</c> [do not use cache]; otherwise, <c>false</c>.</value>
		public bool DoDeleteCache { get; }

		/// <summary>Represents the option for time synchronization behaviour.</summary>
		public enum TimeSyncOption
		{
			/// <summary>Invalid default option that throws an exception if used on connection.<br/> Use this usable for situations where option is not relevant.</summary>
			InvalidDefault,

			/// <summary>
			/// Just validates the controllers time and sets the client state to <see cref="LastRecognitionType.TimeOff"/> if out of range.<br/>
			/// This is the default behaviour.
			/// </summary>
			JustValidate,

			/// <summary>
			/// Synchronizes controllers system time if necessary.
			/// </summary>
			SyncTimeOfController,
			
			/// <summary>Does not validate controllers time at all.</summary>
			NoSync,
		}
		/// <summary>Gets a value indicating whether this client attempts to synchronize the controllers time with this machine.</summary>
		public TimeSyncOption SynchronizeTime { get; set; }

		/// <summary>Gets the language.</summary>
		public Language Language { get; }

		/// <summary>Gets the interval of the initial data service.</summary>
		public TimeSpan InitialRefreshInterval { get; }

		/// <summary>Gets the type of the DMX boiler controller to connect to.</summary>
		/// <value>The type of the controller.</value>
		public BoilerControllerType ControllerType { get; }

		/// <summary>Gets a value indicating whether this instance use only heating service.</summary>
		/// <value>If <c>true</c> [use only heating service]; otherwise, <c>false</c>.</value>
		public bool DoIgnoreInvalidCredentials { get; }

		/// <summary>Gets the is controller identifier licensed callback.</summary>
		/// <value>The is controller identifier licensed callback.</value>
		public Func<BoilerInformation, bool> IsControllerIdLicensedCallback { get; }

		public override string ToString()
		{
			var sb = new StringBuilder();

			sb.Append(nameof(this.ControllerType));
			sb.Append("=");
			sb.Append(this.ControllerType);
			sb.Append(", ");

			// Includes the derived class's connection string, so ToString depends on that
			// override.
			sb.Append("ConnectionParameters=");
			sb.Append(this.ToConnectionString());
			sb.Append(", ");

			sb.Append(nameof(this.DoDeleteCache));
			sb.Append("=");
			sb.Append(this.DoDeleteCache);
			sb.Append(", ");

			// Logs only the credential type, never the credentials themselves.
			sb.Append(nameof(this.LoginCredentials));
			sb.Append("=");
			sb.Append(this.LoginCredentials?.Type);
			sb.Append(", ");

			sb.Append(nameof(this.DoIgnoreInvalidCredentials));
			sb.Append("=");
			sb.Append(this.DoIgnoreInvalidCredentials);
			sb.Append(", ");

			return sb.ToString();
		}

		/// <summary>Initializes the builder with the values of this instance.</summary>
		/// <param name="builder">Builder instance that shall be initialized.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="InvalidOperationException"></exception>
		/// <exception cref="InvalidCastException"></exception>
		protected void InitBuilder(ConnectArgumentsBuilder builder)
		{
			if(builder is null) throw new ArgumentNullException(nameof(builder));

			// Language and ControllerType are not copied here, so derived classes must set them on
			// the builder themselves.
			builder.SetLoginCredentials(this.LoginCredentials);
			builder.SetDoDeleteCache(this.DoDeleteCache);
			builder.SetSynchronizeTime(this.SynchronizeTime);
			builder.SetInitialDataServiceInterval(this.InitialRefreshInterval);
			builder.SetDoIgnoreInvalidCredentials(this.DoIgnoreInvalidCredentials);

			// The licensing callback is copied as a reference, so the builder and this instance
			// share it.
			builder.SetValidControllerSerialsCallback(this.IsControllerIdLicensedCallback);
		}
	}
}
