/*
 * Collects the process's command-line options beginning with "--" into a dictionary, pairing each
 * with the next argument unless that argument is itself an option.
 */
using System;
using System.Collections.Generic;

namespace BaldrPatcher.Helpers
{
    public static class CmdUtils
    {
        /// <summary>The command line's "--key [value]" pairs; a key without a value maps to null.</summary>
        public static Dictionary<string, string> GetCommandlineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            var result = new Dictionary<string, string>();
            // Index 0 is the program's own path, so scanning starts at 1.
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                    continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                // ++i consumes the value; "--root DIR --quiet" gives "--root"→"DIR",
                // "--quiet"→null, and a repeated key keeps its last value.
                result[args[i]] = hasValue ? args[++i] : null;
            }
            return result;
        }
    }
}
