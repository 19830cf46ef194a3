/*
 * Keeps a device-bound permanent license for the GAME_LIBRARY product. Activate and Refresh post
 * JSON to the license server through Request. Accept then checks the returned Ed25519-signed lease
 * and saves the lease, refresh token and last-seen time to a DPAPI-protected file through Persist.
 * Status re-checks the cached lease offline against a clock that will not run backwards. Internal
 * errors travel as LicenseFailure and become a failing LicenseStatus at the public methods.
 * stateLock guards the state dictionary and operationLock serializes network calls; when both are
 * held, operationLock is taken first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GameLibraryLicensing
{
  /// <summary>
  /// Immutable result of every public call. Reason is a short code that ReasonText turns into a
  /// user message.
  /// </summary>
  public sealed class LicenseStatus
  {
    public readonly bool Valid;
    public readonly string Reason;
    public readonly string Plan;
    /// <summary>
    /// Unix seconds at which the lease stops verifying offline; 0 for every failure built by
    /// Failure.
    /// </summary>
    public readonly long LeaseExpiresAt;
    public LicenseStatus(bool valid, string reason, string plan, long leaseExpiresAt)
    {
      Valid = valid; Reason = reason; Plan = plan; LeaseExpiresAt = leaseExpiresAt;
    }
    public string Message { get { return GameLicenseClient.ReasonText(Reason); } }
  }

  /// <summary>
  /// Carries a reason code from the point of failure up to the public methods, which turn it into a
  /// LicenseStatus.
  /// </summary>
  internal sealed class LicenseFailure : Exception
  {
    public readonly string Reason;
    public LicenseFailure(string reason) : base(reason) { Reason = reason; }
  }

  public sealed class GameLicenseClient
  {
    public const string Product = "GAME_LIBRARY";
    /// <summary>
    /// 86400 seconds, the widest allowed gap between a lease's issued_at and lease_expires_at.
    /// </summary>
    public const int OfflineLeaseSeconds = 24 * 60 * 60;
    private const int MaxResponse = 65536;     // 64 KiB hard cap
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly Uri server;
    private readonly byte[] publicKey;
    private readonly string statePath;
    /// <summary>
    /// DPAPI entropy for the state file. Changing it makes existing files fail to decrypt, and
    /// LoadState then sets cacheError.
    /// </summary>
    private readonly byte[] entropy = Encoding.UTF8.GetBytes("GAME_LIBRARY:license-state:v1");
    private readonly object stateLock = new object();
    private readonly object operationLock = new object();
    /// <summary>
    /// Elapsed time since construction, unaffected by changes to the system clock.
    /// </summary>
    private readonly Stopwatch monotonic = Stopwatch.StartNew();
    /// <summary>
    /// Wall time at construction. anchorWall plus stopwatch time is the lowest value Now will
    /// accept.
    /// </summary>
    private double anchorWall;
    /// <summary>
    /// Stopwatch seconds at the last successful Persist. It starts at 0, so the first Status call
    /// after 30 s of runtime writes the file.
    /// </summary>
    private double lastSavedMono;
    // Exactly { v, lease, refresh_token, last_seen, denial }.
    private Dictionary<string, object> state;
    /// <summary>
    /// Set when a state file exists but cannot be read or validated. Status reports
    /// cache_unavailable until a Persist succeeds.
    /// </summary>
    private bool cacheError;
    public readonly string DeviceId;

    public GameLicenseClient(string serverUrl, string publicKeyBase64Url, string applicationDirectory)
      : this(serverUrl, publicKeyBase64Url, applicationDirectory, null)
    {
    }

    public GameLicenseClient(string serverUrl, string publicKeyBase64Url, string applicationDirectory,
                             string deviceOverride)
    {
      Uri parsed;
      // Accepts https, or http only on a loopback host. User info, query and fragment are refused
      // because Request appends the endpoint path straight to the address.
      if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out parsed)
          || !String.IsNullOrEmpty(parsed.UserInfo) || !String.IsNullOrEmpty(parsed.Query)
          || !String.IsNullOrEmpty(parsed.Fragment)
          || !(parsed.Scheme == "https" || (parsed.Scheme == "http" && parsed.IsLoopback)))
        throw new ArgumentException("授权服务地址无效。");
      server = parsed;
      // An Ed25519 public key is 32 bytes, 43 unpadded base64url characters. Decode errors become
      // ArgumentException here.
      try { publicKey = DecodeBase64Url(publicKeyBase64Url, 128); }
      catch (LicenseFailure) { throw new ArgumentException("授权公钥无效。"); }
      if (publicKey.Length != 32) throw new ArgumentException("授权公钥无效。");
      if (String.IsNullOrEmpty(applicationDirectory))
        throw new ArgumentException("授权保存目录无效。");
      string root = Path.GetFullPath(applicationDirectory);
      statePath = Path.Combine(root, "profile", "license-state.dpapi");
      // An override skips the registry, but it must still match the pattern below. A computed id
      // is 64 hex characters and always matches.
      DeviceId = deviceOverride ?? ComputeDeviceId();
      if (!Regex.IsMatch(DeviceId, @"^[A-Za-z0-9._:-]{1,128}$"))
        throw new ArgumentException("无法读取设备识别信息。");
      // State starts empty and the anchor is taken before loading, so Status works even when the
      // file is missing or broken.
      state = EmptyState();
      anchorWall = WallNow();
      LoadState();
    }

    private static Dictionary<string, object> EmptyState()
    {
      return new Dictionary<string, object>
      {
        { "v", 1 }, { "lease", null }, { "refresh_token", null }, { "last_seen", 0d }, { "denial", null }
      };
    }

    private static JavaScriptSerializer Serializer()
    {
      // Caps parsed JSON at 131072 characters and 10 levels of nesting.
      return new JavaScriptSerializer { MaxJsonLength = 131072, RecursionLimit = 10 };
    }

    // ---------------------------------------------------------------- identity
    private static string ComputeDeviceId()
    {
      // Machine identity by definition survives reboot and patching: a
      // per-boot value would invalidate the server binding at every restart.
      string guid;
      // The 64-bit registry view gives the same value whether the process runs as 32-bit or
      // 64-bit.
      using (RegistryKey hive = RegistryKey.OpenBaseKey(
               RegistryHive.LocalMachine, RegistryView.Registry64))
      using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        guid = key == null ? null : key.GetValue("MachineGuid") as string;
      if (String.IsNullOrWhiteSpace(guid))
        throw new ArgumentException("无法读取设备识别信息。");
      // Trimming and lowercasing make case or whitespace differences in the stored value give the
      // same id.
      byte[] material = Encoding.UTF8.GetBytes(
        "GAME_LIBRARY:device:v1:" + guid.Trim().ToLowerInvariant());
      using (SHA256 sha = SHA256.Create())
      {
        // SHA-256 of the version-qualified machine identity, 64 lowercase hex.
        return BitConverter.ToString(sha.ComputeHash(material))
                           .Replace("-", "").ToLowerInvariant();
      }
    }

    // ------------------------------------------------------------ typed values
    private static byte[] DecodeBase64Url(string value, int maximum)
    {
      // Only the unpadded base64url alphabet is allowed. Every failure is reported as
      // invalid_lease.
      if (String.IsNullOrEmpty(value) || value.Length > maximum
          || !Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"))
        throw new LicenseFailure("invalid_lease");
      try
      {
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding. For example, 43 characters gives 43 % 4 = 3, so one '=' is added; a
        // length divisible by 4 gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        byte[] decoded = Convert.FromBase64String(padded);
        // Re-encoding and comparing rejects non-canonical text, such as unused trailing bits set,
        // so each byte string has exactly one accepted form.
        string canonical = Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (canonical != value) throw new LicenseFailure("invalid_lease");
        return decoded;
      }
      catch (FormatException)
      {
        throw new LicenseFailure("invalid_lease");
      }
    }

    private static Dictionary<string, object> ObjectValue(object value)
    {
      // JavaScriptSerializer returns JSON objects as Dictionary<string, object>. Arrays, strings
      // and numbers end as protocol_error.
      Dictionary<string, object> map = value as Dictionary<string, object>;
      if (map == null) throw new LicenseFailure("protocol_error");
      return map;
    }

    private static object Field(Dictionary<string, object> data, string key)
    {
      object value;
      // A missing key fails, but a key present with a JSON null returns null.
      if (!data.TryGetValue(key, out value)) throw new LicenseFailure("invalid_lease");
      return value;
    }

    private static string TextValue(object value, int maximum)
    {
      string text = value as string;
      if (String.IsNullOrEmpty(text) || text.Length > maximum) throw new LicenseFailure("invalid_lease");
      return text;
    }

    private static long Integer(object value)
    {
      // Fractional JSON numbers do not deserialize as int or long, so they are rejected.
      if (!(value is int) && !(value is long)) throw new LicenseFailure("invalid_lease");
      return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static double Number(object value)
    {
      // Used for last_seen, so failures report cache_unavailable. Negative, NaN and infinite
      // values are refused.
      if (!(value is int) && !(value is long) && !(value is double) && !(value is decimal))
        throw new LicenseFailure("cache_unavailable");
      double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
      if (Double.IsNaN(number) || Double.IsInfinity(number) || number < 0)
        throw new LicenseFailure("cache_unavailable");
      return number;
    }

    // ============================================================= state file
    private void LoadState()
    {
      // A missing file means a first run: state stays empty and cacheError stays false.
      if (!File.Exists(statePath)) return;
      try
      {
        if (new FileInfo(statePath).Length > 131072)
          throw new LicenseFailure("cache_unavailable");
        // CurrentUser scope means only the same Windows user can decrypt, and the entropy must
        // match.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(statePath), entropy,
                                               DataProtectionScope.CurrentUser);
        Dictionary<string, object> loaded = ObjectValue(Serializer().DeserializeObject(
          new UTF8Encoding(false, true).GetString(plain)));
        // Five entries plus a Field lookup for each of the five names means the keys are exactly
        // those.
        if (loaded.Count != 5 || Integer(Field(loaded, "v")) != 1)
          throw new LicenseFailure("cache_unavailable");
        // Called only to validate; the value is not used here.
        Number(Field(loaded, "last_seen"));
        object denial = Field(loaded, "denial");
        if (denial != null && !IsDenial(denial as string))
          throw new LicenseFailure("cache_unavailable");
        object lease = Field(loaded, "lease");
        object refreshToken = Field(loaded, "refresh_token");
        // The lease is only checked to be an object here. Status verifies its signature on each
        // call.
        if (lease != null) ObjectValue(lease);
        if (refreshToken != null) TextValue(refreshToken, 8192);
        state = loaded;
      }
      catch (Exception)
      {
        // Any failure leaves the empty state in place and flags the cache. The file itself is not
        // touched.
        cacheError = true;
      }
    }

    private void Persist()
    {
      string directory = Path.GetDirectoryName(statePath);
      // A random name in the target directory avoids collisions with CreateNew and keeps Replace
      // and Move on one volume.
      string temporary = Path.Combine(directory,
        ".license-state." + Guid.NewGuid().ToString("N") + ".tmp");
      try
      {
        byte[] plain = Encoding.UTF8.GetBytes(Serializer().Serialize(state));
        byte[] protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(directory);
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
          stream.Write(protectedBytes, 0, protectedBytes.Length);
          // Flush(true) writes through to disk before the file is swapped in, so a crash leaves
          // the old file or the new one.
          stream.Flush(true);
        }
        // Replace swaps over an existing file; Move is used for the first write.
        if (File.Exists(statePath)) File.Replace(temporary, statePath, null);
        else File.Move(temporary, statePath);
        cacheError = false;
        lastSavedMono = monotonic.Elapsed.TotalSeconds;
      }
      catch (Exception)
      {
        // Every error becomes cache_unavailable. Callers decide whether to restore the previous
        // in-memory state.
        throw new LicenseFailure("cache_unavailable");
      }
      finally
      {
        try
        {
          // After a successful swap the temporary file is gone, so this only removes leftovers
          // from a failure.
          if (File.Exists(temporary)) File.Delete(temporary);
        }
        catch
        {
        }
      }
    }

    // ================================================================ clock
    private static double WallNow()
    {
      return (DateTime.UtcNow - Epoch).TotalSeconds;
    }

    // Wall clock cannot go backwards within the run: a raw clock more than
    // 5 s behind the larger of the last seen time and anchor + monotonic is
    // treated as a rollback.
    private double Now()
    {
      // Example: last_seen 1000, anchor plus elapsed 1002. Raw 998 gives 1003 ≥ 1002, so 1002 is
      // returned. Raw 995 gives 1000 < 1002, so clock_rollback is thrown.
      double raw = WallNow();
      double floor = Math.Max(Number(state["last_seen"]), anchorWall + monotonic.Elapsed.TotalSeconds);
      if (raw + 5 < floor) throw new LicenseFailure("clock_rollback");
      return Math.Max(raw, floor);
    }

    // The lease signature is checked before any field is trusted, so a forged
    // lease cannot spoof entitlement.
    private LicenseStatus Verify(object envelope, double now)
    {
      try
      {
        Dictionary<string, object> signed = ObjectValue(envelope);
        // The envelope must hold exactly payload and signature.
        if (signed.Count != 2) throw new LicenseFailure("invalid_lease");
        byte[] payload = DecodeBase64Url(TextValue(Field(signed, "payload"), 16384), 16384);
        byte[] signature = DecodeBase64Url(TextValue(Field(signed, "signature"), 128), 128);
        // Ed25519 signatures are 64 bytes.
        if (signature.Length != 64) throw new LicenseFailure("invalid_lease");
        Ed25519Signer signer = new Ed25519Signer();
        signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        if (!signer.VerifySignature(signature)) throw new LicenseFailure("invalid_lease");
        Dictionary<string, object> lease = ObjectValue(Serializer().DeserializeObject(
          new UTF8Encoding(false, true).GetString(payload)));
        // Nine fields in all, for this product and device, with plan fixed to permanent and
        // expires_at null.
        if (lease.Count != 9 || Integer(Field(lease, "v")) != 1
            || TextValue(Field(lease, "product"), 64) != Product
            || TextValue(Field(lease, "device_id"), 128) != DeviceId
            || TextValue(Field(lease, "plan"), 32) != "permanent"
            || Field(lease, "expires_at") != null)
          throw new LicenseFailure("invalid_lease");
        string licenseId = TextValue(Field(lease, "license_id"), 128);
        if (!Regex.IsMatch(licenseId, @"^[A-Za-z0-9._:-]{1,128}$"))
          throw new LicenseFailure("invalid_lease");
        long issuedAt = Integer(Field(lease, "issued_at"));
        long activatedAt = Integer(Field(lease, "activated_at"));
        long leaseExpiresAt = Integer(Field(lease, "lease_expires_at"));
        // Requires 0 < activated_at ≤ issued_at < lease_expires_at, issued_at at most 120 s ahead
        // of now, and a window of at most 86400 s. Example: issued_at 1000 allows lease_expires_at
        // up to 87400; 87401 fails.
        if (activatedAt <= 0 || issuedAt <= 0 || leaseExpiresAt <= 0 || activatedAt > issuedAt
            || issuedAt > now + 120 || issuedAt >= leaseExpiresAt
            || leaseExpiresAt - issuedAt > OfflineLeaseSeconds)
          throw new LicenseFailure("invalid_lease");
        // Rebuilds the single accepted byte form: sorted keys, no whitespace. The license_id and
        // device_id patterns need no JSON escaping, so any other layout is rejected even when
        // signed.
        string canonical = "{\"activated_at\":" + activatedAt.ToString(CultureInfo.InvariantCulture)
          + ",\"device_id\":\"" + DeviceId
          + "\",\"expires_at\":null,\"issued_at\":" + issuedAt.ToString(CultureInfo.InvariantCulture)
          + ",\"lease_expires_at\":" + leaseExpiresAt.ToString(CultureInfo.InvariantCulture)
          + ",\"license_id\":\"" + licenseId
          + "\",\"plan\":\"permanent\",\"product\":\"GAME_LIBRARY\",\"v\":1}";
        if (Encoding.UTF8.GetString(payload) != canonical) throw new LicenseFailure("invalid_lease");
        // Expiry is checked last, so lease_expired is reported only for an otherwise valid lease.
        if (now >= leaseExpiresAt) throw new LicenseFailure("lease_expired");
        return new LicenseStatus(true, "valid", "permanent", leaseExpiresAt);
      }
      catch (LicenseFailure failure)
      {
        // Every reason except lease_expired is collapsed to invalid_lease.
        throw new LicenseFailure(failure.Reason == "lease_expired" ? failure.Reason : "invalid_lease");
      }
      catch (Exception)
      {
        throw new LicenseFailure("invalid_lease");
      }
    }

    // ================================================================ public API
    public bool HasCached
    {
      get
      {
        // Checks presence only; no signature or time check is made.
        lock (stateLock)
          return state["lease"] != null && !String.IsNullOrEmpty(state["refresh_token"] as string);
      }
    }

    public LicenseStatus Status()
    {
      lock (stateLock)
      {
        // Precedence: unreadable cache, then stored denial, then no lease.
        if (cacheError) return Failure("cache_unavailable");
        string denial = state["denial"] as string;
        if (denial != null) return Failure(denial);
        if (state["lease"] == null) return Failure("not_activated");
        try
        {
          double now = Now();
          LicenseStatus status = Verify(state["lease"], now);
          // last_seen advances only after a successful check, which lifts the floor Now uses.
          state["last_seen"] = now;
          // Writes at most once per 30 s of stopwatch time. A failed write returns
          // cache_unavailable, while the newer last_seen stays in memory.
          if (monotonic.Elapsed.TotalSeconds - lastSavedMono >= 30) Persist();
          return status;
        }
        catch (LicenseFailure failure)
        {
          return Failure(failure.Reason);
        }
      }
    }

    private static bool IsDenial(string reason)
    {
      // Server codes that Refresh stores as a lasting denial. LoadState accepts only these in the
      // denial field.
      return reason == "device_mismatch" || reason == "expired" || reason == "revoked"
        || reason == "invalid_refresh_token";
    }

    private static LicenseStatus Failure(string reason)
    {
      return new LicenseStatus(false, reason, null, 0);
    }

    // ------------------------------------------------------------ HTTP client
    // One attempt is bounded by a hard 13 s wall clock enforced from a timer
    // that does not depend on the network.
    private Dictionary<string, object> Request(string path, Dictionary<string, object> data)
    {
      HttpWebRequest request = null;
      Timer deadline = null;
      try
      {
        // Adds TLS 1.2 to the process-wide protocol setting.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        request = (HttpWebRequest)WebRequest.Create(server.AbsoluteUri.TrimEnd('/') + path);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Accept = "application/json";
        // A redirect is treated as a non-200 reply. Its body is parsed, giving protocol_error or
        // server_rejected.
        request.AllowAutoRedirect = false;
        // Timeout covers opening the streams and waiting for the response; ReadWriteTimeout covers
        // each read and write.
        request.Timeout = 13000;
        request.ReadWriteTimeout = 8000;
        request.KeepAlive = false;
        byte[] body = Encoding.UTF8.GetBytes(Serializer().Serialize(data));
        // Request bodies over 8192 bytes are refused before anything is sent.
        if (body.Length > 8192) throw new LicenseFailure("invalid_request");
        request.ContentLength = body.Length;
        HttpWebRequest boundedRequest = request;
        // Abort makes the pending call throw, and that error ends as network_unavailable.
        deadline = new Timer(delegate
        {
          try { boundedRequest.Abort(); }
          catch { }
        }, null, 13000, Timeout.Infinite);
        using (Stream output = request.GetRequestStream())
          output.Write(body, 0, body.Length);
        HttpWebResponse response;
        try
        {
          response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException failure)
        {
          // HTTP error statuses arrive as a WebException that carries the response, so their body
          // can still be read for an error code.
          response = failure.Response as HttpWebResponse;
          if (response == null) throw new LicenseFailure("network_unavailable");
        }
        using (response)
        {
          int code = (int)response.StatusCode;
          // 429 and 5xx are classified without reading the body.
          if (code == 429) throw new LicenseFailure("rate_limited");
          if (code >= 500) throw new LicenseFailure("server_unavailable");
          byte[] raw;
          using (Stream input = response.GetResponseStream())
          using (MemoryStream buffer = new MemoryStream())
          {
            byte[] chunk = new byte[4096];
            int read;
            // Each read asks for at most MaxResponse + 1 minus what is buffered. Example: at 65534
            // bytes it asks for 3; reaching 65537 fails. A body of exactly 65536 bytes ends with a
            // 0-byte read and passes.
            while ((read = input.Read(chunk, 0, Math.Min(chunk.Length, MaxResponse + 1 - (int)buffer.Length))) > 0)
            {
              buffer.Write(chunk, 0, read);
              if (buffer.Length > MaxResponse) throw new LicenseFailure("protocol_error");
            }
            raw = buffer.ToArray();
          }
          Dictionary<string, object> parsed;
          try
          {
            // Strict UTF-8 decoding throws on invalid bytes, which counts as protocol_error.
            parsed = ObjectValue(Serializer().DeserializeObject(new UTF8Encoding(false, true).GetString(raw)));
          }
          catch (Exception)
          {
            throw new LicenseFailure("protocol_error");
          }
          // Takes error.code from the body. Only a code with its own ReasonText message is kept,
          // so {"error":{"code":"revoked"}} yields revoked; anything else becomes server_rejected.
          if (code != 200)
          {
            string reason = null;
            object errorValue;
            if (parsed.TryGetValue("error", out errorValue))
            {
              Dictionary<string, object> detail = errorValue as Dictionary<string, object>;
              object codeValue;
              if (detail != null && detail.TryGetValue("code", out codeValue))
                reason = codeValue as string;
            }
            if (!KnownReason(reason)) reason = "server_rejected";
            throw new LicenseFailure(reason);
          }
          return parsed;
        }
      }
      catch (LicenseFailure)
      {
        // Failures already classified keep their reason; any other exception becomes
        // network_unavailable.
        throw;
      }
      catch (Exception)
      {
        throw new LicenseFailure("network_unavailable");
      }
      finally
      {
        // Runs on every path, so the timer cannot fire later and the connection is released.
        if (deadline != null) deadline.Dispose();
        if (request != null)
        {
          try { request.Abort(); }
          catch { }
        }
      }
    }

    private LicenseStatus Accept(Dictionary<string, object> response, bool activation)
    {
      lock (stateLock)
      {
        bool rebased = false;
        double now;
        try
        {
          // A detected rollback does not block a server reply. Raw wall time is used instead, and
          // the lease must then pass the check below.
          now = Now();
        }
        catch (LicenseFailure failure)
        {
          if (failure.Reason != "clock_rollback") throw;
          now = WallNow();
          rebased = true;
        }
        object lease;
        if (!response.TryGetValue("lease", out lease)) throw new LicenseFailure("protocol_error");
        LicenseStatus status = Verify(lease, now);
        if (rebased)
        {
          // Verify has already checked this payload's shape, so the direct lookups cannot miss.
          Dictionary<string, object> signed = ObjectValue(lease);
          byte[] payload = DecodeBase64Url(TextValue(signed["payload"], 16384), 16384);
          Dictionary<string, object> fields = ObjectValue(Serializer().DeserializeObject(
            Encoding.UTF8.GetString(payload)));
          // After a rollback, the server's issued_at must be within 120 s of the local clock.
          if (Math.Abs(Integer(fields["issued_at"]) - now) > 120)
            throw new LicenseFailure("clock_rollback");
        }
        object token;
        // Activation requires a token in the reply. A refresh reuses the stored token when none is
        // returned.
        if (!response.TryGetValue("refresh_token", out token))
          token = activation ? null : state["refresh_token"];
        string refreshToken = token as string;
        if (String.IsNullOrEmpty(refreshToken) || refreshToken.Length > 8192)
          throw new LicenseFailure("protocol_error");
        // A fresh state clears any denial. last_seen never moves backwards unless the clock was
        // rebased.
        Dictionary<string, object> previous = state;
        state = new Dictionary<string, object>
        {
          { "v", 1 },
          { "lease", lease },
          { "refresh_token", refreshToken },
          { "last_seen", rebased ? now : Math.Max(now, Number(previous["last_seen"])) },
          { "denial", null }
        };
        try
        {
          Persist();
        }
        catch (LicenseFailure)
        {
          // Restores the previous state when the save fails, so memory matches the file.
          state = previous;
          throw;
        }
        // Moves the anchor so that anchorWall plus elapsed equals the accepted time, and Now stops
        // reporting a rollback.
        if (rebased) anchorWall = now - monotonic.Elapsed.TotalSeconds;
        return status;
      }
    }

    public LicenseStatus Activate(string card)
    {
      // The trimmed card must be 1 to 128 characters, and the trimmed value is what gets sent.
      // This check runs before any lock is taken.
      if (String.IsNullOrWhiteSpace(card) || card.Trim().Length > 128) return Failure("invalid_card");
      lock (operationLock)
      {
        try
        {
          return Accept(Request("/v1/activate", new Dictionary<string, object>
          {
            { "card", card.Trim() }, { "device_id", DeviceId }
          }), true);
        }
        catch (LicenseFailure failure)
        {
          return Failure(failure.Reason);
        }
      }
    }

    public LicenseStatus Refresh()
    {
      lock (operationLock)
      {
        string token;
        lock (stateLock)
        {
          token = state["refresh_token"] as string;
          // Without a token, the cached status is returned. C# locks are reentrant, so Status can
          // take stateLock again here.
          if (String.IsNullOrEmpty(token)) return Status();
        }
        try
        {
          return Accept(Request("/v1/refresh", new Dictionary<string, object>
          {
            { "refresh_token", token }, { "device_id", DeviceId }
          }), false);
        }
        catch (LicenseFailure failure)
        {
          // Saving the denial makes later Status calls and restarts report it until Accept
          // replaces the state. If the save fails, the denial still stays in memory.
          if (IsDenial(failure.Reason))
          {
            lock (stateLock)
            {
              state["denial"] = failure.Reason;
              try
              {
                Persist();
              }
              catch (LicenseFailure)
              {
                return Failure("cache_unavailable");
              }
            }
          }
          else if (failure.Reason == "network_unavailable" || failure.Reason == "server_unavailable"
                   || failure.Reason == "rate_limited")
          {
            LicenseStatus cached = Status();
            if (cached.Valid) return new LicenseStatus(true, "offline", cached.Plan, cached.LeaseExpiresAt);
            if (cached.Reason == "clock_rollback") return cached;
          }
          return Failure(failure.Reason);
        }
      }
    }

    // =============================================================== UI helpers
    private static bool KnownReason(string reason)
    {
      // Known means ReasonText has its own message for the code, not the default one.
      return reason != null && ReasonText(reason) !=
        "授权请求未通过，请联系发卡方。";
    }
    public static string ReasonText(string reason)
    {
      // Unknown codes, including null, get the default message.
      switch (reason)
      {
        case "valid": return "永久授权有效，当前完整工具库已解锁。";
        case "offline": return "暂时无法连接，当前离线授权仍有效。";
        case "not_activated": return "输入永久卡密，激活后使用完整工具库。";
        case "invalid_card": return "卡密无效，请检查后重试。";
        case "device_mismatch": return "该卡密已绑定其他设备，请联系发卡方。";
        case "expired": return "授权已到期，请联系发卡方。";
        case "revoked": return "授权已停用，请联系发卡方。";
        case "invalid_refresh_token": return "授权凭据已失效，请重新激活。";
        case "lease_expired": return "离线验证已到期，请联网验证。";
        case "clock_rollback": return "检测到系统时间回拨，请校准时间后重试。";
        case "network_unavailable": return "连接授权服务失败，请检查网络后重试。";
        case "rate_limited": return "验证过于频繁，请稍后重试。";
        case "server_unavailable": return "授权服务暂不可用，请稍后重试。";
        case "invalid_lease": return "授权签名校验失败，请重新联网验证。";
        case "cache_unavailable": return "无法安全读取或保存授权，请检查程序目录权限。";
        case "invalid_request": return "授权信息不完整，请检查后重试。";
        case "protocol_error": return "授权服务响应无效，请稍后重试。";
        default: return "授权请求未通过，请联系发卡方。";
      }
    }
  }
}
