// Stand-in for the maker's HTTP downloader library (BRARIBEX.HttpDownloader): a real GET through
// System.Net.Http.HttpClient whose result comes back as exactly one event, from a worker thread.
namespace BRARIBEX.HttpDownloader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    public enum HttpDownloaderError
    {
        HDE_CONNECTION_ERROR,
        HDE_HTTP_STATUS_ERROR,
    }

    public class HttpDownloader
    {
        public delegate void Delegate_DownloadFinished(UInt32 taskId, object userData, Stream stream);
        public delegate void Delegate_DownloadFailed(UInt32 taskId, object userData, HttpDownloaderError error);

        public event Delegate_DownloadFinished OnDownloadFinished;
        public event Delegate_DownloadFailed OnDownloadFailed;

        private static readonly HttpClient s_Client = new HttpClient();

        /// <summary>
        /// Starts a GET of url and returns at once. The library passes null for the last two
        /// parameters, and this stand-in does not use them.
        /// </summary>
        public void Download(UInt32 taskId, string url, object userData, string postData, IDictionary<string, string> headers)
        {
            Task.Run(async () =>
            {
                byte[] body;
                try
                {
                    using (HttpResponseMessage response = await s_Client.GetAsync(url))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            OnDownloadFailed?.Invoke(taskId, userData, HttpDownloaderError.HDE_HTTP_STATUS_ERROR);
                            return;
                        }
                        body = await response.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (Exception)
                {
                    OnDownloadFailed?.Invoke(taskId, userData, HttpDownloaderError.HDE_CONNECTION_ERROR);
                    return;
                }
                using (MemoryStream stream = new MemoryStream(body, false))
                {
                    OnDownloadFinished?.Invoke(taskId, userData, stream);
                }
            });
        }
    }
}
