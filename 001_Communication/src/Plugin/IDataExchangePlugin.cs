/*
 * Describes a plugin that is started with a language resolver and a value converter. It receives
 * connections as they are added and removed by id, and can be stopped with an optional force flag.
 * It reports status as key/value pairs through an event and a lookup.
 */
using System;
using System.Threading.Tasks;
using Communication.Connection;

namespace Communication.Plugin;

public interface IDataExchangePlugin
{
    Task StartAsync(ILanguageFileResolver languageFileResolver, IValueConversionUtil valueConversionUtil);
    Task StopAsync(bool doForce = false);
    Task AddConnectionAsync(IBoilerConnection connection);
    Task RemoveConnectionAsync(string connectionId);

    event EventHandler<(string Key, object Value)> StatusChanged;
    object GetStatusValue(string key);
}
