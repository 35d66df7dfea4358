/*
 * Disposes an object and swallows any exception, logging it as a warning with the calling member's
 * name, which the compiler fills in. A null object is ignored.
 */
namespace Common.Util {
    using Logging;
    using System;
    using System.Runtime.CompilerServices;



    public static class DisposableExtension {
        public static void SafeDispose(this System.IDisposable? disposable, [CallerMemberName] string? caller = null) {
            if (disposable == null) {
                return;
            }

            try {
                disposable.Dispose();
            }
            catch (Exception e) {
                Logger.Default().Warn($"[SafeDispose] An exception occurred. Called from {caller}", e);
            }
        }
    }
}
