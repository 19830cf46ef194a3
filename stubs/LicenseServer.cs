// Stand-in for the licence service that GameLicenseClient talks to (POST /v1/activate and
// /v1/refresh): a loopback HttpListener that always refuses. It holds no key and signs nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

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
    /// A well-formed activation is refused as invalid_card and a well-formed refresh as
    /// invalid_refresh_token, the refusals of the real service; a body without the fields the
    /// client must send is refused as invalid_request, and any other path is not found.
    /// </summary>
    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        int status = 404;
        string code = "not_found";
        if (context.Request.HttpMethod == "POST" && (path == "/v1/activate" || path == "/v1/refresh"))
        {
            bool activation = path == "/v1/activate";
            Dictionary<string, object> body = null;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            if (body == null || !HasText(body, activation ? "card" : "refresh_token") || !HasText(body, "device_id"))
            {
                status = 400;
                code = "invalid_request";
            }
            else
            {
                status = 403;
                code = activation ? "invalid_card" : "invalid_refresh_token";
            }
        }
        byte[] reply = Encoding.UTF8.GetBytes("{\"error\":{\"code\":\"" + code + "\"}}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = reply.Length;
        context.Response.OutputStream.Write(reply, 0, reply.Length);
        context.Response.Close();
    }

    private static bool HasText(Dictionary<string, object> body, string key)
    {
        object value;
        return body.TryGetValue(key, out value) && !string.IsNullOrEmpty(value as string);
    }

    public void Dispose()
    {
        listener.Close();
        thread.Join(2000);
    }
}
