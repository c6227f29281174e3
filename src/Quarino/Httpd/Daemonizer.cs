/*
 * Turns the process into a daemon by a double fork, detaches it from the terminal, runs a caller
 * routine once, and then stays alive waiting for signals. RunDaemon reaps exited children on
 * SIGCHLD and exits on SIGTERM or SIGINT with the code in _exit. Terminate sets that code and
 * sends SIGTERM to the process itself to end the wait. TryDropPrivileges switches the process to
 * another user.
 */
using System;
using System.Runtime.InteropServices;
using Mono.Unix;
using Mono.Unix.Native;

namespace Quarino.Httpd
{
    internal static class Daemonizer
    {
        #region SystemCalls

#pragma warning disable 1591
        [DllImportAttribute("libc", SetLastError = true)]
        private static extern int fork();
        [DllImportAttribute("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
#pragma warning restore 1591
        #endregion

        #region Daemon

        public delegate bool DaemonEntry(object arg);

        /// <summary>
        /// Execute delegate method after creating daemon process.
        /// </summary>
        public static void RunDaemon(string workDir, DaemonEntry routine, object arg)
        {
            // _isStop stays true during setup and is cleared just before the routine runs, so if
            // the routine calls Terminate, the process exits without entering the wait loop.
            _isStop = true;
            
            // A process started by init or a service manager is not forked again.
            var pid = Syscall.getppid() == 1 ? 0 : fork();
            if (pid < 0)
            {
                throw new Exception("exec fork error.");
            }
            // The parent exits with 0, and only the child continues.
            if (pid > 0)
            {
                Stdlib.exit(0);
                return;
            }

            // The first child starts a new session; forking again leaves a grandchild that is not
            // a session leader and so cannot gain a controlling terminal.
            Syscall.setsid();
            pid = fork();
            if (pid < 0)
            {
                Stdlib.exit(-1);
                return;
            }
            if (pid > 0)
            {
                Stdlib.exit(0);
                return;
            }


            Stdlib.SetSignalAction(Signum.SIGTTOU, SignalAction.Ignore);
            Stdlib.SetSignalAction(Signum.SIGTTIN, SignalAction.Ignore);
            Stdlib.SetSignalAction(Signum.SIGTSTP, SignalAction.Ignore);
            Stdlib.SetSignalAction(Signum.SIGHUP, SignalAction.Ignore);

            var fd = Syscall.open("/dev/null", OpenFlags.O_RDWR, 0);
            if (fd != -1)
            {
                Syscall.dup2(fd, 0);
                Syscall.dup2(fd, 1);
                Syscall.dup2(fd, 2);
                // open may return 0, 1 or 2 if those descriptors were closed; such a descriptor is
                // now standard input, output or error and stays open.
                if (fd > 2)
                {
                    Syscall.close(fd);
                }
            }


            // Closes every descriptor from 3 up to the table size.
            int max = Syscall.getdtablesize(), i;
            for (i = 0; i < max; i++)
            {
                if (i != 0 && i != 1 && i != 2) {
                    Syscall.close(i);
                }
            }

            if (!string.IsNullOrEmpty(workDir) 
                && System.IO.Directory.Exists(workDir)) {
                Syscall.chdir(workDir);
                Environment.CurrentDirectory = workDir;
            }

            // A umask of 0 leaves file permissions entirely to the mode given when each file is
            // created.
            Syscall.umask(0);
            _isStop = false;

            try {
                // A false result ends the process with code 0 without waiting for signals; an
                // exception ends it with -1.
                if (!routine(arg)) {
                    Stdlib.exit(0);
                    return;
                }
            } catch (Exception) {
                Stdlib.exit(-1);
                return;
            }

            var sigint = new UnixSignal(Signum.SIGINT);
            var sigchld = new UnixSignal(Signum.SIGCHLD);
            var sigterm = new UnixSignal(Signum.SIGTERM);
            var signals = new[] { sigchld, sigterm, sigint };
            while (!_isStop)
            {
                // The 5 second timeout makes the loop recheck _isStop even when no signal arrives.
                UnixSignal.WaitAny(signals, 5000);

                if (sigchld.IsSet)
                {
                    sigchld.Reset();
                    int waitStatus = 0;
                    // One signal may stand for several exited children, so all of them are reaped.
                    while (Syscall.waitpid(-1, out waitStatus, WaitOptions.WNOHANG) > 0) { }
                }
                if (sigterm.IsSet || sigint.IsSet)
                {
                    if (sigterm.IsSet)
                    {
                        sigterm.Reset();
                    }
                    if (sigint.IsSet)
                    {
                        sigint.Reset();
                    }
                    break;
                }
            }
            // _exit is 0 unless Terminate set another code.
            Stdlib.exit(_exit);
        }

        private static bool _isStop = false;
        private static int _exit = 0;

        /// <summary>
        /// Stores the exit code and signals the process itself; while the wait loop is running,
        /// this ends it and the process exits with that code.
        /// </summary>
        public static void Terminate(int code)
        {
            _exit = code;
            _isStop = true;
            kill(Syscall.getpid(), 15);
        }

        /// <summary>
        /// Switches the real, effective and saved uid, and the three gids when isGroup is set, so the
        /// process cannot regain the old ids. A failure to set the group is not checked.
        /// </summary>
        public static bool TryDropPrivileges(string user, bool isGroup)
        {
            try
            {
                // UnixUserInfo throws for an unknown user, which leads to a false return.
                var u = new UnixUserInfo(user);
                int ret;
                if (isGroup)
                {
                    // The group must change before the user, because after setresuid the process may
                    // no longer have permission to call setresgid.
                    var gid = unchecked((uint)u.GroupId);
                    ret = Syscall.setresgid(gid, gid, gid);
                }
                var uid = unchecked((uint)u.UserId);
                ret = Syscall.setresuid(uid, uid, uid);
                if (ret < 0)
                {
                    throw new Exception("api segeuid error");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion


    }
}
