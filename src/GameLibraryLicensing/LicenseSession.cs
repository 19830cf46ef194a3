using System;
using System.Threading;

namespace GameLibraryLicensing
{
  /// <summary>
  /// Keeps the licence checked while the main window is open. The offline lease lasts only 24 hours,
  /// so the session refreshes it online every hour and reports each result through Changed on the
  /// thread that created the session (HubForm's UI thread), where the indicator can be updated.
  /// </summary>
  internal sealed class LicenseSession : IDisposable
  {
    private const int RefreshInterval = 60 * 60 * 1000;
    private readonly GameLicenseClient client;
    private readonly SynchronizationContext context;
    private readonly Timer timer;
    // Checked again on the creating thread's context, so a result posted before Dispose is dropped
    // there instead of reaching a closed window.
    private volatile bool disposed;

    public event Action<LicenseStatus> Changed;

    public LicenseSession(GameLicenseClient client)
    {
      this.client = client;
      context = SynchronizationContext.Current ?? new SynchronizationContext();
      timer = new Timer(delegate { Refresh(); }, null, RefreshInterval, RefreshInterval);
    }

    public bool IsValid { get { return client.Status().Valid; } }

    public void RefreshInBackground()
    {
      ThreadPool.QueueUserWorkItem(delegate { Refresh(); });
    }

    /// <summary>
    /// Runs on a worker, since a request can take up to 13 s. As in HubForm.RefreshLicense, an
    /// unexpected exception becomes an invalid "server_rejected" status rather than ending the
    /// process from a pool thread.
    /// </summary>
    private void Refresh()
    {
      if (disposed) return;
      LicenseStatus status;
      try { status = client.Refresh(); }
      catch (Exception) { status = new LicenseStatus(false, "server_rejected", null, 0L); }
      context.Post(delegate
      {
        Action<LicenseStatus> handler = Changed;
        if (!disposed && handler != null) handler(status);
      }, null);
    }

    public void Dispose()
    {
      disposed = true;
      timer.Dispose();
    }
  }
}
