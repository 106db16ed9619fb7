// Stand-in for the licence server that KeygenAPI talks to. It always refuses: no key is ever
// valid and every change to a licence is forbidden. There is no switch that makes it accept.
// Usage: KeygenServer http://127.0.0.1:<port>/
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace KeygenServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the given loopback prefix and answers every request on a background thread.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    // A request the listener has already answered itself (411 for a POST
                    // without a length) has no response left to write.
                    try { Answer(listener.GetContext()); } catch (ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            if (request.HttpMethod == "POST" && request.Url!.AbsolutePath.EndsWith("/licenses/actions/validate-key"))
            {
                context.Response.StatusCode = 200;
                body = "{\"meta\":{\"valid\":false,\"detail\":\"does not exist\",\"code\":\"NOT_FOUND\"},\"data\":null}";
            }
            else
            {
                context.Response.StatusCode = 403;
                body = "{\"errors\":[{\"title\":\"Access denied\",\"detail\":\"must be authenticated\",\"code\":\"TOKEN_INVALID\"}]}";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/vnd.api+json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
