/*
 * Builds BI "track" event payloads as nested Hashtables. Each payload combines a per-session
 * sequence counter, a snapshot of machine and system facts, and a public IP fetched in the
 * background. Init or InitInstallerSession must run first: BeginSession sets the start time,
 * device id and session id, then fills mSystemInfo, which BuildTrackEventData copies into every
 * event's general section. In installer mode the session and sequence ids are written to the
 * registry through WindowsUtil so a later process can resume the same session; in Init mode they
 * stay in memory and the registry copies are blanked. The public IP comes from a six-hour registry
 * cache and is refreshed by at most one background fetch per process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using TWDSetup;

namespace IxneRen
{
    public class EpBiEventData
    {
        #region public properties
        /// <summary>
        /// Returns the live dictionary rather than a copy, so a caller that edits it changes what
        /// every later event carries.
        /// </summary>
        public static Dictionary<string, object> SystemInfo
        {
            get { return mSystemInfo; }
        }

        /// <summary>SDK 会话 ID（用于 BI track general._sessionId）</summary>
        public static string SessionId
        {
            // sessionId is null until BeginSession runs, so callers before initialisation get an
            // empty string.
            get { return sessionId ?? string.Empty; }
        }

        /// <summary>PcAdId 哈希值（用于 BI track general._pcAdId）</summary>
        public static string PcAdId
        {
            get { return pcAdIdHashValue ?? string.Empty; }
        }

        /// <summary>
        /// Becomes true at the end of the first BeginSession; nothing in this class sets it back to
        /// false.
        /// </summary>
        public static bool IsInited
        {
            get { return inited; }
        }

        #endregion

        #region Win32 API

        /// <summary>
        /// GetBoardUuid calls this twice: first with a null buffer and size 0 to learn the needed
        /// size, then with an allocated buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableID,
            IntPtr pFirmwareTableBuffer, uint bufferSize);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// The call only succeeds if dwLength already holds the struct size, which is why both
        /// memory helpers set it before calling.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Field order and types must mirror the native structure because layout is sequential;
        /// only ullTotalPhys and ullAvailPhys are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        #endregion

        #region private properties
        /// <summary>
        /// Registry value names used through WindowsUtil; renaming any of them orphans values
        /// already stored on existing machines.
        /// </summary>
        private static readonly string KEY_BI_REG_DEVICE_ID = "BI_REG_DEVICE_ID";
        private static readonly string KEY_BI_REG_INSTALLTIME = "BI_REG_INSTALLTIME";
        private static readonly string KEY_BI_REG_SESSION_ID = "BI_REG_SESSION_ID";
        private static readonly string KEY_BI_REG_SEQUENCE_ID = "BI_REG_SEQUENCE_ID";

        private static readonly string EventType = "track";
        /// <summary>
        /// Filled by InitSystemInfo and cleared at each BeginSession; SetAppVersion can overwrite
        /// its _appVersion entry between sessions.
        /// </summary>
        private static Dictionary<string, object> mSystemInfo = new Dictionary<string, object>();
        /// <summary>
        /// Captured at the start of every BeginSession and reported as _sdkStartTime.
        /// </summary>
        private static string sdkStartTime;

        /// <summary>同一会话内 BI track 的 _sequenceId，自 1 起单调递增</summary>
        private static int sequenceId;

        /// <summary>会话级 _sessionId，InitInstallerSession(true) 生成新 UUID；false 从注册表续用</summary>
        private static string sessionId;

        /// <summary>
        /// Resolved again on every BeginSession, which also rewrites the registry copy as a side
        /// effect.
        /// </summary>
        private static string deviceId;
        private static bool inited;
        /// <summary>
        /// Guards the increment, read and optional registry save in BuildTrackEventData so
        /// concurrent events get distinct sequence numbers.
        /// </summary>
        private static readonly object sequenceLock = new object();

        /// <summary>本次安装包 PcAdId</summary>
        private static string pcAdIdHashValue = string.Empty;

        /// <summary>外部设置的 _appVersion，为空时回退为自身进程版本</summary>
        private static string appVersionOverride = string.Empty;

        /// <summary>是否持久化 sessionId/sequenceId 到注册表（Init 为内存模式；InitInstallerSession 启用）</summary>
        private static bool persistSequenceToReg;

        #endregion

        public static void Init()
        {
            // Memory-only mode: a fresh id every call, and the registry session values are
            // blanked, so a later InitInstallerSession(false) finds nothing and starts a new
            // session.
            BeginSession(newSession: true, persistToReg: false);
        }

        /// <summary>
        /// newSession 时生成新 UUID 并重置 sequenceId；
        /// 否则从注册表续用（sessionId + sequenceId 均持久化）。
        /// </summary>
        public static void InitInstallerSession(bool newSession)
        {
            BeginSession(newSession, persistToReg: true);
        }

        private static void BeginSession(bool newSession, bool persistToReg)
        {
            // Taken before the system snapshot so _sdkStartTime marks the start of this session,
            // not the end of the slow hardware queries.
            sdkStartTime = UnixMsString();
            persistSequenceToReg = persistToReg;
            deviceId = GetDeviceId();

            if (newSession)
            {
                sessionId = Guid.NewGuid().ToString();
                // Starts at 0 because BuildTrackEventData increments before reading, so the first
                // event of the session carries _sequenceId 1.
                sequenceId = 0;
                if (persistToReg)
                {
                    WindowsUtil.SetRegedit(KEY_BI_REG_SESSION_ID, sessionId);
                    // Stores 0 so a later resume continues from 1 instead of from the previous
                    // session's counter.
                    SaveInstallerSequenceId(0);
                }
                else
                {
                    ClearInstallerSession();
                }
            }
            else
            {
                // The session id is loaded before the counter on purpose: if no id is stored,
                // LoadInstallerSessionId creates one and resets the stored counter to 0, which the
                // next line then reads.
                sessionId = LoadInstallerSessionId();
                sequenceId = LoadInstallerSequenceId();
            }

            // Required because InitSystemInfo returns early on a non-empty dictionary; without the
            // clear a second BeginSession would keep the old device id and start time.
            mSystemInfo.Clear();
            InitSystemInfo();
            // Set last, so IsInited turns true only after the ids and the snapshot are in place.
            inited = true;
        }

        /// <summary>
        /// 设置上报的 _appVersion；未设置时回退为自身进程 ProductVersion。
        /// </summary>
        public static void SetAppVersion(string version)
        {
            // Null becomes empty, which makes ResolveAppVersion fall back to the process version.
            appVersionOverride = version ?? string.Empty;
            // Only a non-empty version is written into the snapshot; clearing the override leaves
            // the previously stored _appVersion, and that value still wins in BuildTrackEventData
            // until the next BeginSession.
            if (mSystemInfo != null && !string.IsNullOrEmpty(appVersionOverride))
                mSystemInfo["_appVersion"] = appVersionOverride;
        }

        /// <summary>
        /// Order of preference: explicit override, then ProductVersion, then FileVersion of the
        /// running executable, then an empty string.
        /// </summary>
        private static string ResolveAppVersion()
        {
            if (!string.IsNullOrEmpty(appVersionOverride))
                return appVersionOverride;
            // Any exception, such as a failure reading MainModule, is swallowed and ends in the
            // empty-string result.
            try
            {
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                {
                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                    if (!string.IsNullOrEmpty(fvi.ProductVersion))
                        return fvi.ProductVersion;
                    if (!string.IsNullOrEmpty(fvi.FileVersion))
                        return fvi.FileVersion;
                }
            }
            catch { }
            return string.Empty;
        }

        public static void SetPcAdIdHashValue(string hashValue)
        {
            // Stored as given, with null mapped to empty; it is read afresh by every
            // BuildTrackEventData call.
            pcAdIdHashValue = hashValue ?? string.Empty;
        }

        /// <summary>
        /// Produces {type, appId, event, uuid, params:{general, personal}}. Each call consumes a
        /// sequence number whether or not the event is later sent. For example, after
        /// InitInstallerSession(true) the first call carries 1 and leaves "1" in the registry, so a
        /// resumed process continues at 2.
        /// </summary>
        public static Hashtable BuildTrackEventData(string eventName, IDictionary<string, object> personalExtra)
        {
            int seq;
            lock (sequenceLock)
            {
                sequenceId++;
                seq = sequenceId;
                if (persistSequenceToReg)
                    SaveInstallerSequenceId(sequenceId);
            }
            Hashtable general = new Hashtable
            {
                { "_sessionId", sessionId },
                { "_availMemory", GetAvailMemoryMb() },
                { "_sequenceId", seq },
                { "_eventTime", UnixMsString() },          // 毫秒时间戳（BI 上报时刷新）
                { "_pcAdId", pcAdIdHashValue },
                { "_appVersion", ResolveAppVersion() }     // 游戏版号
            };

            // May block for up to PublicIpWaitMs on the first call when no IP is known yet; when
            // the IP is still empty, _ip is left out entirely.
            string egressIp = GetEgressIp();
            if (!string.IsNullOrEmpty(egressIp))
                general["_ip"] = egressIp;

            // Snapshot entries are copied after the per-event fields, so a matching key replaces
            // them; this is how the stored _appVersion overrides the one resolved just above.
            // Empty keys and null values are skipped.
            foreach (var item in mSystemInfo.Where(item => !string.IsNullOrEmpty(item.Key) && item.Value != null))
                general[item.Key] = item.Value;

            // gameId is added first, so a personalExtra entry named gameId replaces it. Extras
            // with empty keys or null values are dropped.
            Hashtable personal = new Hashtable { { "gameId", EpBiConfig.GameId } };
            if (personalExtra != null)
            {
                foreach (var kv in personalExtra)
                {
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                        personal[kv.Key] = kv.Value;
                }
            }

            // The uuid is new for every event and is unrelated to the session id.
            return new Hashtable
            {
                { "type", EventType },
                { "appId", EpBiConfig.AppId },
                { "event", eventName },
                { "uuid", Guid.NewGuid().ToString() },
                {
                    "params", new Hashtable
                    {
                        { "general", general },
                        { "personal", personal }
                    }
                }
            };
        }

        #region 初始化系统信息

        private static void InitSystemInfo()
        {
            // Guard against refilling; BeginSession clears the dictionary first so that each
            // session takes a fresh snapshot.
            if (mSystemInfo.Count > 0)
                return;

            // One try covers all keys. Helpers without their own catch, such as GetInstallTime,
            // can end the block early; keys already set stay and the rest are missing from this
            // session's events.
            try
            {
                mSystemInfo["_deviceId"] = deviceId;
                mSystemInfo["_installTime"] = GetInstallTime();
                mSystemInfo["_machineId"] = GetMachineId();
                mSystemInfo["_packageName"] = EpBiConfig.PackageName;
                mSystemInfo["_platform"] = EpBiConfig.PlatformName;
                mSystemInfo["_appVersion"] = ResolveAppVersion();
                mSystemInfo["_width"] = GetScreenWidth();
                mSystemInfo["_height"] = GetScreenHeight();
                mSystemInfo["_ram"] = GetRamMb();
                mSystemInfo["_osVersion"] = GetOsVersion();
                mSystemInfo["_disk"] = GetDiskInfo();
                mSystemInfo["_model"] = SafeDeviceModel();
                // The cast truncates toward zero, so UTC+5:30 gives 5.5 → 5 and UTC−3:30 gives
                // −3.5 → −3.
                mSystemInfo["_zoneOffset"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
                // Falls back to the current time when InitSystemInfo runs without sdkStartTime
                // having been set.
                mSystemInfo["_sdkStartTime"] = sdkStartTime ?? UnixMsString();
                // _localIp：多个本机 IPv4 用 "," 分隔（最多 3 个）
                mSystemInfo["_localIp"] = GetLocalIp();
                mSystemInfo["_boardUuid"] = GetBoardUuid();
                mSystemInfo["_mac"] = GetMacAddresses();
            }
            catch (Exception ex)
            {
                Logger.Error("BIError", ex.Message, false);
            }

            // Placed outside the try so the public IP lookup starts even when a system getter
            // failed.
            InitPublicIp();
        }

        #endregion

        #region basic info

        /// <summary>
        /// BI _deviceId：与 _machineId 同源（主板 UUID → 注册表 → 新建 GUID），见 <see cref="ResolveMachineId"/>。
        /// </summary>
        public static string GetDeviceId()
        {
            // Unlike GetMachineId this has no catch, so a registry failure propagates out of
            // BeginSession.
            return ResolveMachineId();
        }

        public static string GetMachineId()
        {
            // Runs the same resolution again, so _deviceId and _machineId normally match; a
            // failure here yields an empty _machineId instead of an exception.
            try
            {
                return ResolveMachineId();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 先取主板 UUID，再取注册表，最后新建 GUID，并写回注册表。
        /// </summary>
        private static string ResolveMachineId()
        {
            // Order of preference: the id from WindowsUtil.GetMachineID, then the stored registry
            // value, then a new GUID.
            string machineId = WindowsUtil.GetMachineID("");

            if (string.IsNullOrEmpty(machineId))
            {
                machineId = WindowsUtil.GetRegedit(KEY_BI_REG_DEVICE_ID, "");
            }

            if (string.IsNullOrEmpty(machineId))
            {
                machineId = Guid.NewGuid().ToString();
            }

            // Written on every call, even when the value came from the registry, so a later
            // fallback to the registry returns the same id.
            WindowsUtil.SetRegedit(KEY_BI_REG_DEVICE_ID, machineId);
            return machineId;
        }

        /// <summary>
        /// When no id is stored, a new one is created and the stored counter is reset to 0 so the
        /// new session does not inherit an old sequence.
        /// </summary>
        private static string LoadInstallerSessionId()
        {
            string sid = WindowsUtil.GetRegedit(KEY_BI_REG_SESSION_ID, "");
            if (!string.IsNullOrEmpty(sid))
                return sid;

            sid = Guid.NewGuid().ToString();
            WindowsUtil.SetRegedit(KEY_BI_REG_SESSION_ID, sid);
            SaveInstallerSequenceId(0);
            return sid;
        }

        public static void ClearInstallerSession()
        {
            // Writes empty strings rather than deleting values; LoadInstallerSessionId treats ""
            // as missing, and LoadInstallerSequenceId fails to parse it and returns 0.
            WindowsUtil.SetRegedit(KEY_BI_REG_SESSION_ID, "");
            WindowsUtil.SetRegedit(KEY_BI_REG_SEQUENCE_ID, "");
        }

        /// <summary>从注册表读取当前 sequenceId</summary>
        private static int LoadInstallerSequenceId()
        {
            // Unparsable or negative values become 0: "abc" → 0, "-5" → 0, "42" → 42, and the next
            // event then carries 43.
            string raw = WindowsUtil.GetRegedit(KEY_BI_REG_SEQUENCE_ID, "0");
            int val;
            if (!int.TryParse(raw, out val) || val < 0)
                return 0;
            return val;
        }

        private static void SaveInstallerSequenceId(int value)
        {
            WindowsUtil.SetRegedit(KEY_BI_REG_SEQUENCE_ID, value.ToString());
        }

        /// <summary>
        /// TWD.Survivors_xxxxxxxx.exe → xxxxxxxx；twdsetup_xxxxxxxx.exe → xxxxxxxx。
        /// </summary>
        public static string ParsePcAdIdFromSetupFileName(string setupFileName)
        {
            // Example: "C:\dl\twdsetup_72e8ad97 (1).exe" → file name → ".exe" stripped →
            // CleanSetupFileName cuts at the space → "twdsetup_72e8ad97" → the pattern captures
            // "72e8ad97". The suffix must be 4–32 ASCII letters or digits; anything else, such as
            // a hyphen inside it, returns an empty string.
            if (string.IsNullOrEmpty(setupFileName))
                return string.Empty;

            string fileName = Path.GetFileName(setupFileName);
            // The extension is removed before cleaning because CleanSetupFileName would otherwise
            // leave ".exe" on names without a space or parenthesis.
            if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                fileName = fileName.Substring(0, fileName.Length - 4);

            fileName = CleanSetupFileName(fileName);
            // 兼容 TWD.Survivors_xxx / TWD.Survivors.V1.9.2.0_xxx / twdsetup_72e8ad97
            var pattern = new Regex(@"^(?:TWD\.Survivors(?:\.V\d+(?:\.\d+)*)?|twdsetup)_([A-Za-z0-9]{4,32})$",
                RegexOptions.IgnoreCase);
            var m = pattern.Match(fileName);
            if (!m.Success)
                return string.Empty;
            return m.Groups[1].Value;
        }

        public static string CleanSetupFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            name = name.Trim();
            // Cuts only when the space or '(' is past index 0, so a name that starts with '(' is
            // kept whole; leading spaces are already gone because of the first Trim.
            // "twdsetup_ab12cd(2)" → "twdsetup_ab12cd".
            int index = name.IndexOf(' ');
            if (index > 0)
                name = name.Substring(0, index);

            index = name.IndexOf('(');
            if (index > 0)
                name = name.Substring(0, index);

            return name.Trim();
        }

        private static string GetInstallTime()
        {
            // The first run on a machine stores the current time; every later call returns that
            // stored value, so the result marks the first run that reached here.
            string val = WindowsUtil.GetRegedit(KEY_BI_REG_INSTALLTIME, "");
            if (string.IsNullOrEmpty(val))
            {
                val = UnixMsString();
                WindowsUtil.SetRegedit(KEY_BI_REG_INSTALLTIME, val);
            }

            return val;
        }

        #endregion

        #region system info

        private static string UnixMsString()
        {
            // Milliseconds since the Unix epoch as a decimal string; Convert.ToInt64 rounds the
            // double, so 1499.6 ms gives "1500".
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds)
                .ToString();
        }

        private static string GetRamMb()
        {
            try
            {
                var memStatus = new MEMORYSTATUSEX();
                memStatus.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref memStatus))
                {
                    // Integer division twice, so 17,179,869,184 bytes becomes 16384; the result is
                    // a string, and it is empty when the call fails.
                    ulong mb = memStatus.ullTotalPhys / 1024 / 1024;
                    return mb.ToString();
                }

                return "";
            }
            catch
            {
                return "";
            }
        }

        private static string GetOsVersion()
        {
            try
            {
                // Build 22000 or higher is reported as win11 because that release still reports
                // major version 10. A missing value takes the "0" default and fails the threshold.
                object build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "CurrentBuild", "0");
                int buildNumber;
                if (build != null && int.TryParse(build.ToString(), out buildNumber) && buildNumber >= 22000)
                    return "win11";
            }
            catch
            {
            }

            try
            {
                // Reached when the build check does not match or throws.
                if (Environment.OSVersion.Version.Major >= 10)
                    return "win10";
            }
            catch
            {
            }

            return "windows";
        }

        /// <summary>_disk：当前目录所在磁盘 空闲/总容量（单位 MB）</summary>
        private static string GetDiskInfo()
        {
            try
            {
                // Uses the drive of the current working directory, which is not necessarily the
                // install target. Result format is "free/total" in MB, e.g. "51200/244198".
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.CurrentDirectory));
                long free = drive.AvailableFreeSpace / 1024 / 1024L;
                long total = drive.TotalSize / 1024 / 1024L;
                return free + "/" + total;
            }
            catch
            {
                return "";
            }
        }

        private static string SafeDeviceModel()
        {
            try
            {
                // Non-string registry values fail the as-cast and become "".
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", "")
                       as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        #endregion

        #region public ip from http request

        private static readonly string KEY_BI_REG_PUBLIC_IP = "BI_REG_PUBLIC_IP";
        private static readonly string KEY_BI_REG_PUBLIC_IP_TIME = "BI_REG_PUBLIC_IP_TIME";
        private static readonly string[] PublicIpUrls =
        {
            "https://api.ipify.org",
            "https://ip.3322.net",
            "http://members.3322.org/dyndns/getip",
            "https://myip.ipip.net"
        };
        /// <summary>
        /// Timing rules: each request gets 900 ms, no new request starts after 3 s, the first
        /// caller waits at most 1 s, and the cache lives 6 hours (21,600,000 ms).
        /// </summary>
        private const int PublicIpRequestTimeoutMs = 900;
        private const int PublicIpFetchTimeoutMs = 3000;
        private const int PublicIpWaitMs = 1000;
        private const long PublicIpCacheTtlMs = 6L * 60 * 60 * 1000;
        /// <summary>
        /// 0 = not started, 1 = running, 2 = finished or failed to start. Nothing sets it back to
        /// 0, so the fetch runs at most once per process, even across several BeginSession calls.
        /// </summary>
        private static int publicIpFetchState;
        /// <summary>
        /// Set to 1 by the first caller that waits, so later calls that still find no IP return at
        /// once instead of blocking again.
        /// </summary>
        private static int publicIpWaited;

        /// <summary>获取的外网IP</summary>
        private static volatile string publicIp = string.Empty;
        /// <summary>
        /// May be empty until the cache load or the background fetch supplies a value.
        /// </summary>
        public static string PublicIp
        {
            get { return publicIp; }
        }
        private static void InitPublicIp()
        {
            try
            {
                // A valid cached IP is used right away so early events need not wait; the fetch
                // below still runs to refresh it.
                publicIp = LoadCachedPublicIp();
            }
            catch
            {
            }
            StartFetchPublicIp();
        }
        private static string GetEgressIp()
        {
            StartFetchPublicIp();
            // Exchange returns the previous value, so only the first caller sees 0 and polls every
            // 30 ms for up to a second.
            if (string.IsNullOrEmpty(publicIp) && Interlocked.Exchange(ref publicIpWaited, 1) == 0)
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(PublicIpWaitMs);
                while (string.IsNullOrEmpty(publicIp) && DateTime.UtcNow < until)
                    Thread.Sleep(30);
            }
            return publicIp ?? string.Empty;
        }
        private static void StartFetchPublicIp()
        {
            // CompareExchange moves the state from 0 to 1 for exactly one caller, so concurrent
            // callers start a single thread.
            if (Interlocked.CompareExchange(ref publicIpFetchState, 1, 0) != 0)
                return;
            try
            {
                var thread = new Thread(FetchPublicIp);
                // A background thread does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                // Marked finished so no later caller tries again.
                publicIpFetchState = 2;
                Logger.Error("BIError", "start fetch public ip fail:" + ex.Message, false);
            }
        }
        private static void FetchPublicIp()
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(PublicIpFetchTimeoutMs);
                foreach (string url in PublicIpUrls)
                {
                    // The deadline is checked only before each request, so a request started just
                    // before the 3 s mark is not cut short here.
                    if (DateTime.UtcNow >= deadline)
                        break;

                    string response = HttpResponse.sendGet(url, PublicIpRequestTimeoutMs);
                    string ip = ExtractPublicIp(response);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // Cached before publishing; the first endpoint that yields a usable IP
                        // ends the loop. An exception from any request ends the whole loop, so
                        // later endpoints are not tried.
                        SaveCachedPublicIp(ip);
                        publicIp = ip;
                        Logger.Log("BI public ip=" + ip + " url=" + url);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("BIError", "fetch public ip fail:" + ex.Message, false);
            }
            finally
            {
                // Runs on success, failure or exception, so the state reaches 2 once the thread
                // ends.
                Interlocked.Exchange(ref publicIpFetchState, 2);
            }
        }
        private static string ExtractPublicIp(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // Strips whitespace plus BOM and zero-width characters that some plain-text responses
            // carry.
            text = text.Trim().Trim('\uFEFF', '\u200B');
            var match = Regex.Match(text, @"\b(?:\d{1,3}\.){3}\d{1,3}\b");
            if (match.Success && IsPublicIpv4(match.Value))
                return match.Value;

            IPAddress ipv6;
            // IPv6 is accepted only when the whole trimmed text parses as an address and it is not
            // link-local, site-local or loopback.
            if (IPAddress.TryParse(text, out ipv6) &&
                ipv6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 &&
                !ipv6.IsIPv6LinkLocal &&
                !ipv6.IsIPv6SiteLocal &&
                !IPAddress.IsLoopback(ipv6))
            {
                return ipv6.ToString();
            }

            return string.Empty;
        }
        private static bool IsPublicIpv4(string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] b = address.GetAddressBytes();
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224)
                return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                return false;
            if (b[0] == 192 && b[1] == 168)
                return false;
            if (b[0] == 169 && b[1] == 254)
                return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                return false;
            return true;
        }
        private static string LoadCachedPublicIp()
        {
            string ip = WindowsUtil.GetRegedit(KEY_BI_REG_PUBLIC_IP, "");
            // Only IPv4 passes this check, so an IPv6 address saved by the fetch is not reused
            // from the cache.
            if (string.IsNullOrEmpty(ip) || !IsPublicIpv4(ip))
                return string.Empty;

            long cacheTime;
            if (!long.TryParse(WindowsUtil.GetRegedit(KEY_BI_REG_PUBLIC_IP_TIME, "0"), out cacheTime))
                return string.Empty;

            long now;
            // Rejects timestamps in the future (clock moved back) and entries older than the TTL.
            // For example, an entry cached at T is used at T+5h and ignored at T+7h.
            if (!long.TryParse(UnixMsString(), out now) || now < cacheTime || now - cacheTime > PublicIpCacheTtlMs)
                return string.Empty;

            return ip;
        }
        private static void SaveCachedPublicIp(string ip)
        {
            // Registry failures are ignored; the in-memory IP is still published by the caller.
            try
            {
                WindowsUtil.SetRegedit(KEY_BI_REG_PUBLIC_IP, ip);
                WindowsUtil.SetRegedit(KEY_BI_REG_PUBLIC_IP_TIME, UnixMsString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// 获取外网 IP；尚未获取到时首次最多等待 1 秒。
        /// </summary>
        public static string TryGetEgressIp()
        {
            return GetEgressIp();
        }

        #endregion

        #region local ip / mac (本地拿，IPv4，最多 3 个，英文逗号分隔)

        /// <summary>
        /// Interfaces are kept only when up and not loopback or tunnel. Only IPv4 addresses count,
        /// excluding 127.x and 169.254.x, deduplicated in enumeration order. The result is empty
        /// when none qualify.
        /// </summary>
        private static string GetLocalIp()
        {
            try
            {
                var ips = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null ||
                        nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    IPInterfaceProperties props;
                    try { props = nic.GetIPProperties(); }
                    catch { continue; }
                    if (props == null) continue;
                    foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                    {
                        IPAddress addr = ua == null ? null : ua.Address;
                        if (addr == null || addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        string ip = addr.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        if (!ips.Contains(ip)) ips.Add(ip);
                        if (ips.Count >= 3) break;
                    }
                    if (ips.Count >= 3) break;
                }
                return string.Join(",", ips.ToArray());
            }
            catch { return ""; }
        }

        private static string GetMacAddresses()
        {
            try
            {
                var macs = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic == null ||
                        nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    PhysicalAddress phys;
                    try { phys = nic.GetPhysicalAddress(); }
                    catch { continue; }
                    if (phys == null) continue;
                    byte[] b = phys.GetAddressBytes();
                    // Only 6-byte addresses count, and all-zero ones are skipped. Bytes 00 1A 2B
                    // 3C 4D 5E become "00:1A:2B:3C:4D:5E"; at most three are joined with commas.
                    if (b == null || b.Length != 6) continue;
                    bool allZero = true;
                    for (int i = 0; i < b.Length; i++)
                    {
                        if (b[i] != 0) { allZero = false; break; }
                    }
                    if (allZero) continue;
                    string mac = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                        b[0], b[1], b[2], b[3], b[4], b[5]);
                    if (!macs.Contains(mac)) macs.Add(mac);
                    if (macs.Count >= 3) break;
                }
                return string.Join(",", macs.ToArray());
            }
            catch { return ""; }
        }

        #endregion

        #region SMBIOS System UUID

        private static string GetBoardUuid()
        {
            try
            {
                uint needed = GetSystemFirmwareTable(0x52534D42, 0, IntPtr.Zero, 0); // 'RSMB'
                // A zero size means no table is available; sizes over 1 MiB are refused before
                // allocating.
                if (needed == 0 || needed > 1024 * 1024) return "";
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // Only the bytes actually written are copied, since they can be fewer than
                    // needed.
                    uint written = GetSystemFirmwareTable(0x52534D42, 0, buf, needed);
                    if (written == 0) return "";
                    byte[] raw = new byte[(int)written];
                    Marshal.Copy(buf, raw, 0, (int)written);
                    return ParseSmbiosSystemUuid(raw);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 解析原始 SMBIOS Structure Table，返回 Type 1（System）的 UUID 字段（结构内偏移 8）。
        /// 全 0xFF / 全 0x00 视为无效（VM / 刷机板常见）。
        /// </summary>
        private static string ParseSmbiosSystemUuid(byte[] raw)
        {
            // The buffer starts with an 8-byte header whose bytes 4–7 hold the table length;
            // structures follow, and the walk is clamped to the shorter of the buffer and the
            // declared length.
            if (raw == null || raw.Length < 12) return "";
            int tableLength = BitConverter.ToInt32(raw, 4);
            int tableStart = 8;
            int tableEnd = Math.Min(raw.Length, tableStart + tableLength);
            int offset = tableStart;
            while (offset + 4 <= tableEnd)
            {
                byte type = raw[offset];
                byte len = raw[offset + 1];
                // A formatted length under 4 cannot hold a structure header, so the walk stops
                // rather than loop in place.
                if (len < 4) break;

                // Type 1 needs a formatted area of at least 25 bytes so the 16 UUID bytes at
                // offsets 8–23 lie inside it.
                if (type == 1 && len >= 25 && offset + 24 <= tableEnd)
                {
                    string uuid = FormatSmbiosUuid(raw, offset + 8);
                    return IsPlaceholderUuid(uuid) ? "" : uuid;
                }

                // 跳过 formatted area
                int stringsStart = offset + len;
                // 跳过字符串区（双 0 结尾）
                int sEnd = stringsStart;
                // Each structure ends with strings terminated by a double zero; one with no
                // strings is just "00 00". If no terminator appears, sEnd stops at tableEnd − 1
                // and the outer condition ends the walk.
                while (sEnd + 1 < tableEnd)
                {
                    if (raw[sEnd] == 0 && raw[sEnd + 1] == 0) { sEnd += 2; break; }
                    sEnd++;
                }
                offset = sEnd;
                if (type == 0x7F) break; // End-of-Table
            }
            return "";
        }

        /// <summary>SMBIOS UUID：前三段按小端字节序读取，其余按字节顺序输出。</summary>
        private static string FormatSmbiosUuid(byte[] data, int offset)
        {
            // BitConverter reads in machine byte order, which is little-endian on Windows. Bytes
            // 78 56 34 12 BC 9A F0 DE 01 02 03 04 05 06 07 08 give
            // "12345678-9ABC-DEF0-0102-030405060708".
            uint time_low = BitConverter.ToUInt32(data, offset);
            ushort time_mid = BitConverter.ToUInt16(data, offset + 4);
            ushort time_hi = BitConverter.ToUInt16(data, offset + 6);
            return string.Format("{0:X8}-{1:X4}-{2:X4}-{3:X2}{4:X2}-{5:X2}{6:X2}{7:X2}{8:X2}{9:X2}{10:X2}",
                time_low, time_mid, time_hi, data[offset + 8], data[offset + 9],
                data[offset + 10], data[offset + 11], data[offset + 12], data[offset + 13],
                data[offset + 14], data[offset + 15]);
        }

        private static bool IsPlaceholderUuid(string uuid)
        {
            if (string.IsNullOrEmpty(uuid)) return true;
            // After dashes are removed, the id counts as a placeholder only if every digit is '0',
            // or every digit is 'F' in either case.
            string digits = uuid.Replace("-", "");
            bool allZero = true, allFF = true;
            foreach (char c in digits)
            {
                if (c != '0') allZero = false;
                if (c != 'F' && c != 'f') allFF = false;
            }
            return allZero || allFF;
        }

        #endregion

        #region runtime helpers

        /// <summary>主屏宽度（像素）；GetSystemMetrics(SM_CXSCREEN)=0，异常时回退 0</summary>
        private static int GetScreenWidth()
        {
            // Read once per session in InitSystemInfo, so a resolution change later in the session
            // is not reflected in events.
            try { return GetSystemMetrics(0); } catch { return 0; }
        }

        /// <summary>主屏高度（像素）；GetSystemMetrics(SM_CYSCREEN)=1，异常时回退 0</summary>
        private static int GetScreenHeight()
        {
            try { return GetSystemMetrics(1); } catch { return 0; }
        }

        /// <summary>当前可用物理内存（MB）</summary>
        private static string GetAvailMemoryMb()
        {
            // Unlike _ram, this is queried on every event. It is a string such as "8192", or empty
            // when the call fails.
            try
            {
                var memStatus = new MEMORYSTATUSEX();
                memStatus.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref memStatus))
                {
                    ulong mb = memStatus.ullAvailPhys / 1024 / 1024;
                    return mb.ToString();
                }
            }
            catch
            {
            }

            return "";
        }

        #endregion
    }
}
