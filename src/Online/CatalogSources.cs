using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lanrilia.Online
{
    internal static class CatalogSources
    {
        /// <summary>
        /// Reads catalog-sources.json beside the program, so the same build can be pointed at
        /// another catalogue host by editing that file. A missing file gives no sources, which
        /// HubForm reports as an incomplete install.
        /// </summary>
        public static List<ITrainerSource> Create(string appRoot)
        {
            string path = Path.Combine(appRoot, "catalog-sources.json");
            if (!File.Exists(path)) return new List<ITrainerSource>();
            return new JavaScriptSerializer().Deserialize<List<CatalogSource>>(File.ReadAllText(path))
                .Cast<ITrainerSource>().ToList();
        }
    }

    /// <summary>
    /// One catalogue entry of catalog-sources.json: searched with GET SearchUrl?q=&amp;page= whose
    /// 200 body is a CatalogSearchResult in JSON.
    /// </summary>
    internal sealed class CatalogSource : ITrainerSource
    {
        /// <summary>A search page is a few items; anything far larger is not a catalogue answer.</summary>
        private const int MaxSearchBody = 4 * 1024 * 1024;

        public string Id { get; set; }
        public string Name { get; set; }
        public string HomePage { get; set; }
        public string SearchUrl { get; set; }

        public CatalogSearchResult Search(string query, int page, CancellationToken token)
        {
            string url = SearchUrl + "?q=" + Uri.EscapeDataString(query ?? "") + "&page=" + page;
            byte[] body = Fetch(url, token, input =>
            {
                using (var buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[8192];
                    int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        if (buffer.Length > MaxSearchBody) throw new InvalidDataException(Name + " 返回的内容过大。");
                    }
                    return buffer.ToArray();
                }
            });
            var json = new JavaScriptSerializer { MaxJsonLength = MaxSearchBody };
            CatalogSearchResult result = json.Deserialize<CatalogSearchResult>(Encoding.UTF8.GetString(body));
            if (result.Items == null) result.Items = new List<CatalogItem>();
            return result;
        }

        public void Download(CatalogFile file, string destination, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            Uri uri;
            if (!Uri.TryCreate(file.Url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("下载地址无效：" + file.Url);
            Fetch(uri.AbsoluteUri, token, input =>
            {
                using (FileStream output = File.Create(destination))
                {
                    byte[] chunk = new byte[81920];
                    long done = 0;
                    int shown = -1, read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(chunk, 0, read);
                        done += read;
                        if (file.Size <= 0 || progress == null) continue;
                        // Reported once per whole percent, so a fast download does not flood the UI thread.
                        int percent = (int)Math.Min(100, done * 100 / file.Size);
                        if (percent != shown) progress.Report(new DownloadProgress { Message = "正在下载 " + file.Name + " · " + percent + "%" });
                        shown = percent;
                    }
                }
                return (byte[])null;
            });
        }

        /// <summary>
        /// Sends one GET and hands the 200 body to read. Other statuses throw with the status in
        /// the message; the token aborts the request, and a request aborted that way surfaces as
        /// OperationCanceledException so callers can tell it from a network failure.
        /// </summary>
        private byte[] Fetch(string url, CancellationToken token, Func<Stream, byte[]> read)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            token.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            using (token.Register(request.Abort))
            {
                try
                {
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException failure) when (failure.Response is HttpWebResponse)
                    {
                        response = (HttpWebResponse)failure.Response;
                    }
                    using (response)
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new WebException(Name + " 返回了错误状态 " + (int)response.StatusCode + " " + response.StatusDescription + "。");
                        using (Stream input = response.GetResponseStream())
                            return read(input);
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }
    }
}
