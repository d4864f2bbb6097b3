/*
 * Wraps WebClient so that an asynchronous byte download is cancelled if it has not finished within
 * TIMEOUT (10000 ms), and carries a caller-supplied key string with the client.
 */
using System;
using System.Net;
using System.Threading;

namespace dcjhelper
{
    /// <summary>
    /// 带超时的WebClient，key保存下载地址
    /// </summary>
    class CWebClient : WebClient
    {
        /// <summary>
        /// 下载超时(毫秒)
        /// </summary>
        static int TIMEOUT = 10000;

        public string key;

        private Timer timeoutTimer;

        public CWebClient(string url)
        {
            key = url;
        }

        /// <summary>
        /// 异步下载，超时未完成则取消
        /// </summary>
        /// <param name="address"></param>
        public void DownloadDataAsyncWithTimeout(Uri address)
        {
            // The timer fires once, because its period is Timeout.Infinite, and calls CancelAsync.
            // The completion handler disposes the timer whether the download finished, failed or
            // was cancelled.
            timeoutTimer = new Timer(state => CancelAsync(), null, TIMEOUT, Timeout.Infinite);
            DownloadDataCompleted += (sender, e) => timeoutTimer.Dispose();
            DownloadDataAsync(address);
        }
    }
}
