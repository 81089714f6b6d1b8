/*
 * Looks up process code titles in tab-separated tables embedded as resources, one table per
 * process code standard. Each public method loads its standard's table into a static concurrent
 * cache on first use and then answers from that cache. Errors are logged and turned into 0 or an
 * empty string.
 */
using System;
using System.Collections.Concurrent;

namespace TerProAdmModule.Utils
{
    public class ProcessCodes
    {
        /// <summary>
        /// Maps each standard to its code-to-title table and is shared by all callers and threads
        /// for the life of the process.
        /// </summary>
        static ConcurrentDictionary<ProcessCodeStandard, ConcurrentDictionary<string, string>> _codesCache = new ConcurrentDictionary<ProcessCodeStandard, ConcurrentDictionary<string, string>>();

        /// <summary>
        /// Count() may be used to check if the standard file was found
        /// and is not empty.
        /// </summary>
        public static int Count(ProcessCodeStandard standard)
        {
            try
            {
                // Two threads can both find the key missing and both load the table; the later
                // store replaces the earlier one, which holds the same content.
                if (!_codesCache.ContainsKey(standard))
                {
                    InitProcessCodeCache(standard);
                }

                // Returns 0 when the resource was missing or empty, because an empty dictionary
                // is stored then.
                return _codesCache[standard].Count;
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error("Initialize process codes failed: " + ex, ex);
            }

            return 0;
        }

        public static string GetTitle(ProcessCodeStandard standard, string processCode)
        {
            try
            {
                if (!_codesCache.ContainsKey(standard))
                {
                    InitProcessCodeCache(standard);
                }

                // An unknown code ends in an empty string, and so does a null code, because
                // ContainsKey throws on null and the catch handles it.
                if (_codesCache[standard].ContainsKey(processCode))
                {
                    return _codesCache[standard][processCode];
                }
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error("Initialize process codes failed: " + ex, ex);
            }

            return "";
        }

        private static void InitProcessCodeCache(ProcessCodeStandard standard)
        {
            if (!_codesCache.ContainsKey(standard))
            {
                // The table is stored once it is filled, so no other thread sees it half loaded. A
                // missing or empty resource stores an empty table, which is never retried.
                var codes = new ConcurrentDictionary<string, string>();

                string normworkProcessTitles;
                switch (standard)
                {
                    case ProcessCodeStandard.Prosess2001:
                        normworkProcessTitles = Utils.ResourceUtil.ReadEmbeddedTextResource("Prosess2001.tsv");
                        break;
                    case ProcessCodeStandard.Prosess2007:
                        normworkProcessTitles = Utils.ResourceUtil.ReadEmbeddedTextResource("Prosess2007.tsv");
                        break;
                    case ProcessCodeStandard.Prosess2012:
                        normworkProcessTitles = Utils.ResourceUtil.ReadEmbeddedTextResource("Prosess2012.tsv");
                        break;
                    // Any other standard value falls back to the 2012 table.
                    default:
                        normworkProcessTitles = Utils.ResourceUtil.ReadEmbeddedTextResource("Prosess2012.tsv");
                        break;
                }

                if (string.IsNullOrEmpty(normworkProcessTitles))
                {
                    _codesCache[standard] = codes;
                    return;
                }
                
                // Both CRLF and LF line endings are accepted, and blank lines are dropped.
                string[] lines = normworkProcessTitles.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Starting at 1 skips the first line as a header.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] row = lines[i].Split('\t');
                    // Only rows with exactly six tab-separated columns count. Column 0 is the code
                    // and column 1 its title; the other columns are ignored.
                    if (row.Length == 6)
                    {
                        string code = row[0];
                        string title = row[1];

                        // When a code repeats, the title from its first row is kept.
                        if (!codes.ContainsKey(code))
                        {
                            codes[code] = title;
                        }
                    }
                }
                _codesCache[standard] = codes;
            }
        }
    }
}
