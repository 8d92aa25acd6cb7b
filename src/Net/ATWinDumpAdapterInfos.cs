/*
 * Runs the windump tool with -D and parses each line of its output with a regular expression into
 * ATWinDumpAdapter items. TryReload must be called first: it picks the pattern, runs the process
 * through TryGetWinDumpAdapter and stores the result in m_adapterlist, which is null after a
 * failed run. The two TryGetDefault methods then scan that stored list for the first loopback or
 * the first non-loopback entry. The public methods report failures through a bool and an error
 * message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.Net
{
    public class ATWinDumpAdapterInfos
    {
        /// <summary>
        /// Null until a run of TryReload succeeds, which is exactly what AdapterInfoLoaded tests; a
        /// successful run with no matching lines leaves an empty list, not null.
        /// </summary>
        private List<ATWinDumpAdapter> m_adapterlist;

        /// <summary>
        /// Set by TryReload before each run to either the caller's alternative pattern or the
        /// default one.
        /// </summary>
        private Regex m_workingPattern;

        private const string NotLoadedError = "Adapter infos aren't loaded! Use 'TryReload'!";

        private const string NoLoopbackAdapter = "No loopback adapter found!";

        private const string NoStandardAdapter = "No standard adapter found!";

        private const string DefaultWindumpPath = "windump.exe";
        private readonly Log.IATLog Log;

        public IReadOnlyList<ATWinDumpAdapter> AdapterList => m_adapterlist;

        public bool AdapterInfoLoaded => (m_adapterlist != null);

        /// <summary>
        /// Expects an index, a dot, \Device\ and a name, optionally followed by a description in
        /// parentheses. The loopback group is captured either from the name NPF_Loopback or from a
        /// description ending in Loopback Driver; an alternative pattern should define the same
        /// index, name, description and loopback groups.
        /// </summary>
        private Regex m_adapterLineDefaultPattern = new Regex(@"^(?<index>[0-9]+)[.]\\Device\\(?<name>NPF_(?<loopback>Loop[bB]ack)|\S+)(?:|\s*[(](?<description>.+(?<loopback>Loop[bB]ack)\sDriver|.+)[)])$", RegexOptions.Compiled);
        public ATWinDumpAdapterInfos(Log.IATLog a_log = null)
        {
            Log = Atlas.Log.ATLogVerifier.Verify(a_log);
        }
        /// <summary>
        /// A blank path falls back to windump.exe. Any exception clears the stored list and returns
        /// its message; otherwise the result and message of TryGetWinDumpAdapter pass through, and
        /// that call writes m_adapterlist directly through its out parameter.
        /// </summary>
        public bool TryReload(out string a_errorMsg, Regex a_alternativePattern = null, string a_windumpPath = DefaultWindumpPath)
        {
            a_errorMsg = "";
            m_workingPattern = null;
            Log.TRACE(() => $"Args a_alternativePattern:{a_alternativePattern?.ToString()};  a_windumpPath:{a_windumpPath}");
            if (string.IsNullOrWhiteSpace(a_windumpPath))
            {
                a_windumpPath = DefaultWindumpPath;
            }
            try
            {
                m_workingPattern = a_alternativePattern ?? m_adapterLineDefaultPattern;
                return TryGetWinDumpAdapter(a_windumpPath, out m_adapterlist, out a_errorMsg);
            }
            catch (Exception e)
            {
                Log.ERROR(() => e);
                m_adapterlist = null;
                a_errorMsg = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns the first loopback adapter in stored list order, failing with a message when
        /// nothing is loaded or no entry is marked loopback.
        /// </summary>
        public bool TryGetDefaultLoopbackAdapter(out ATWinDumpAdapter a_adapter, out string a_errorMsg)
        {
            a_adapter = null;
            a_errorMsg = "";
            if (!AdapterInfoLoaded)
            {
                a_errorMsg = NotLoadedError;
                return false;
            }

            try
            {
                foreach (var item in m_adapterlist)
                {
                    if (item.IsLoopback)
                    {
                        a_adapter = item;
                        return true;
                    }
                }

                Log.WARNING(() => NoLoopbackAdapter);
                a_errorMsg = NoLoopbackAdapter;
            }
            catch (Exception e)
            {
                Log.ERROR(() => e);
                a_errorMsg = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Mirror of the loopback search: the first entry not marked loopback counts as the
        /// standard adapter.
        /// </summary>
        public bool TryGetDefaultStandardAdapter(out ATWinDumpAdapter a_adapter, out string a_errorMsg)
        {
            a_adapter = null;
            a_errorMsg = "";
            if (!AdapterInfoLoaded)
            {
                a_errorMsg = NotLoadedError;
                return false;
            }

            try
            {
                foreach (var item in m_adapterlist)
                {
                    if (!item.IsLoopback)
                    {
                        a_adapter = item;
                        return true;
                    }
                }

                Log.WARNING(() => NoStandardAdapter);
                a_errorMsg = NoStandardAdapter;
            }
            catch (Exception e)
            {
                Log.ERROR(() => e);
                a_errorMsg = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Starts the tool hidden with redirected output, reads standard output line by line until
        /// it ends, and only then reads standard error, which becomes the returned error text even
        /// on success. Returns true once the process ran through, whether or not any adapter was
        /// found; after an exception the list is null and the result false.
        /// </summary>
        private bool TryGetWinDumpAdapter(string a_windumpPath, out List<ATWinDumpAdapter> a_adapter, out string a_error)
        {
            a_error = "";
            var hasRun = false;
            a_adapter = new List<ATWinDumpAdapter>();
            Process process = null;
            try
            {
                process = new Process {};
                process.StartInfo.FileName = a_windumpPath;
                process.StartInfo.Arguments = "-D";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                Log.TRACE(() => $"Call => {process.StartInfo.FileName} {process.StartInfo.Arguments}");

                var adapterTempList = new Dictionary<int, ATWinDumpAdapter>();
                while (!process.StandardOutput.EndOfStream)
                {
                    var adapterLine = process.StandardOutput.ReadLine();
                    if (!string.IsNullOrEmpty(adapterLine))
                    {
                        Log.TRACE(() => $"Line => {adapterLine}");
                        Match maWinDump = m_workingPattern.Match(adapterLine);
                        if (maWinDump.Success)
                        {
                            var isLoopback = false;
                            var name = "empty";
                            var description = "";
                            int index;
                            // A failed index parse marks the line with -1 so it is skipped below;
                            // name and description fall back to "empty" and the empty string when
                            // their groups are blank.
                            if (!int.TryParse(maWinDump.Groups["index"].ToString(), out index))
                            {
                                index = -1;
                            }
                            if (!string.IsNullOrWhiteSpace(maWinDump.Groups["name"]?.ToString()))
                            {
                                name = maWinDump.Groups["name"].ToString();
                            }
                            if (!string.IsNullOrWhiteSpace(maWinDump.Groups["description"]?.ToString()))
                            {
                                description = maWinDump.Groups["description"].ToString();
                            }
                            if (!string.IsNullOrWhiteSpace(maWinDump.Groups["loopback"]?.ToString()))
                            {
                                // Lower-casing makes both Loopback and LoopBack set the flag.
                                isLoopback = maWinDump.Groups["loopback"].ToString().ToLower() == "loopback";
                            }
                            // Keyed by index, so a repeated index keeps the first line seen: two
                            // lines starting with 3. yield one adapter.
                            if (index != -1 && !adapterTempList.ContainsKey(index))
                            {
                                var item = new ATWinDumpAdapter(index, name, description, isLoopback);
                                Log.TRACE(() => $"ATWinDumpAdapter => {item.ToString()}");
                                adapterTempList.Add(index, item);
                            }
                        }
                        else
                        {
                            Log.ERROR(() => $"Could not match '{adapterLine}' with patter '{m_workingPattern.ToString()}'");
                        }
                    }
                }
                a_error = process.StandardError.ReadToEnd();

                // Waits at most 5000 ms, and the process is closed whether or not it has exited by
                // then.
                process.WaitForExit(5000);
                process.Close();
                if (adapterTempList.Count > 0)
                {
                    a_adapter = adapterTempList.Values.ToList();
                }
                hasRun = true;
            }
            catch (Exception e)
            {
                Log.ERROR(() => e);
                if (string.IsNullOrEmpty(a_error))
                {
                    a_error = e.Message;
                }
                else
                {
                    // Exception text goes after any standard error already collected.
                    a_error = $"{a_error}\r\n{e.Message}";
                }
                if (process != null)
                {
                    process.Close();
                }
            }
            if (!hasRun)
            {
                a_adapter = null;
            }
            return hasRun;
        }
    }

}
