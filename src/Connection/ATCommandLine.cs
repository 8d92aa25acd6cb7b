/*
 * Splits a command line into words, treating whitespace inside double quotes as part of the word
 * and dropping the quote marks. It then turns each word that starts with '-' or '/' into a named
 * flag. A flag's argument comes after the first ':' or '=' in the word, or else from the next word
 * when that word does not itself start with '-' or '/'. ATVersionDateResolver reads the UTC
 * last-write time of the library's assembly file once and hands every caller the same task.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The flags of a command line: "-name value", "/name value", "-name:value" or "-name=value".
    /// Quotes group words; other words are no flags.
    /// </summary>
    public class ATCommandLine
    {
        public ATCommandLine(string a_commandLine)
        {
            var flags = new List<ATCommandLineFlag>();
            List<string> words = Split(a_commandLine ?? string.Empty);
            for (int i = 0; i < words.Count; i++)
            {
                string word = words[i];
                // Words such as "-" or "file.txt" are skipped and become no flag.
                if (word.Length < 2 || (word[0] != '-' && word[0] != '/'))
                {
                    continue;
                }
                // All leading '-' and '/' go, so "--user" and "/-user" both give the name "user".
                string name = word.TrimStart('-', '/');
                // Only the first separator splits: "-server=host:80" gives the name "server" and
                // the argument "host:80".
                int separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator >= 0)
                {
                    flags.Add(new ATCommandLineFlag(name.Substring(0, separator), name.Substring(separator + 1)));
                }
                else if (i + 1 < words.Count && !words[i + 1].StartsWith("-") && !words[i + 1].StartsWith("/"))
                {
                    // ++i consumes the value word. For example, "-port 80 -user" gives port=80 and
                    // then user with a null argument.
                    flags.Add(new ATCommandLineFlag(name, words[++i]));
                }
                else
                {
                    flags.Add(new ATCommandLineFlag(name, null));
                }
            }
            Flags = flags;
        }

        public IEnumerable<ATCommandLineFlag> Flags { get; }

        private static List<string> Split(string a_commandLine)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;
            // The appended space flushes the last word; without it the final word would never be
            // added.
            foreach (char c in a_commandLine + " ")
            {
                // Quote marks never reach a word: -password "a b" gives the argument a b. An
                // unclosed quote keeps the rest of the line in one word.
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word.Length > 0)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                    }
                }
                else
                {
                    word.Append(c);
                }
            }
            return words;
        }
    }

    public class ATCommandLineFlag
    {
        public ATCommandLineFlag(string a_name, string a_argument)
        {
            Name = a_name;
            Argument = a_argument;
        }

        public string Name { get; }

        public string Argument { get; }

        public bool IsFlagIgnoreCase(string a_name) => string.Equals(Name, a_name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The build date of the library, read once in the background.
    /// </summary>
    public static class ATVersionDateResolver
    {
        private static System.Threading.Tasks.Task<DateTime> s_buildDate;

        public static System.Threading.Tasks.Task<DateTime> GetCurrentBuildDateAsync()
        {
            // The first call starts the read; later calls return the stored task, whether finished
            // or not.
            return s_buildDate ?? (s_buildDate = System.Threading.Tasks.Task.Run(() => System.IO.File.GetLastWriteTimeUtc(typeof(ATVersionDateResolver).Assembly.Location)));
        }
    }
}
