/*
 * Tests the pairing service, frame server, work queue and secure storage from the App namespace by
 * driving them directly over loopback sockets and delegates. The pairing tests share one temporary
 * folder per test instance, and every Service call builds a new PairingService over it, so
 * anything remembered between calls must come from that folder; each approver call is recorded in
 * asked. The streaming test plugs PairingService.HandleRequest into a FrameServer, sends a
 * handshake line and then header-prefixed frames, and waits on blocking collections that the
 * server's callbacks fill.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App;
using StringTables;
using Xunit;

namespace ZennoTia.Tests {
  // The app's strings are hidden (StringPool), so these tests begin behind them and speak its
  // protocol through the same accessors.
  public class PairingTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, removed by
    /// Dispose.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "zennotia-" + Guid.NewGuid().ToString("N"));
    readonly List<string> asked = new List<string>();

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// A new service per call over the same folder: approval can only carry over through what the
    /// service stores there.
    /// </summary>
    PairingService Service(bool approve) { return new PairingService(folder) { PairingApprover = name => { asked.Add(name); return approve; } }; }

    /// <summary>
    /// Handshake line: the Text135 prefix, the device id, the Text082 separator, then the display
    /// name.
    /// </summary>
    static string Handshake(string device, string name) { return StringPool.Text135() + device + StringPool.Text082() + name; }

    [Fact]
    public void A_new_phone_needs_approval_a_known_one_does_not_until_the_pairings_are_cleared() {
      // Unknown device and a refusing approver: no answer.
      Assert.Null(Service(false).HandleRequest(Handshake("phone-1", "Pixel da Ana")));
      Assert.Equal(StringPool.Text137(), Service(true).HandleRequest(Handshake("phone-1", "Pixel da Ana")));
      // The approver would refuse, yet the device is already known, so it is not asked; asked
      // holds only two names.
      Assert.Equal(StringPool.Text137(), Service(false).HandleRequest(Handshake("phone-1", "Pixel da Ana")));
      Assert.Equal(new[] { "Pixel da Ana", "Pixel da Ana" }, asked);
      // A request made of Text136 and a code gets no answer even with an approving approver.
      Assert.Null(Service(true).HandleRequest(StringPool.Text136() + "123456"));
      Service(true).ClearPairings();
      // After ClearPairings the device counts as new again, so the approver is asked a third time.
      Assert.Null(Service(false).HandleRequest(Handshake("phone-1", "Pixel da Ana")));
      Assert.Equal(3, asked.Count);
    }

    [Fact]
    public void Start_answers_the_discovery_probe_on_udp_4177_with_the_identity_line() {
      using (PairingService service = new PairingService(folder))
      using (UdpClient phone = new UdpClient()) {
        // A second service over the same folder reports the same InstanceId, so the id is kept in
        // the folder rather than made per object.
        Assert.Equal(new PairingService(folder).InstanceId, service.InstanceId);
        service.Start();
        // Without a timeout a missing reply would hang the test instead of failing it.
        phone.Client.ReceiveTimeout = 5000;
        byte[] probe = Encoding.UTF8.GetBytes(StringPool.Text133());
        phone.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, 4177));
        IPEndPoint from = null;
        // Expected reply: Text252, the instance id, the Text082 separator, then the machine name
        // as Base64 of its UTF-8 bytes.
        Assert.Equal(StringPool.Text252() + service.InstanceId + StringPool.Text082() + Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName)), Encoding.UTF8.GetString(phone.Receive(ref from)));
      }
    }

    // Joined as MainWindow.Connect joins them, without its certificate (CertificateRequest does not run on Mono).
    [Fact]
    public void A_paired_phone_streams_frames_with_their_rotation_until_one_lacks_the_JPEG_marker() {
      // Blocking collections let the test thread wait, with timeouts, on callbacks raised on
      // server threads.
      BlockingCollection<string> statuses = new BlockingCollection<string>();
      BlockingCollection<Tuple<byte[], int>> frames = new BlockingCollection<Tuple<byte[], int>>();
      // Port 0 lets the system pick a free port, read back through BoundPort.
      using (PairingService pairing = Service(true))
      using (FrameServer server = new FrameServer(0))
      using (TcpClient phone = new TcpClient()) {
        server.RequestHandler = pairing.HandleRequest;
        // Two AddFrameReceived overloads: one gets status strings, the other gets frame bytes with
        // their rotation.
        server.AddFrameReceived(new Action<string>(statuses.Add));
        server.AddFrameReceived(new Action<byte[], int>((bytes, rotation) => frames.Add(Tuple.Create(bytes, rotation))));
        server.Start();
        phone.Connect(IPAddress.Loopback, server.BoundPort);
        phone.ReceiveTimeout = 5000;
        NetworkStream stream = phone.GetStream();
        Send(stream, Encoding.ASCII.GetBytes(Handshake("phone-1", "Pixel") + "\n"));
        // Rotation 90 and a payload that opens with 255, 216, the JPEG start marker.
        Send(stream, Frame(90, 255, 216, 1, 2));
        // Payload without the marker, which ends the session.
        Send(stream, Frame(0, 0, 0, 0, 0));

        Assert.True(frames.TryTake(out Tuple<byte[], int> frame, 5000));
        // Only the payload reaches the callback; the 8-byte header is stripped.
        Assert.Equal(new byte[] { 255, 216, 1, 2 }, frame.Item1);
        Assert.Equal(90, frame.Item2);
        Assert.True(statuses.TryTake(out string status, 5000));
        Assert.Equal(StringPool.Text139(), status);
        Assert.True(statuses.TryTake(out status, 5000));
        Assert.Equal(StringPool.Text144() + StringPool.Text142(), status);
        // The markerless frame is never delivered.
        Assert.False(frames.TryTake(out frame, 100));
        // The server closes the session: the phone reads to the end instead of timing out.
        byte[] rest = new byte[4096];
        // Read returns 0 once the server closes; a connection left open would instead throw after
        // the 5 second receive timeout.
        while (stream.Read(rest, 0, rest.Length) > 0) { }
      }
    }

    static void Send(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); }

    /// <summary>
    /// Header of 8 bytes then the payload: only byte 3 carries the length, so payloads up to 255
    /// bytes; bytes 6 and 7 hold rotation high then low. Frame(90, 255, 216, 1, 2) gives 0 0 0 4 0
    /// 0 0 90 then 255 216 1 2.
    /// </summary>
    static byte[] Frame(int rotation, params byte[] jpeg) {
      byte[] frame = new byte[8 + jpeg.Length];
      frame[3] = (byte)jpeg.Length; frame[6] = (byte)(rotation >> 8); frame[7] = (byte)rotation;
      jpeg.CopyTo(frame, 8);
      return frame;
    }
  }

  public class WorkQueueTests {
    [Fact]
    public void Frames_run_in_order_and_a_newer_one_replaces_the_one_still_waiting() {
      List<int> ran = new List<int>();
      ManualResetEventSlim started = new ManualResetEventSlim(), release = new ManualResetEventSlim();
      // The action signals started, blocks until release, then records frame[0] * 1000 + rotation,
      // e.g. frame 3 at 180 gives 3180.
      using (WorkQueue queue = new WorkQueue((frame, rotation) => { started.Set(); release.Wait(); lock (ran) ran.Add(frame[0] * 1000 + rotation); })) {
        queue.Enqueue(new byte[] { 1 }, 0);
        Assert.True(started.Wait(5000));
        // Frame 1 is still running, so 2 waits and 3 then replaces it.
        queue.Enqueue(new byte[] { 2 }, 90);
        queue.Enqueue(new byte[] { 3 }, 180);
        release.Set();
        SpinWait.SpinUntil(() => { lock (ran) return ran.Count == 2; }, 5000);
        queue.Enqueue(new byte[] { 4 }, 270);
        SpinWait.SpinUntil(() => { lock (ran) return ran.Count == 3; }, 5000);
      }
      // Frame 2 never ran: it was replaced while frame 1 held the worker.
      Assert.Equal(new[] { 1000, 3180, 4270 }, ran);
    }

    [Fact]
    public void Dispose_returns_after_the_running_action_has_finished() {
      ManualResetEventSlim started = new ManualResetEventSlim();
      bool finished = false;
      // The sleep keeps the action running while Dispose is called.
      WorkQueue queue = new WorkQueue((frame, rotation) => { started.Set(); Thread.Sleep(300); finished = true; });
      queue.Enqueue(new byte[] { 1 }, 0);
      Assert.True(started.Wait(5000));
      queue.Dispose();
      // Holds only if Dispose waited for the running action.
      Assert.True(finished);
    }
  }

  public class SecureStorageTests {
    [Fact]
    public void Protected_bytes_differ_from_the_data_and_unprotect_back_to_it() {
      // Mono keeps the user's protection key under XDG_CONFIG_HOME: a folder of the tests', not the profile.
      string before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      // Restored in finally so other tests see the original value.
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile-config"));
      try {
        // Non-ASCII text so multi-byte UTF-8 is part of the round trip.
        byte[] data = Encoding.UTF8.GetBytes("sessão"), protectedData = SecureStorage.ProtectBytes(data);
        Assert.NotEqual(data, protectedData);
        Assert.Equal(data, SecureStorage.UnprotectBytes(protectedData));
      } finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }
  }
}
