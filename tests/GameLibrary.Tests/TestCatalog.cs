/*
 * Sets up disposable app and server folders so that source tests run against local catalog
 * content. Data is laid out per source id, with an items.json list and a files folder, and the
 * CatalogServer serves it. Tests add items and files here and then build sources from Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Lanrilia.Online;

/// <summary>A fresh app root whose catalog-sources.json points both shipped sources at a running CatalogServer.</summary>
internal sealed class TestCatalog : IDisposable
{
    public readonly string Root;
    public readonly string Data;
    public readonly CatalogServer Server;

    public TestCatalog()
    {
        Root = TestPaths.NewFolder();
        Data = TestPaths.NewFolder();
        Server = new CatalogServer(Data, TestPaths.FreePort());
        // The program's own shipped files, with the sources' placeholder host pointed at the stand-in.
        string shipped = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(shipped, "library.json"), Path.Combine(Root, "library.json"));
        // Every occurrence of the shipped base URL is replaced, so sources built from Root request
        // the local server.
        File.WriteAllText(Path.Combine(Root, "catalog-sources.json"),
            File.ReadAllText(Path.Combine(shipped, "catalog-sources.json")).Replace("https://catalog.example/", Server.BaseUrl));
    }

    public CatalogFile AddFile(string sourceId, string name, string kind, byte[] content)
    {
        // Files sit under Data/sourceId/files, beside that source's items.json.
        string folder = Path.Combine(Data, sourceId, "files");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), content);
        string sha;
        // BitConverter gives uppercase pairs joined by dashes, such as AB-01. Stripping the dashes
        // and lowercasing leaves 64 lowercase hex characters.
        using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        // The entry is only returned and not attached to any item. Url is the bare file name, and
        // Size and Sha256 describe the exact bytes written.
        return new CatalogFile { Name = name, Url = name, Kind = kind, Size = content.Length, Sha256 = sha };
    }

    public void AddItem(string sourceId, CatalogItem item)
    {
        var json = new JavaScriptSerializer();
        string path = Path.Combine(Data, sourceId, "items.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Items are read, appended and rewritten, so repeated calls for one source build a list in
        // call order.
        List<CatalogItem> items = File.Exists(path) ? json.Deserialize<List<CatalogItem>>(File.ReadAllText(path)) : new List<CatalogItem>();
        items.Add(item);
        File.WriteAllText(path, json.Serialize(items));
    }

    public List<ITrainerSource> Sources()
    {
        return CatalogSources.Create(Root);
    }

    public void Dispose()
    {
        // The server is disposed before its data folder is removed.
        Server.Dispose();
        foreach (string folder in new[] { Root, Data })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
