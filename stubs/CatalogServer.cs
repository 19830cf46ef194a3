// Stand-in for the public sources' catalogue (the SearchUrl hosts of catalog-sources.json):
// a loopback HttpListener that answers searches and file downloads from a local data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Lanrilia.Online;

internal sealed class CatalogServer : IDisposable
{
    private const int PageSize = 10;
    private readonly string dataFolder;
    private readonly HttpListener listener = new HttpListener();
    private readonly Thread thread;

    public CatalogServer(string dataFolder, int port)
    {
        this.dataFolder = dataFolder;
        BaseUrl = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        thread = new Thread(Serve) { IsBackground = true };
        thread.Start();
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        listener.Close();
        thread.Join(5000);
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }   // the listener was closed
            try { Answer(context); }
            catch (Exception) { }           // the client went away mid-answer
            finally { context.Response.Close(); }
        }
    }

    /// <summary>Routes /&lt;id&gt;/search and /&lt;id&gt;/files/&lt;name&gt;; everything else is 404.</summary>
    private void Answer(HttpListenerContext context)
    {
        string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        bool safe = parts.All(p => p.Length > 0 && p != ".." && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        string items = safe ? Path.Combine(dataFolder, parts[0], "items.json") : null;
        if (safe && parts.Length == 2 && parts[1] == "search" && File.Exists(items))
            Search(context, parts[0], items);
        else if (safe && parts.Length == 3 && parts[1] == "files" && File.Exists(Path.Combine(dataFolder, parts[0], "files", parts[2])))
        {
            using (FileStream file = File.OpenRead(Path.Combine(dataFolder, parts[0], "files", parts[2])))
            {
                context.Response.ContentLength64 = file.Length;
                file.CopyTo(context.Response.OutputStream);
            }
        }
        else
            context.Response.StatusCode = 404;
    }

    private void Search(HttpListenerContext context, string id, string itemsPath)
    {
        var json = new JavaScriptSerializer();
        string q = context.Request.QueryString["q"] ?? "";
        int page;
        if (!int.TryParse(context.Request.QueryString["page"], out page) || page < 1) page = 1;
        List<CatalogItem> matches = json.Deserialize<List<CatalogItem>>(File.ReadAllText(itemsPath))
            .Where(i => q.Length == 0 || new[] { i.Title, i.Subtitle, i.Summary }.Any(t => t != null && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
            .ToList();
        List<CatalogItem> shown = matches.Skip((page - 1) * PageSize).Take(PageSize).ToList();
        foreach (CatalogFile file in shown.Where(i => i.Files != null).SelectMany(i => i.Files))
            file.Url = BaseUrl + id + "/files/" + Uri.EscapeDataString(file.Url);
        var result = new CatalogSearchResult
        {
            Items = shown,
            Notice = "共 " + matches.Count + " 条结果 · 第 " + page + " 页",
            HasMore = page * PageSize < matches.Count
        };
        byte[] body = Encoding.UTF8.GetBytes(json.Serialize(result));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }
}
