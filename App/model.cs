/*
 * Receives JPEG frames over TCP, or TLS when a certificate is set, from one client at a time after
 * a one-line text handshake. It passes each frame, its rotation and optional sender statistics to
 * registered callbacks. FrameServer.Start opens a listener on all interfaces and one background
 * thread that handles each connection to the end before it accepts the next. Rejected handshakes
 * are counted; after five, every request is refused until a 30-second window resets the count.
 * ResolutionLimits keeps parallel width and height tables and a separate frame-rate table.
 */
namespace App {
  using System;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;
  using StringTables;

  internal static class ResolutionLimits {
    internal static bool IsOversized(int item) {
      // An index outside the tables gives false. Item 0 (1920x1080) and item 3 (1600x900) are
      // oversized, but item 1 (1280x720) is not, because the test is strictly greater.
      return item >= 0 && item < Widths.Length && (Widths[item] > 1280 || Heights[item] > 720);
    }

    internal static readonly int[] Widths = new int[] { 1920, 1280, 640, 1600, 960, 854, 640, 320 };

    internal static readonly int[] Heights = new int[] { 1080, 720, 480, 900, 540, 480, 360, 240 };

    internal static readonly int[] FrameRates = new int[] { 0, 120, 60, 30, 24, 90, 50, 25, 15 };
  }

