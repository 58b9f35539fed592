namespace App {
  using System;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using System.Text;
  using System.Threading;
  using StringTables;

  /// <summary>
  /// Keeps this PC's instance id and the phones the user approved, in one folder, and answers
  /// discovery probes while started. FrameServer hands it every handshake that its own code check
  /// does not accept.
  /// </summary>
  public sealed class PairingService : IDisposable {
    private readonly string pairingsPath;
    private volatile UdpClient discovery;
    public readonly string InstanceId;
    /// <summary>
    /// Asked with the new phone's name, on the server's thread; true pairs the phone.
    /// </summary>
    public Func<string, bool> PairingApprover;

    /// <summary>
    /// A null folder means the app's folder, the one LicenseManager keeps its files in.
    /// </summary>
    public PairingService(string folder) {
      if (folder == null) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.Text000());
      Directory.CreateDirectory(folder);
      pairingsPath = Path.Combine(folder, "pairings.txt");
      // The id is created once and reused, so a phone keeps recognising this PC.
      string idPath = Path.Combine(folder, "instance-id.txt");
      if (!File.Exists(idPath)) File.WriteAllText(idPath, Guid.NewGuid().ToString());
      InstanceId = File.ReadAllText(idPath);
    }

    /// <summary>
    /// The request is the handshake in its Text135 form, then the phone's id and its name, the name
    /// last since it may hold spaces. A paired phone is accepted at once; a new one only when
    /// PairingApprover says yes. Null refuses, and FrameServer counts a failure.
    /// </summary>
    public string HandleRequest(string request) {
      string prefix = StringPool.Text135(), separator = StringPool.Text082();
      if (!request.StartsWith(prefix, StringComparison.Ordinal)) return null;
      string rest = request.Substring(prefix.Length);
      int split = rest.IndexOf(separator, StringComparison.Ordinal);
      if (split < 1) return null;
      string device = rest.Substring(0, split);
      if (!File.Exists(pairingsPath) || Array.IndexOf(File.ReadAllLines(pairingsPath), device) < 0) {
        Func<string, bool> approver = PairingApprover;
        if (approver == null || !approver(rest.Substring(split + separator.Length))) return null;
        File.AppendAllText(pairingsPath, device + Environment.NewLine);
      }
      return StringPool.Text137();
    }

    public void ClearPairings() { File.Delete(pairingsPath); }

    /// <summary>
    /// Listens on UDP 4177, the discovery port that the network setup opens, and answers each
    /// status probe with the identity line that FrameServer's StatusProvider gives.
    /// </summary>
    public void Start() {
      UdpClient socket = discovery = new UdpClient(4177);
      byte[] identity = Encoding.UTF8.GetBytes(StringPool.Text252() + InstanceId + StringPool.Text082() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName)));
      Thread thread = new Thread(() => {
        // A reset from a peer that went away is skipped; Dispose's close ends the loop.
        while (discovery == socket) {
          try {
            IPEndPoint sender = null;
            if (Encoding.UTF8.GetString(socket.Receive(ref sender)).Trim() == StringPool.Text133()) socket.Send(identity, identity.Length, sender);
          } catch (SocketException) { } catch (ObjectDisposedException) { return; }
        }
      });
      thread.IsBackground = true;
      thread.Start();
    }

    public void Dispose() { UdpClient socket = discovery; discovery = null; if (socket != null) socket.Close(); }
  }

  /// <summary>
  /// Runs its action for each enqueued frame on one background thread. A newer frame replaces one
  /// still waiting, so a slow decode skips frames instead of building a backlog.
  /// </summary>
  public sealed class WorkQueue : IDisposable {
    private readonly Action<byte[], int> action;
    private readonly object gate = new object();
    private readonly Thread thread;
    private byte[] waiting; private int waitingRotation; private bool disposed;

    public WorkQueue(Action<byte[], int> action) {
      this.action = action;
      thread = new Thread(Run);
      thread.IsBackground = true;
      thread.Start();
    }

    public void Enqueue(byte[] frame, int rotation) { lock (gate) { waiting = frame; waitingRotation = rotation; Monitor.Pulse(gate); } }

    private void Run() {
      while (true) {
        byte[] frame; int rotation;
        lock (gate) {
          while (waiting == null && !disposed) Monitor.Wait(gate);
          if (disposed) return;
          frame = waiting; rotation = waitingRotation; waiting = null;
        }
        action(frame, rotation);
      }
    }

    /// <summary>
    /// Returns only after a running action has finished, since Disconnect disposes the shared
    /// memory that the action writes into next. A frame still waiting is dropped.
    /// </summary>
    public void Dispose() {
      lock (gate) { disposed = true; Monitor.Pulse(gate); }
      if (!ReferenceEquals(thread, Thread.CurrentThread)) thread.Join();
    }
  }

  /// <summary>
  /// Data protected for the current Windows user, and FrameServer's TLS certificate kept that way.
  /// </summary>
  public static class SecureStorage {
    public static byte[] ProtectBytes(byte[] data) { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
    public static byte[] UnprotectBytes(byte[] data) { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }

    /// <summary>
    /// Created once as a self-signed RSA certificate with a SHA-256 signature, then always read
    /// back from its protected PFX, since SslStream needs a key that was imported that way.
    /// </summary>
    public static X509Certificate2 GetOrCreateCertificate() {
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.Text000());
      string path = Path.Combine(folder, "server-certificate.bin");
      if (!File.Exists(path)) {
        using (RSA key = RSA.Create(2048)) {
          CertificateRequest request = new CertificateRequest("CN=" + StringPool.Text000(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
          using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10))) {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, ProtectBytes(created.Export(X509ContentType.Pfx)));
          }
        }
      }
      return new X509Certificate2(UnprotectBytes(File.ReadAllBytes(path)), (string)null, X509KeyStorageFlags.UserKeySet);
    }
  }
}
