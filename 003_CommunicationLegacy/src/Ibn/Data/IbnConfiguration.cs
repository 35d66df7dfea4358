using Common;
using Communication.Common.Data.Configuration;
using System;
using System.Collections.Generic;

namespace Communication.Legacy.Ibn.Data
{
	/// <summary>
	/// Contains a valid IBN configuration.
	/// </summary>
	public class IbnConfiguration : ISystemConfiguration
	{
		/// <summary>
		/// Fixed for this class; consumers use it to tell this configuration type apart from other
		/// ISystemConfiguration kinds.
		/// </summary>
		public ISystemConfiguration.ConfigurationType Type => ISystemConfiguration.ConfigurationType.Ibn;

		/// <summary>
		/// Gets the type of controller from which this configuration has been read.
		/// </summary>
		public BoilerControllerType? SourceControllerType { get; }

		/// <summary>
		/// Gets a sequence of configuration entries.
		/// </summary>
		public IReadOnlyList<IbnFileMenuEntry> ConfigurationEntries { get; }

		/// <summary>
		/// The entry list is kept as given rather than copied, so the caller must not change it
		/// afterwards. A null controller type is allowed.
		/// </summary>
		public IbnConfiguration(IReadOnlyList<IbnFileMenuEntry> entries, BoilerControllerType? sourceControllerType)
		{
			ConfigurationEntries = entries ?? throw new ArgumentNullException(nameof(entries));
			SourceControllerType = sourceControllerType;
		}
	}
}
