// Stand-in for the licence service that GameLicenseClient talks to (POST /v1/activate and
// /v1/refresh): a loopback HttpListener that always refuses. It holds no key and signs nothing.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

internal sealed class LicenseServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Thread thread;
    private int requests;

    public LicenseServer(int port)
    {
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        thread = new Thread(Serve) { IsBackground = true };
        thread.Start();
    }

    public string Url { get; }

    /// <summary>Every request received, whatever its path.</summary>
    public int Requests { get { return Volatile.Read(ref requests); } }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return; // the listener was stopped
            }
            // Counted before answering, so a caller that has the reply also sees the count.
            Interlocked.Increment(ref requests);
            try
            {
                Answer(context);
            }
            catch (HttpListenerException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Activation is refused as invalid_card and refresh as invalid_refresh_token, the refusals of
    /// the real service; any other request is not found.
    /// </summary>
    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        bool post = context.Request.HttpMethod == "POST";
        string code = post && path == "/v1/activate" ? "invalid_card" : post && path == "/v1/refresh" ? "invalid_refresh_token" : "not_found";
        byte[] reply = Encoding.UTF8.GetBytes("{\"error\":{\"code\":\"" + code + "\"}}");
        context.Response.StatusCode = code == "not_found" ? 404 : 403;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = reply.Length;
        context.Response.OutputStream.Write(reply, 0, reply.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
        thread.Join(2000);
    }
}
