/*
 * Polls a folder of Subversion repositories on a background thread and checks out the youngest
 * revision of each one into a folder of the same name under the shadow-copy path. Poll scans the
 * folders, passes each one that holds a "format" file to Copy, and Copy calls svnlook and svn
 * through Run. A repository whose revision has not changed since its last copy is skipped. The
 * static Logger is shared by all ShadowCopier instances, so setting RunMode on one changes where
 * every instance logs. Stop expects Start to have run first, because it joins the thread that
 * Start created.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Jalvimex.Subversion.ShadowCopy
{
    /// <summary>
    /// How the program was started, which decides where the logger writes.
    /// </summary>
    public enum RunMode
    {
        Service,
        CommandLine
    }

    /// <summary>
    /// Writes each entry to the console and, unless run from the command line, to the event log.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Defaults to Service, so entries go to the event log unless CommandLine is set
        /// explicitly.
        /// </summary>
        internal RunMode RunMode = RunMode.Service;

        public void LogEvent(string source, string message, EventLogEntryType type)
        {
            Console.WriteLine("{0} {1}: {2}", type, source, message);

            if (RunMode != RunMode.CommandLine)
                EventLog.WriteEntry("SVNShadowCopyService", source + ": " + message, type);
        }
    }

    /// <summary>
    /// Keeps a working copy at the newest revision of each repository in RepositoriesPath.
    /// </summary>
    public class ShadowCopier
    {
        public static readonly Logger Logger = new Logger();

        private readonly string _repositoriesPath = ConfigurationManager.AppSettings["RepositoriesPath"];
        private readonly string _shadowCopyPath = ConfigurationManager.AppSettings["ShadowCopyPath"];
        /// <summary>
        /// PollSeconds is given in whole seconds, so "1" becomes a 1000 ms wait. If the setting is
        /// missing or not a number, int.Parse throws while the object is being constructed.
        /// </summary>
        private readonly int _pollMilliseconds = int.Parse(ConfigurationManager.AppSettings["PollSeconds"]) * 1000;
        /// <summary>
        /// Maps each repository folder name to the revision last checked out, so a repository is
        /// copied again only after a new commit. The map lives only in memory, so a new instance
        /// copies every repository once.
        /// </summary>
        private readonly Dictionary<string, string> _copiedRevisions = new Dictionary<string, string>();
        private readonly ManualResetEvent _stopping = new ManualResetEvent(false);
        private Thread _thread;

        public RunMode RunMode
        {
            get { return Logger.RunMode; }
            set { Logger.RunMode = value; }
        }

        public void Start()
        {
            _thread = new Thread(Poll) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping.Set();
            _thread.Join();
        }

        private void Poll()
        {
            // The do-while scans once right away and then waits. WaitOne returns true as soon as
            // Stop sets the event, which ends the loop without waiting out the rest of the
            // interval.
            do
            {
                try
                {
                    foreach (string folder in Directory.GetDirectories(_repositoriesPath))
                    {
                        // Only a folder holding a "format" file counts as a repository, and other
                        // folders are skipped without a message. If such a folder is rejected by
                        // svnlook, Copy logs it as a failure.
                        if (File.Exists(Path.Combine(folder, "format")))
                            Copy(folder);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEvent("ShadowCopier.Poll", "The repositories could not be read:" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
                }
            }
            while (!_stopping.WaitOne(_pollMilliseconds));
        }

        private void Copy(string repository)
        {
            string name = Path.GetFileName(repository);

            try
            {
                // Trim removes the trailing newline from svnlook's output, so the revision
                // compares equal to the stored value and fits into the -r argument.
                string revision = Run("svnlook", "youngest \"" + repository + "\"").Trim();
                string copied;

                if (_copiedRevisions.TryGetValue(name, out copied) && copied == revision)
                    return;

                string url = new Uri(Path.GetFullPath(repository)).AbsoluteUri;
                Run("svn", "checkout --non-interactive -r " + revision + " \"" + url + "\" \"" + Path.Combine(_shadowCopyPath, name) + "\"");
                // The revision is recorded only after the checkout succeeds. If svn fails, the
                // exception skips this line and the next poll tries again.
                _copiedRevisions[name] = revision;

                Logger.LogEvent("ShadowCopier.Copy", "The shadow copy of " + name + " is at revision " + revision + ".", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Logger.LogEvent("ShadowCopier.Copy", "The shadow copy of " + name + " failed:" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the tool's standard output. A nonzero exit code is turned into an
        /// InvalidOperationException carrying the trimmed standard error, which Copy catches and
        /// logs.
        /// </summary>
        private static string Run(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };

            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new InvalidOperationException(error.Trim());

                return output;
            }
        }
    }
}
