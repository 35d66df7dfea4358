/*
 * Gives this assembly alone a way to close a connection asynchronously.
 */
using System.Threading.Tasks;

namespace Communication.Connection;

internal interface IBoilerConnectionInternal
{
    Task CloseConnectionAsync();
}
