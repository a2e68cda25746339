/*
 * Turns one installer stage tag plus "--name value" options into a single tracked event, then
 * flushes it before the process exits. Main reads the options through ParseOpts and sets the
 * reporting config. It then seeds version, setup-file-derived id and session state before building
 * the details through Get. After sending, it waits up to 8000 ms and clears the session on the
 * closing tags. Exceptions are printed to standard error but still end with exit code 0.
 */
using System;
using System.Collections.Generic;
using IxneRen;

namespace InstallerBIHelper
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // args[0] is the stage tag, and this is the only path that returns 1.
                if (args == null || args.Length < 1)
                {
                    Console.Error.WriteLine("usage: InstallerBIHelper.exe <SetupStart|SetupDone|SetupFail|SetupCancel> [options]");
                    return 1;
                }

                var tag = args[0];
                // ParseOpts starts after args[0], so the tag is never read as an option.
                var opts = ParseOpts(args);

                EpBiConfig.TimeOut = 2500;
                // Only the exact value "1" turns logging on. Keys match case-insensitively, so
                // "--Log 1" also counts.
                EpBiConfig.EnableWriteLog = opts.ContainsKey("log") && opts["log"] == "1";

                // EnableAdjust is assigned only when the option is given; otherwise its existing
                // value stays.
                if (opts.ContainsKey("adjust"))
                {
                    EpBiConfig.EnableAdjust = opts["adjust"] == "1";
                }

                EpBiEventData.SetAppVersion(Get(opts, "version"));
                EpBiEventData.SetPcAdIdHashValue(EpBiEventData.ParsePcAdIdFromSetupFileName(Get(opts, "setup")));
                // Tags are compared case-sensitively, so "setupstart" is not treated as a start.
                EpBiEventData.InitInstallerSession(tag == "SetupStart");

                // Fail and Cancel go under the error event name; SetupStart, SetupDone and any
                // unrecognised tag go under the setup-flow name.
                var eventName = (tag == "SetupFail" || tag == "SetupCancel")
                    ? "ZalvevexPc_Error"
                    : "ZalvevexPc_SetupFlow";

                // Every key is always present because Get turns a missing option into an empty
                // string.
                var details = new Dictionary<string, object>
                {
                    ["from"] = "LauncherInstaller",
                    ["tag"] = tag,
                    ["setup"] = Get(opts, "setup"),
                    ["silent"] = Get(opts, "silent"),
                    ["selfUpdate"] = Get(opts, "selfUpdate"),
                    ["currentUser"] = Get(opts, "currentUser"),
                    ["dir"] = Get(opts, "dir"),
                    ["utm_source"] = Get(opts, "utmSource"),
                    ["utm_medium"] = Get(opts, "utmMedium"),
                    ["utm_campaign"] = Get(opts, "utmCampaign")
                };

                var paramInfo = Get(opts, "param");
                // Unlike the fixed keys, param is added only when it is non-empty.
                if (!string.IsNullOrEmpty(paramInfo))
                {
                    details["param"] = paramInfo;
                }

                EpBiManager.TrackEvent(eventName, details);
                EpBiManager.FlushAndWait(8000);

                // Only the three closing tags clear the session; SetupStart and unknown tags leave
                // it in place.
                if (tag == "SetupDone" || tag == "SetupCancel" || tag == "SetupFail")
                {
                    EpBiEventData.ClearInstallerSession();
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 0; // non-blocking for installer flow
            }
        }

        /// <summary>
        /// A missing key yields string.Empty, never null.
        /// </summary>
        private static string Get(Dictionary<string, string> opts, string key)
        {
            string value;
            return opts.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static Dictionary<string, string> ParseOpts(string[] args)
        {
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Tokens not starting with "--" are skipped, and a trailing "--name" with no following
            // token is dropped. For example, ["SetupDone","--silent","1","x","--dir"] yields
            // {silent:"1"}.
            for (int i = 1; i < args.Length; i++)
            {
                var key = args[i];
                if (key == null || !key.StartsWith("--"))
                {
                    continue;
                }

                if (i + 1 >= args.Length)
                {
                    continue;
                }

                // The pre-increment consumes the value so it is not re-read as a key, even if it
                // starts with "--". A repeated key keeps its last value.
                var value = args[++i];
                opts[key.Substring(2)] = value ?? string.Empty;
            }

            return opts;
        }
    }
}
