// Placeholder so the tree compiles while issue 7 is written; deleted when the real types land.
using System; using System.Windows.Forms;
namespace GameLibraryLicensing {
internal sealed class LicenseSession : IDisposable { public LicenseSession(GameLicenseClient client) { } public bool IsValid { get { throw new NotImplementedException(); } } public event Action<LicenseStatus> Changed; public void RefreshInBackground() { Changed(null); } public void Dispose() { } }
internal sealed class LicenseActivationForm : Form { public static bool EnsureActivated(IWin32Window owner, GameLicenseClient client) { throw new NotImplementedException(); } } }
