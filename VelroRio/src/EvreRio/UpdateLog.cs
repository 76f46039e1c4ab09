/*
 * Keeps a timestamped text log and two small files in the download temp folder that let a later
 * start resume a stopped run: the current action, read lazily and cached until Clear, and a list
 * of package and product targets. SetAction remembers the previous action so SetLastAction can put
 * it back, and writes the action file for every action but Check and Off. IsAbort reads that file
 * afresh each time, so it sees a stopped Download, Apply or Finalize even while this process is in
 * Check. One lock serializes the log appends, the cached action and the target list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvreRio
{
    /// <summary>
    /// The text log of a run, and the state that a later start reads back from the temp folder: the
    /// action of the run (every action but Check and Off is kept) and the products it targets.
    /// </summary>
    public static class UpdateLog
    {
        public enum LogAction
        {
            None,
            Off,
            Check,
            Download,
            Apply,
            Finalize,
            Rollback,
            Done,
        }

        private const string LOG_FILE = "VelroRio.log";
        private const string ACTION_FILE = "VelroRioAction.txt";
        private const string TARGET_FILE = "VelroRioTarget.txt";

        /// <summary>
        /// SetAction takes this lock and then calls GetAction, which takes it again; a C# lock can
        /// be re-entered on the same thread, so this does not deadlock.
        /// </summary>
        private static readonly object m_lock = new object();
        /// <summary>
        /// Stays false until GetAction first reads the action file; Clear sets it back so the next
        /// GetAction reads the file again.
        /// </summary>
        private static bool m_loaded = false;
        private static LogAction m_action = LogAction.None;
        /// <summary>
        /// For example, with Download in force, SetAction(Check) leaves Download here;
        /// SetLastAction then restores Download and leaves Check here, so a second call swaps them
        /// back.
        /// </summary>
        private static LogAction m_lastAction = LogAction.None;
        private static List<string> m_targetList = new List<string>();

        public static void WriteLog(string title, object value)
        {
            Write(string.Format("{0} : {1}", title, value));
        }

        public static void WriteLog(bool debug, string message)
        {
            Write(message);
        }

        public static void WriteLog(bool debug, string message, UpdateServerResult result)
        {
            Write(string.Format("{0} ({1})", message, result));
        }

        /// <summary>
        /// This run's action; until this run sets one, the action that an earlier run kept.
        /// </summary>
        public static LogAction GetAction()
        {
            lock (m_lock)
            {
                if (!m_loaded)
                {
                    m_action = ReadKeptAction();
                    m_loaded = true;
                }
                return m_action;
            }
        }

        public static void SetAction(LogAction action)
        {
            lock (m_lock)
            {
                m_lastAction = GetAction();
                m_action = action;
                // Check and Off live only in memory, so the file keeps the last lasting action,
                // such as Apply, for a later start to find.
                if (LogAction.Check != action && LogAction.Off != action)
                {
                    File.WriteAllText(GetFilePath(ACTION_FILE), action.ToString());
                }
            }
            WriteLog("Action", action);
        }

        /// <summary>
        /// Puts back the action that was in force before the last SetAction.
        /// </summary>
        public static void SetLastAction()
        {
            SetAction(m_lastAction);
        }

        /// <summary>
        /// True when the kept action tells that a run stopped in Download, Apply or Finalize.
        /// </summary>
        public static bool IsAbort()
        {
            LogAction kept = ReadKeptAction();
            return LogAction.Download == kept || LogAction.Apply == kept || LogAction.Finalize == kept;
        }

        public static bool IsProgressOK()
        {
            LogAction action = GetAction();
            return LogAction.None != action && LogAction.Off != action;
        }

        public static void SetUpdateProductList(string package, string product)
        {
            lock (m_lock)
            {
                // A tab joins package and product; an entry that is already present is not added a
                // second time.
                string target = package + "\t" + product;
                if (!m_targetList.Contains(target))
                {
                    m_targetList.Add(target);
                }
            }
        }

        public static void WriteUpdateProductList()
        {
            lock (m_lock)
            {
                // Overwrites the file with the whole list; an empty list leaves an empty file.
                File.WriteAllLines(GetFilePath(TARGET_FILE), m_targetList.ToArray());
            }
        }

        public static void RecoveryProductList()
        {
            lock (m_lock)
            {
                m_targetList.Clear();
                string path = GetFilePath(TARGET_FILE);
                if (File.Exists(path))
                {
                    // Replaces the list in memory; where the file is missing, the list stays
                    // empty.
                    m_targetList.AddRange(File.ReadAllLines(path));
                }
            }
        }

        public static bool IsUpdateProductList(string package)
        {
            lock (m_lock)
            {
                // The prefix includes the tab, so package "Pkg" does not match the entry
                // "Pkg2\tX".
                return m_targetList.Exists(delegate(string target) { return target.StartsWith(package + "\t"); });
            }
        }

        public static bool IsUpdateProductList(string package, string product)
        {
            lock (m_lock)
            {
                return m_targetList.Contains(package + "\t" + product);
            }
        }

        /// <summary>
        /// Ends the log of this run; the next use reads the kept state again.
        /// </summary>
        public static void Clear()
        {
            WriteLog("Log", "End");
            lock (m_lock)
            {
                // The kept files are left in place; only the cached state is dropped.
                m_loaded = false;
                m_targetList.Clear();
            }
        }

        private static LogAction ReadKeptAction()
        {
            string path = GetFilePath(ACTION_FILE);
            try
            {
                if (File.Exists(path))
                {
                    // The text is trimmed first; a name that is not in LogAction throws
                    // ArgumentException and gives None, as a missing file does.
                    return (LogAction)Enum.Parse(typeof(LogAction), File.ReadAllText(path).Trim());
                }
            }
            catch (ArgumentException)
            {
            }
            return LogAction.None;
        }

        private static void Write(string message)
        {
            lock (m_lock)
            {
                File.AppendAllText(GetFilePath(LOG_FILE), string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }

        private static string GetFilePath(string name)
        {
            string folder = VelroRio.Util.Path.GetDownloadTempPath();
            // Creates the folder where it does not exist yet, so the first write into a fresh temp
            // folder succeeds.
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, name);
        }
    }
}
