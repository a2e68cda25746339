using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using TWDSetup;

namespace IxneRen
{
    /// <summary>
    /// Queues BI events and posts them in order from one background thread.
    /// </summary>
    public static class EpBiManager
    {
        private static readonly Queue<KeyValuePair<string, IDictionary<string, object>>> queue =
            new Queue<KeyValuePair<string, IDictionary<string, object>>>();
        private static readonly object queueLock = new object();
        private static Thread sender;

        /// <summary>True while a dequeued event is being built and posted.</summary>
        private static bool sending;

        /// <summary>
        /// Starts the SDK in its in-memory mode when nothing has started it, queues the event and
        /// returns; the event data is built when the event is sent.
        /// </summary>
        public static void TrackEvent(string eventName, IDictionary<string, object> details)
        {
            if (!EpBiEventData.IsInited)
                EpBiEventData.Init();

            lock (queueLock)
            {
                queue.Enqueue(new KeyValuePair<string, IDictionary<string, object>>(eventName, details));
                if (sender == null)
                {
                    sender = new Thread(SendLoop);
                    sender.IsBackground = true;
                    sender.Start();
                }

                Monitor.PulseAll(queueLock);
            }
        }

        /// <summary>
        /// Blocks until the queue is empty and no post is in flight, or until timeoutMs has passed.
        /// </summary>
        public static void FlushAndWait(int timeoutMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (queueLock)
            {
                while (queue.Count > 0 || sending)
                {
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                        return;
                    Monitor.Wait(queueLock, left);
                }
            }
        }

        private static void SendLoop()
        {
            while (true)
            {
                KeyValuePair<string, IDictionary<string, object>> item;
                lock (queueLock)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queueLock);
                    item = queue.Dequeue();
                    sending = true;
                }

                Send(item.Key, item.Value);

                lock (queueLock)
                {
                    sending = false;
                    Monitor.PulseAll(queueLock);
                }
            }
        }

        /// <summary>
        /// A failed event is logged and dropped; there is no retry.
        /// </summary>
        private static void Send(string eventName, IDictionary<string, object> details)
        {
            string json = string.Empty;
            string result;
            try
            {
                json = new JavaScriptSerializer().Serialize(EpBiEventData.BuildTrackEventData(eventName, details));
                var parameters = new Dictionary<string, object> { { "data", json } };
                using (var response = HttpResponse.sendPost(EpBiConfig.ServerUrl, parameters, EpBiConfig.TimeOut))
                {
                    int status = response == null ? 0 : (int)response.StatusCode;
                    result = response == null ? "no response" : status.ToString();
                    if (status < 200 || status > 299)
                        Logger.Error("BISendFail", eventName + " " + result, false);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                Logger.Error("BIError", "send " + eventName + " fail:" + ex.Message, false);
            }

            if (!EpBiConfig.EnableWriteLog)
                return;

            try
            {
                File.AppendAllText(Path.Combine(GlobalEnv.TempFolderPath, "EpBi.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + json + " " + result + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Logger.Error("BIError", "write log fail:" + ex.Message, false);
            }
        }
    }
}
