// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest and its handlers), doing real HTTP through HttpClient.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        string url;
        string method;
        Task task;

        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public string error { get; private set; }
        public bool isDone { get { return task != null && task.IsCompleted; } }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        /// <summary>
        /// Spaces become %20 here, whereas Unity's EscapeURL turns them into '+'.
        /// </summary>
        public static string EscapeURL(string s) { return Uri.EscapeDataString(s); }

        // error stays null on a 2xx answer; else it is the status line, or the failure's message when nothing answers.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            task = Task.Run(async () =>
            {
                try
                {
                    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        if (!response.IsSuccessStatusCode) error = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        if (downloadHandler != null)
                        {
                            downloadHandler.data = body;
                            downloadHandler.isDone = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            });
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Does nothing; Unity's Dispose frees the request's native side and its handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }

        public override bool isDone { get { return request.isDone; } }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public bool isDone { get; internal set; }
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
