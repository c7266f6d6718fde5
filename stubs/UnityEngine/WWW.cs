// Stand-in for the Unity engine (not Unity): WWW, a real HTTP request (HttpClient) that runs while
// frames go on.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        string requestError;
        byte[] body = new byte[0];

        public WWW(string url) : this(url, null, null)
        {
        }

        /// <summary>
        /// POSTs postData when it is given, else GETs the url.
        /// </summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null)
                request.Content = new ByteArrayContent(postData);
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            Task.Run(() => Send(request));
        }

        async Task Send(HttpRequestMessage request)
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(request, cancel.Token))
                {
                    body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    if (!response.IsSuccessStatusCode)
                        requestError = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                requestError = e.Message;
            }
            done = true;
        }

        public bool isDone
        {
            get { return done; }
        }

        /// <summary>
        /// Null while running and on success.
        /// </summary>
        public string error
        {
            get { return done ? requestError : null; }
        }

        public byte[] bytes
        {
            get { return done ? body : new byte[0]; }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }
    }
}
