// Stand-in for Unity's WWW: a real HTTP GET on a background thread, polled through isDone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        volatile bool done;
        byte[] data;
        string err;

        // Mono's HttpWebRequest blocks pool threads while it resolves and connects: with the pool's few
        // threads, parallel requests (map tiles) would hold up every other request for seconds.
        static WWW() { ThreadPool.SetMinThreads(64, 64); }

        public WWW(string url) : this(url, null, null) { }

        // postData is not sent: the callers only fetch.
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            var th = new Thread(() =>
            {
                try
                {
                    var rq = (HttpWebRequest)WebRequest.Create(url);
                    if (headers != null)
                        foreach (var kv in headers)
                            if (kv.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) rq.UserAgent = kv.Value;
                            else rq.Headers[kv.Key] = kv.Value;
                    using (var rs = (HttpWebResponse)rq.GetResponse())
                    using (var ms = new MemoryStream())
                    {
                        rs.GetResponseStream().CopyTo(ms);
                        data = ms.ToArray();
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse r)
                {
                    err = (int)r.StatusCode + " " + r.StatusDescription;   // Unity's form, e.g. "404 Not Found"
                }
                catch (Exception e) { err = e.Message; }
                done = true;
            }) { IsBackground = true };
            th.Start();
        }

        public bool isDone => done;
        public string error => done ? err : null;
        public byte[] bytes => done ? data ?? new byte[0] : new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }
}
