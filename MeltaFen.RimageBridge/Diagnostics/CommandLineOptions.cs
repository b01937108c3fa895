/*
 * Splits command-line arguments into one command word and a case-insensitive table of --key=value
 * options. The typed getters read options back from that table and return the fallback when a key
 * is absent or its value does not parse.
 */
using System;
using System.Collections.Generic;

namespace MeltaFen.RimageBridge.Diagnostics
{
    public sealed class CommandLineOptions
    {
        public string Command { get; private set; } = "diagnostic";

        private readonly Dictionary<string, string> _options =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static CommandLineOptions Parse(string[] args)
        {
            var options = new CommandLineOptions();

            int start = 0;
            // Only a first argument without the "--" prefix, or "--help", counts as the command.
            // With no arguments, or with an option first, the command stays "diagnostic".
            if (args.Length > 0 && (!args[0].StartsWith("--", StringComparison.Ordinal) || args[0] == "--help"))
            {
                options.Command = args[0];
                start = 1;
            }

            for (int i = start; i < args.Length; i++)
            {
                string arg = args[i];
                if (!arg.StartsWith("--", StringComparison.Ordinal))
                {
                    // Arguments without the -- prefix that come after the command are ignored.
                    continue;
                }

                string body = arg.Substring(2);
                int eq = body.IndexOf('=');
                if (eq >= 0)
                {
                    // Splits at the first =, so --a=b=c stores b=c under a. A repeated key keeps
                    // its last value.
                    options._options[body.Substring(0, eq)] = body.Substring(eq + 1);
                }
                else
                {
                    // A bare flag such as --label is stored as "true", which GetBool reads as
                    // true.
                    options._options[body] = "true";
                }
            }

            return options;
        }

        public string Get(string key, string fallback = null)
        {
            return _options.TryGetValue(key, out string v) ? v : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            // A present but non-numeric value, such as --copies=two, yields the fallback, just as
            // an absent key does.
            return _options.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            return _options.TryGetValue(key, out string v) && bool.TryParse(v, out bool b) ? b : fallback;
        }

        public bool Has(string key)
        {
            return _options.ContainsKey(key);
        }
    }
}
