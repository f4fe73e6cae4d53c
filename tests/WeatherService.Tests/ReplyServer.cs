/*
 * Answers HTTP requests on a free local port with the text that the test's function returns for
 * each request. A background loop accepts requests and hands each to its own task. A null reply is
 * held until Dispose completes m_Closing and is then aborted. That lets a test make the service
 * under test wait for an answer that never comes.
 */
namespace BRARIBEX.WeatherService.Tests
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Serves the reply a test gives for each request on 127.0.0.1; a null reply is never
    /// answered until the server is disposed.
    /// </summary>
    internal sealed class ReplyServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string> m_Reply;
        /// <summary>
        /// Completed by Dispose; every request with a null reply waits on it.
        /// </summary>
        private readonly TaskCompletionSource<bool> m_Closing = new TaskCompletionSource<bool>();

        public ReplyServer(Func<HttpListenerRequest, string> reply)
        {
            m_Reply = reply;
            BaseUrl = "http://127.0.0.1:" + Stubs.WeatherServer.FreePort() + "/";
            m_Listener.Prefixes.Add(BaseUrl);
            m_Listener.Start();
            // The constructor returns once the listener is started, so BaseUrl is usable right
            // away.
            Task.Run(Serve);
        }

        public string BaseUrl { get; }

        public void Dispose()
        {
            m_Closing.TrySetResult(true);
            m_Listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Close in Dispose makes this call throw, which ends the loop.
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request runs on its own task, so a held request doesn't stop later ones
                // from being answered.
                _ = Task.Run(async () =>
                {
                    string reply = m_Reply(context.Request);
                    if (reply == null)
                    {
                        await m_Closing.Task;
                        // Aborting drops the connection, so the client sees a failure rather than
                        // an empty reply.
                        context.Response.Abort();
                        return;
                    }
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }
        }
    }
}
