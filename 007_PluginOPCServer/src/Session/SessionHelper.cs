/*
 * Keeps its own table of sessions that passed authentication, keyed by session ID string, next to
 * the server's diagnostic session count. TrySessionAuthenticate refuses every session while the
 * server is stopping or stopped, and otherwise authenticates the supplied identity token against
 * the server's security settings. The plugin calls AddSession after a successful check and
 * TryRemoveSession on closing, so SessionsCount counts only authenticated, still-open sessions.
 */
using System;
using System.Collections.Generic;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace Plugin.OPC.Server.Session {
    internal class SessionHelper {
        private readonly Dictionary<string, OpcSession> _Sessions;
        private readonly OpcServer                      _Server;


        /// <summary>
        /// Taken from server diagnostics, so unlike SessionsCount it also covers sessions that were
        /// never added here.
        /// </summary>
        public long TotalSessionsCount => _Server.Diagnostics.CurrentSessionCount;


        public long SessionsCount => _Sessions.Count;


        public SessionHelper(OpcServer server) {
            _Server   = server ?? throw new ArgumentNullException(nameof(server));
            _Sessions = new Dictionary<string, OpcSession>();
        }


        public bool TrySessionAuthenticate(OpcSession session, out string user) {
            if (session == null) {
                user = null;
                return false;
            }

            // The used identity's display name is returned even when authentication fails, so the
            // caller can log it; it is cleared only on the stopping path.
            user = (session.UsedIdentity as OpcIdentity)?.DisplayName;

            OpcServerState serverState = _Server.State;
            if (serverState == OpcServerState.Stopping || serverState == OpcServerState.Stopped) {
                // The server is not ready for new sessions, because it is in the middle of stopping or stopped.
                user = null;
                return false;
            }

            // A null result from Authenticate means the supplied token was rejected.
            var authenticatedUser = _Server.Security.Authenticate((session.SuppliedIdentity as OpcIdentity)?.Token);
            return authenticatedUser != null;
        }

        public void AddSession(OpcSession session) {
            if (session == null) {
                return;
            }

            string     id             = session.Id.ValueAsString;

            // Indexer assignment, so adding an existing ID replaces the entry instead of throwing.
            _Sessions[id] = session;
        }

        public bool TryRemoveSession(OpcSession session) {
            if (session == null) {
                return false;
            }

            string    id             = session.Id.ValueAsString;

            // Returns false for an ID that was never added, which the caller logs as an
            // unauthenticated session.
            return _Sessions.Remove(id);
        }
    }
}
