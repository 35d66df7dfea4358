/*
 * One source's system configuration, fetched asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;

namespace Visualization.App.Model.SystemConfiguration.Source
{
    internal interface ISystemConfigurationDataSource
    {
        Task<ISystemConfiguration> GetSystemConfigurationAsync(CancellationToken cancellationToken);
    }
}
