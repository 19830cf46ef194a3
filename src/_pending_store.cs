// Placeholder so the tree compiles while issue 4 is written; deleted when the real type lands.
using System; using System.Collections.Generic; using System.Threading; using Lanrilia.Online;
internal sealed class LibraryStore { public LibraryStore(string root) { } public Func<bool> BeforeCommit { get; set; }
 public List<GameInfo> Load() { throw new NotImplementedException(); } public void Import(string path, string title) { throw new NotImplementedException(); }
 public GameInfo Install(ITrainerSource source, CatalogItem item, CatalogFile file, GameInfo replacing, IProgress<DownloadProgress> progress, CancellationToken token) { throw new NotImplementedException(); }
 public List<UpdateCandidate> CheckUpdates(List<GameInfo> games, List<ITrainerSource> providers, CancellationToken token, IProgress<DownloadProgress> progress) { throw new NotImplementedException(); } }
