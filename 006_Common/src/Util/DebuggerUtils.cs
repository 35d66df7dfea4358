/*
 * Optionally launches a debugger and waits for it, then breaks if one is attached. The Conditional
 * attribute drops calls to it from callers built without DEBUG.
 */
namespace Common.Util {
    using System;
    using System.Diagnostics;
    using System.Security;
    using System.Threading;
    using Logging;



    public static class DebuggerUtils {
        [Conditional("DEBUG")]
        public static void BreakConditional(bool doForceDebugger = false) {
            if ( doForceDebugger && !Debugger.IsAttached ) {
                try {
                    if ( Debugger.Launch() ) {
                        // After Launch succeeds, attachment is polled nine times at 100 ms, so the
                        // wait is at most about 0.9 s before going on.
                        for ( var i = 1 ; !Debugger.IsAttached && i < 10 ; i++ ) {
                            Thread.Sleep(100);
                        }
                    }
                }
                catch ( SecurityException e ) {
                    Console.WriteLine("Failed to launch debugger: " + e.Message);
                }
            }

            if ( Debugger.IsAttached ) {
                Environment.StackTrace
                           .SkipLines(2)
                           .TakeUntil(x => x.Trim().Equals("at System.Windows.Application.OnStartup(StartupEventArgs e)", StringComparison.OrdinalIgnoreCase));
                Debugger.Break();
            }
        }
    }
}