  public sealed class FrameServer : IDisposable {
    public const int DefaultPort = 4175;
    private System.Net.Sockets.TcpListener listener; private System.Net.Sockets.TcpClient client; private Thread thread;
    /// <summary>
    /// failures counts rejected handshakes in the current window; ServerId is fixed for the
    /// lifetime of the instance.
    /// </summary>
    private volatile bool running; private int failures; public readonly string ServerId;
    public volatile bool IsLoopback;
    private Action<byte[], int> onFrame; private Action<string> onStatus; private Action<int, int, int, int> onParameters;
    public Func<int> ExtraDelayProvider; public Func<string> InfoProvider; public Func<string,string> RequestHandler;
    public Func<string> StatusProvider; public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate;
    private readonly int requestedPort;
    /// <summary>
    /// The field is read once into a local, so a concurrent reset cannot null it between the check
    /// and Close. The accept thread's catch handles whatever its blocked read then throws.
    /// </summary>
    public void CloseClient() { System.Net.Sockets.TcpClient current = client; if (current != null) { try { current.Close(); } catch (ObjectDisposedException) {} } }
    /// <summary>
    /// The compare-exchange loop retries when another thread swaps the delegate between the read
    /// and the write, so no concurrent add or remove is lost. The overloads differ only by delegate
    /// type: Action&lt;string&gt; targets the status callback and the four-integer form targets the
    /// parameters callback.
    /// </summary>
    public void AddFrameReceived(Action<byte[],int> value) { Action<byte[],int> current = onFrame, previous; do { previous = current; current = Interlocked.CompareExchange(ref onFrame, (Action<byte[],int>)Delegate.Combine(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    public void RemoveFrameReceived(Action<byte[],int> value) { Action<byte[],int> current = onFrame, previous; do { previous = current; current = Interlocked.CompareExchange(ref onFrame, (Action<byte[],int>)Delegate.Remove(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    public void AddFrameReceived(Action<string> value) { Action<string> current = onStatus, previous; do { previous = current; current = Interlocked.CompareExchange(ref onStatus, (Action<string>)Delegate.Combine(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    public void RemoveFrameReceived(Action<string> value) { Action<string> current = onStatus, previous; do { previous = current; current = Interlocked.CompareExchange(ref onStatus, (Action<string>)Delegate.Remove(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    public void AddFrameReceived(Action<int,int,int,int> value) { Action<int,int,int,int> current = onParameters, previous; do { previous = current; current = Interlocked.CompareExchange(ref onParameters, (Action<int,int,int,int>)Delegate.Combine(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    public void RemoveFrameReceived(Action<int,int,int,int> value) { Action<int,int,int,int> current = onParameters, previous; do { previous = current; current = Interlocked.CompareExchange(ref onParameters, (Action<int,int,int,int>)Delegate.Remove(previous, value), previous); } while (!ReferenceEquals(current, previous)); }
    private string Status(bool extended) {
      string capabilities = InfoProvider == null ? StringPool.Text098() : InfoProvider();
      // Extended replies append the extra delay clamped to 0..1000000; it is 0 when no provider is
      // set.
      if (extended) return capabilities + StringPool.Text082() + (ExtraDelayProvider == null ? 0 : Math.Max(0, Math.Min(1000000, ExtraDelayProvider())));
      string[] tokens = capabilities.Split(' ');
      // The third token is replaced only when there are exactly six tokens and it parses as 0 or
      // above 30. For example, "60" and "0" are replaced and "30" is kept.
      int largest; bool largestCanParse = tokens.Length == 6 && int.TryParse(tokens[2], out largest) && (largest == 0 || largest > 30);
      if (largestCanParse) {
        tokens[2] = StringPool.Text129();
        capabilities = string.Join(StringPool.Text082(), tokens);
      }
      return capabilities;
    }
    /// <summary>
    /// After Start this reports the port actually bound, which differs from the requested one when
    /// 0 asked the system to choose.
    /// </summary>
    public int BoundPort { get { return listener == null ? requestedPort : ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; } }
    private DateTime windowStarted = DateTime.UtcNow;
    public FrameServer(int port = DefaultPort) {
      requestedPort = port;
      // A random 32-bit value reduced modulo 1000000 gives an identifier in 0..999999.
      using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create()) { byte[] b = new byte[4]; random.GetBytes(b); ServerId = (BitConverter.ToUInt32(b, 0) % 1000000u).ToString(StringPool.Text130()); }
    }
    public void Start() {
      if (running) return;
      // Backlog 2; a second call while running returns early instead of opening another listener.
      listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, requestedPort); listener.Start(2); running = true; thread = new Thread(Accept); thread.IsBackground = true; thread.Start();
    }
    private void Publish(string text) { Action<string> handler = onStatus; if (handler != null) handler(text); }
    /// <summary>
    /// Reading one byte at a time consumes nothing past the newline, so the binary frame data that
    /// follows stays in the stream. A line of 512 bytes without a newline, or end of stream,
    /// throws.
    /// </summary>
    private static string ReadLine(Stream source) {
      MemoryStream line = new MemoryStream();
      while (line.Length < 512L) {
        int value = source.ReadByte(); if (value < 0) throw new EndOfStreamException();
        if (value == 10) {
          string text = System.Text.Encoding.ASCII.GetString(line.ToArray());
          return text.TrimEnd('\r');
        }
        line.WriteByte((byte)value);
      }
      throw new InvalidDataException(StringPool.Text131());
    }
    private static void WriteLine(Stream destination, string text) { byte[] line = System.Text.Encoding.ASCII.GetBytes(text + StringPool.Text132()); destination.Write(line, 0, line.Length); destination.Flush(); }
    /// <summary>
    /// Big-endian: the bytes 00 00 01 00 give 256.
    /// </summary>
    private static int ReadInteger(Stream source) { byte[] b = new byte[4]; ReadExact(source, b); return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }
    /// <summary>
    /// Read may return fewer bytes than asked for, so the loop continues until the buffer is full;
    /// a return of 0 means the peer closed.
    /// </summary>
    private static void ReadExact(Stream source, byte[] destination) { int r = 0; while (r < destination.Length) { int n = source.Read(destination, r, destination.Length-r); if (n == 0) throw new EndOfStreamException(); r += n; } }
    private void Accept() {
      while (running) {
        try {
          // The 8-second timeouts make a stalled peer raise an exception, which ends the session
          // and frees the single accept thread.
          client = listener.AcceptTcpClient(); client.ReceiveTimeout = 8000; client.SendTimeout = 8000; client.NoDelay = true;
          Stream stream = client.GetStream();
          // TLS 1.2 only, with no client certificate and no revocation check.
          if (Certificate != null) { System.Net.Security.SslStream secure = new System.Net.Security.SslStream(stream, false); secure.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls12, false); stream = secure; }
          // The window is checked only when a connection arrives; once more than 30 s have passed
          // since it started, the count resets.
          if ((DateTime.UtcNow-windowStarted).TotalSeconds > 30d) { windowStarted = DateTime.UtcNow; failures = 0; }
          string request = ReadLine(stream);
          // A status request is answered and closed before any check of credentials or the failure
          // count.
          if (request == StringPool.Text133() && StatusProvider != null) { WriteLine(stream, StatusProvider()); client.Close(); continue; }
          bool extended = request.StartsWith(StringPool.Text134());
          // The first nine characters are swapped for a fixed prefix so that both request forms go
          // through the same checks below.
          if (extended) request = StringPool.Text135() + request.Substring(9);
          string accepted = null;
          // With five or more failures, every request is rejected whatever its content.
          if (failures < 5) {
            // The built-in match on ServerId applies only without a certificate. Otherwise
            // RequestHandler decides, and a null return rejects the request.
            if (Certificate == null && request == StringPool.Text136() + ServerId) accepted = StringPool.Text137();
            else if (RequestHandler != null) accepted = RequestHandler(request);
          }
          if (accepted == null) { failures++; WriteLine(stream, StringPool.Text138()); client.Close(); continue; }
          IsLoopback = System.Net.IPAddress.IsLoopback(((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address);
          failures = 0;
          Publish(StringPool.Text139());
          WriteLine(stream, accepted + StringPool.Text082() + Status(extended));
          while (running) {
            // Each frame is preceded by a big-endian length (4 to 2097152) and rotation (0, 90,
            // 180 or 270). In extended mode four statistics follow, each checked against its
            // range.
            int length = ReadInteger(stream), rotation = ReadInteger(stream);
            if (length < 4 || length > 2097152 || (rotation != 0 && rotation != 90 && rotation != 180 && rotation != 270)) throw new InvalidDataException(StringPool.Text140());
            int rate = 0, achievedRate = 0, throughput = 0, load = 0;
            if (extended) {
              rate = ReadInteger(stream); achievedRate = ReadInteger(stream); throughput = ReadInteger(stream); load = ReadInteger(stream);
              if (rate < 1 || rate > 120 || achievedRate < 1 || achievedRate > rate || throughput < 0 || throughput > 180000 || load < 0 || load > 200) throw new InvalidDataException(StringPool.Text141());
            }
            byte[] data = new byte[length]; ReadExact(stream, data);
            if (data[0] != 255 || data[1] != 216) throw new InvalidDataException(StringPool.Text142());
            // Callbacks run on this accept thread, so the next frame is not read until they
            // return. The status line written afterward acknowledges each frame.
            Action<byte[], int> handler = onFrame;
            if (handler != null) handler(data, rotation);
            Action<int,int,int,int> parameters = onParameters;
            if (parameters != null) parameters(rate, achievedRate, throughput, load);
            WriteLine(stream, StringPool.Text143() + Status(extended));
          }
        } catch (Exception exception) {
          // After Dispose clears running, errors are silent. Otherwise socket and I/O errors get a
          // fixed text, and others get a text followed by the exception message.
          if (running) Publish(exception is SocketException || exception is System.IO.IOException
            ? StringPool.Text145() : StringPool.Text144() + exception.Message);
        } finally { if (client != null) client.Close(); client = null; }
      }
    }
    /// <summary>
    /// Stopping the listener ends the blocked AcceptTcpClient; the thread is then joined for at
    /// most 1500 ms.
    /// </summary>
    public void Dispose() { running = false; if (listener != null) listener.Stop(); if (client != null) client.Close(); if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread)) thread.Join(1500); }
    public static string GetLocalAddresses() {
      System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
      System.Net.IPAddress[] interfaces = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
      // Only IPv4 addresses that are not loopback are listed; if there are none, a fixed text is
      // returned.
      foreach (System.Net.IPAddress a in interfaces) if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a)) list.Add(a.ToString());
      return list.Count == 0 ? StringPool.Text147() : string.Join(StringPool.Text146(), list.ToArray());
    }
  }
}
