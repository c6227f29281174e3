/*
 * Runs a worker process that takes its listen list, event descriptor and start time from
 * environment variables, clears them, and hands the first two to Program.Main. Without both
 * values, or with a parent pid of 1 or less, it prints a hint and exits with 0; a failed start is
 * logged, the native worker pool is shut down and the exit code is 1.
 */
using Quarino.Httpd;
using Mono.Unix.Native;
using System;

namespace App {
    public class Launcher {
        /// <summary>
        /// Holds the time this class was initialized until Main replaces it with a value passed in
        /// the environment.
        /// </summary>
        public static long StartTimeSeconds = SysUtil.Seconds();

        public static int Main(string[] args) {
            // With SIGPIPE ignored, a write to a closed socket fails with an error instead of
            // ending the process.
            Stdlib.SetSignalAction(Signum.SIGPIPE, SignalAction.Ignore);

            string listensList = Environment.GetEnvironmentVariable("JWS_LISTENS_LIST", EnvironmentVariableTarget.Process);
            string eventWatcherFD = Environment.GetEnvironmentVariable("JWS_READEVENT_FD", EnvironmentVariableTarget.Process);
            string startTime = Environment.GetEnvironmentVariable("JWS_STARTTIME_SEC", EnvironmentVariableTarget.Process);

            // Clearing the variables keeps them out of the environment of any process started
            // later.
            Environment.SetEnvironmentVariable("JWS_LISTENS_LIST", null, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("JWS_READEVENT_FD", null, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("JWS_STARTTIME_SEC", null, EnvironmentVariableTarget.Process);

            if (!string.IsNullOrEmpty(listensList) && !string.IsNullOrEmpty(eventWatcherFD) && Syscall.getppid() > 1) {
                try {
                    // An empty value keeps the default. A value that does not parse is reset to
                    // now, because a failed TryParse writes 0 into the field.
                    if (!string.IsNullOrEmpty(startTime) && !long.TryParse(startTime, out StartTimeSeconds)) {
                        StartTimeSeconds = SysUtil.Seconds();
                    }
                    Program.Main(new String[] { listensList, eventWatcherFD });
                } catch (Exception ex) {
                    Program.Log(Environment.NewLine + "*** jwsHttpd message: Start quarino worker process failed." +
                        Environment.NewLine + ex.ToString());
                    NativeWorkerPool.Shutdown();
                    Environment.Exit(1);
                }
            } else {
                Console.WriteLine("{0}jwsHttpd: Please run jws.exe!", Environment.NewLine);
                Environment.Exit(0);
            }
            return 0;
        }
    }
}
