// Stand-in for the getfile.dokpub.com download service, for runs and tests without internet.
// GET <prefix><share link> answers with the file in the folder named as the link's last path segment, or 404.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Dokpub
{
    public static class DokpubStub
    {
        public static HttpListener Start(string folder, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string file = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                    using (HttpListenerResponse response = context.Response)
                    {
                        if (!File.Exists(file))
                        {
                            response.StatusCode = 404;
                            continue;
                        }
                        byte[] bytes = File.ReadAllBytes(file);
                        response.ContentLength64 = bytes.Length;
                        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
            });
            return listener;
        }

        static void Main(string[] args)
        {
            Start(args[0], $"http://127.0.0.1:{args[1]}/yandex/get/");
            Console.WriteLine($"Dokpub stand-in: http://127.0.0.1:{args[1]}/yandex/get/ serves {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
