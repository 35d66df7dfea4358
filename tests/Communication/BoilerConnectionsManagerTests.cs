/*
 * Tests opening connections through BoilerConnectionsManager against a ControllerServer on the
 * loopback port. OpenAsync builds connect arguments with a user code and cache deletion, and hands
 * them to the manager together with a language file handler. TestLanguageFileHandler keeps the
 * texts it receives, and its DoAccept answer decides whether the connection is kept. Each test
 * records the cache key of the connection it opened in _CacheKey, so DisposeAsync can delete that
 * cache directory after disposing the manager and the server. The tests cover a full open, read
 * and close, and two cases in which no connection is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.Connection;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using Communication.Manager;
using LegacyController;
using Xunit;

namespace Visualization.Tests.CommunicationManager
{
    /// <summary>
    /// Takes the language file a connection loads, as the app's language manager does.
    /// </summary>
    internal sealed class TestLanguageFileHandler : ILanguageFileHandler
    {
        /// <summary>
        /// Returned from OnLanguageFileReceived. Setting it to false makes the connect refuse the
        /// file, which the second test expects to end in LanguageFileError with nothing registered.
        /// </summary>
        public bool DoAccept { get; set; } = true;
        /// <summary>
        /// Null until a language file has arrived. The first test asserts it is not empty after
        /// connecting.
        /// </summary>
        public IReadOnlyDictionary<TextId, string> Texts { get; private set; }

        /// <summary>
        /// Answers true for every key and language, so this handler never declines the file up
        /// front.
        /// </summary>
        public bool ShouldLoadLanguageFile(ConnectionCacheKey forCacheKey, Language language) => true;

        public bool OnLanguageFileReceived(ConnectionCacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
        {
            Texts = languageFile;
            return DoAccept;
        }
    }

    /// <summary>
    /// Opens connections through the manager against the legacy controller stand-in.
    /// </summary>
    public sealed class BoilerConnectionsManagerTests : IAsyncLifetime
    {
        /// <summary>
        /// Connects as an Ltc3200 with German texts and user code 1234. The returned connection is
        /// null when the result is not Success, as the second test shows.
        /// </summary>
        internal static Task<(ConnectResultCode Result, IBoilerConnection ConnectedInstance)> OpenAsync(BoilerConnectionsManager manager, ControllerServer server, ILanguageFileHandler handler)
        {
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.German, new IPEndPoint(IPAddress.Loopback, server.Port))
                .SetLoginCredentials(new UserCodeCredentials(1234)).SetDoDeleteCache(true).Build();
            return manager.OpenConnectionAsync(arguments, handler, CancellationToken.None, null);
        }

        /// <summary>
        /// Removes the on-disk cache for one connection key, so a later test does not start with
        /// it.
        /// </summary>
        internal static void DeleteCache(ConnectionCacheKey key) => CommunicationCacheManager.DeleteDirectory(key, true, true, true);

        /// <summary>
        /// Built with true, the Ltc3200 flavour, to match the controller type that OpenAsync
        /// requests.
        /// </summary>
        private readonly ControllerServer _Server = new ControllerServer(true);
        private readonly BoilerConnectionsManager _Manager = new BoilerConnectionsManager();
        /// <summary>
        /// Nullable because a test may fail before any connection exists; DisposeAsync deletes only
        /// a key that was set.
        /// </summary>
        private ConnectionCacheKey? _CacheKey;

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Runs after each test even when an assertion failed, so the recorded cache directory is
        /// removed either way.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _Manager.DisposeAsync();
            _Server.Dispose();
            if (_CacheKey != null)
            {
                DeleteCache(_CacheKey.Value);
            }
        }

        [Fact]
        public async Task OpenReadAndCloseAConnection()
        {
            var handler = new TestLanguageFileHandler();
            var (result, connection) = await OpenAsync(_Manager, _Server, handler);
            // Recorded before any assertion, so cleanup still happens if a check below fails. The
            // null-conditional keeps a failed connect from throwing here.
            _CacheKey = connection?.ConnectionInfo.CacheKey;

            Assert.Equal(ConnectResultCode.Success, result);
            Assert.NotEmpty(handler.Texts);
            string connectionId = connection.ConnectionInfo.ConnectionId;
            // The manager registers the connection under its ConnectionId and hands back that same
            // instance.
            Assert.Same(connection, _Manager.GetConnection(connectionId));
            Assert.Equal((5567L, BoilerControllerType.Ltc3200), (connection.ConnectionInfo.BoilerId, connection.ConnectionInfo.ControllerType));

            // The unique id combines raw id 1 with a read-only integer display type. The reply is
            // checked as a FloatValue within a range rather than as one exact number.
            string temperatureId = UniqueIdUtil.ToUniqueId(1, MenuEntryDisplayType.IntegerReadonly);
            var response = await connection.GetValuesAsync(new GetValuesRequest(new[] { temperatureId }));
            Assert.True(response.WasSuccessful);
            Assert.InRange(Assert.IsType<FloatValue>(response.Values.Single()).Value, 60.9f, 69.1f);

            // After the close, AvailableConnections is empty and a request on the old instance no
            // longer succeeds.
            Assert.True(await _Manager.CloseConnectionAsync(connectionId, true));
            Assert.Empty(_Manager.AvailableConnections);
            Assert.False((await connection.GetValuesAsync(new GetValuesRequest(new[] { temperatureId }))).WasSuccessful);
        }

        [Fact]
        public async Task ASecondConnectionToTheSameBoilerOrARefusedLanguageFileIsNotRegistered()
        {
            // The first connection stays open, so the second one reaches the same boiler with the
            // same cache key and is refused with ConflictingCacheKey.
            var (_, first) = await OpenAsync(_Manager, _Server, new TestLanguageFileHandler());
            _CacheKey = first.ConnectionInfo.CacheKey;

            var (second, secondConnection) = await OpenAsync(_Manager, _Server, new TestLanguageFileHandler());
            Assert.Equal(ConnectResultCode.ConflictingCacheKey, second);
            Assert.Null(secondConnection);

            // Closing the first connection frees the cache key, so the next refusal can only come
            // from the handler returning false.
            await _Manager.CloseConnectionAsync(first.ConnectionInfo.ConnectionId, true);
            var (refused, _) = await OpenAsync(_Manager, _Server, new TestLanguageFileHandler { DoAccept = false });
            Assert.Equal(ConnectResultCode.LanguageFileError, refused);
            Assert.Empty(_Manager.AvailableConnections);
        }
    }
}
