// Placeholder so the tree compiles while issue 6 is written; deleted when the real types land.
using System; using System.Collections.Generic; using System.Windows.Forms; using Lanrilia.Online;
internal sealed class OnlineBrowserForm : Form { public OnlineBrowserForm(List<ITrainerSource> sources, LibraryStore store, Func<bool> ensureLicense, Action reload, string query) { } }
internal sealed class UpdateBrowserForm : Form { public UpdateBrowserForm(List<UpdateCandidate> candidates, List<ITrainerSource> providers, LibraryStore store, Func<bool> ensureLicense, Action reload) { } }
