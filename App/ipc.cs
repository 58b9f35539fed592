/*
 * Publishes 24-bit RGB frames to other local processes in two ways: a named shared memory section
 * guarded by a named mutex, and a named pipe that serves the latest frame on request.
 * SharedMemoryWriter.WriteFrame checks a frame and hands a copy to its PipeServer. It then writes
 * into the mapping only if it gets the mutex without waiting. PipeServer runs two background
 * threads; each serves one pipe client at a time and answers every request byte with a 32-byte
 * header and the retained frame. ImageDecoder turns a JPEG into a rotated, optionally mirrored
 * Rgb24 bitmap no larger than 1920x1080, and copies its pixels into the writer.
 */
namespace App {
  using System;
  using System.IO;
  using System.IO.MemoryMappedFiles;
  using System.Runtime.InteropServices;
  using System.Threading;
  using StringTables;

  public sealed class SharedMemoryWriter : IDisposable {
    /// <summary>
    /// A 64-byte header followed by at most 1920*1080*3 = 6220800 pixel bytes, which totals
    /// 6220864.
    /// </summary>
    public const int FrameBufferSize = 6220864;
    private MemoryMappedFile map; private MemoryMappedViewAccessor view; private Mutex mutex;
    private PipeServer pipe;

    [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")] private static extern ulong GetTickCount64();

    public SharedMemoryWriter() {
      mutex = new Mutex(false, StringPool.Text148());
      map = MemoryMappedFile.CreateOrOpen(StringPool.Text093(), FrameBufferSize, MemoryMappedFileAccess.ReadWrite);
      view = map.CreateViewAccessor();
      pipe = new PipeServer();
      // CreateOrOpen may attach to an existing section, so the header word is cleared at once and
      // no earlier frame looks current.
      Clear();
    }

    /// <summary>
    /// An AbandonedMutexException still hands over ownership, because the previous owner exited
    /// while holding the mutex, so this case counts as acquired.
    /// </summary>
    private bool TryEnter(int milliseconds = 100) { try { return mutex.WaitOne(milliseconds); } catch (AbandonedMutexException) { return true; } }

    public void WriteFrame(byte[] pixels, int width, int height, int stride) {
      // Only tightly packed 3-byte rows up to 1920x1080 are accepted. For example, 640x480 needs a
      // stride of 1920 and exactly 921600 bytes.
      if (pixels == null || width < 1 || height < 1 || width > 1920 || height > 1080 || stride != width * 3 || pixels.Length != stride * height || pixels.Length > 6220800) throw new ArgumentOutOfRangeException();
      pipe.SetFrame(pixels, width, height, stride);
      // The pipe copy has already been updated, so when the mutex is busy this frame is skipped
      // for the mapping only and the caller never blocks.
      if (!TryEnter(0)) return;
      try {
        // The word at offset 0 is zeroed before the pixels at 64 and the fields at 4, 8, 12, 16
        // and 24 are written. It gets its final value only after all of them, so it never carries
        // that value during a partial write.
        view.Write(0L, 0); view.WriteArray(64L, pixels, 0, pixels.Length); view.Write(4L, 1); view.Write(8L, width); view.Write(12L, height); view.Write(16L, stride); view.Write(24L, GetTickCount64());
        view.Write(0L, 827346243);
      } finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Waits up to 100 ms for the mutex; if it is not obtained, only the pipe copy is cleared.
    /// </summary>
    public void Clear() { if (pipe != null) pipe.ClearFrame(); if (view == null || !TryEnter(100)) return; try { view.Write(0L, 0); } finally { mutex.ReleaseMutex(); } }

    public void Dispose() { Clear(); pipe.Dispose(); view.Dispose(); map.Dispose(); mutex.Dispose(); }
  }

  public sealed class PipeServer : IDisposable {
    private readonly string pipeName;
    private readonly System.IO.Pipes.PipeSecurity security;
    private byte[] retainedFrame;
    private int retainedWidth, retainedHeight, retainedStride;
    private ulong retainedTickMilliseconds;

    [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")] private static extern ulong GetTickCount64();

    private readonly object gate = new object();
    private readonly System.Collections.Generic.List<System.IO.Pipes.NamedPipeServerStream> servers = new System.Collections.Generic.List<System.IO.Pipes.NamedPipeServerStream>();
    private readonly Thread[] threads = new Thread[2];
    private volatile bool alive = true;

    public PipeServer() {
      var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User;
      // The current user's SID string goes into the name, so each user account gets its own pipe.
      pipeName = StringPool.Text149() + identity.Value;
      security = new System.IO.Pipes.PipeSecurity();
      security.SetOwner(identity);
      // Inherited rules are dropped, so only the three explicit rules apply: network logons are
      // denied, the current user gets full control, and LocalService gets read and write.
      security.SetAccessRuleProtection(true, false);
      security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null), System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
      security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(identity, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
      security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalServiceSid, null), System.IO.Pipes.PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
      for (int i = 0; i < threads.Length; i++) { threads[i] = new Thread(Serve); threads[i].IsBackground = true; threads[i].Name = StringPool.Text150(); threads[i].Start(); }
    }

    public void SetFrame(byte[] frame, int width, int height, int stride) { lock (gate) { retainedFrame = (byte[])frame.Clone(); retainedWidth = width; retainedHeight = height; retainedStride = stride; retainedTickMilliseconds = GetTickCount64(); } }
    public void ClearFrame() { lock (gate) { retainedFrame = null; retainedTickMilliseconds = 0ul; } }

    private void Serve() {
      while (alive) {
        System.IO.Pipes.NamedPipeServerStream server = null;
        try {
          server = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.InOut, 4, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 65536, 65536, security);
          // Checking alive under the same lock Dispose uses means Dispose either finds and
          // disposes this instance, or this thread disposes it and exits.
          lock (servers) { if (!alive) { server.Dispose(); return; } servers.Add(server); }
          server.WaitForConnection();
          while (alive && server.IsConnected) {
            // Each request is the single byte 1. Any other byte, or end of stream (-1), ends the
            // session and the loop opens a fresh instance.
            if (server.ReadByte() != 1) break;
            byte[] frame; int width, height, stride; ulong tick;
            // Copying all fields under the lock keeps the header consistent with the pixel buffer
            // it describes.
            lock (gate) { frame = retainedFrame; width = retainedWidth; height = retainedHeight; stride = retainedStride; tick = retainedTickMilliseconds; }
            byte[] header = new byte[32];
            // With no retained frame, the reply is 32 zero bytes and no body. Otherwise the header
            // holds the magic at 0, width at 4, height at 8, stride at 12, length at 16 and the
            // 8-byte tick at 20, in machine byte order.
            if (frame != null) {
              Buffer.BlockCopy(BitConverter.GetBytes(844123459), 0, header, 0, 4);
              Buffer.BlockCopy(BitConverter.GetBytes(width), 0, header, 4, 4);
              Buffer.BlockCopy(BitConverter.GetBytes(height), 0, header, 8, 4);
              Buffer.BlockCopy(BitConverter.GetBytes(stride), 0, header, 12, 4);
              Buffer.BlockCopy(BitConverter.GetBytes(frame.Length), 0, header, 16, 4);
              Buffer.BlockCopy(BitConverter.GetBytes(tick), 0, header, 20, 8);
            }
            server.Write(header, 0, header.Length);
            if (frame != null) server.Write(frame, 0, frame.Length);
          }
        } catch (IOException) { } catch (ObjectDisposedException) { } catch (UnauthorizedAccessException) { } finally {
          if (server != null) { lock (servers) { servers.Remove(server); } server.Dispose(); }
        }
      }
    }

    /// <summary>
    /// Each thread is joined for up to 1000 ms, and a thread calling Dispose skips joining itself
    /// so that it does not wait on its own exit.
    /// </summary>
    public void Dispose() { alive = false; lock (servers) { foreach (System.IO.Pipes.NamedPipeServerStream server in servers) server.Dispose(); } foreach (Thread thread in threads) if (!ReferenceEquals(thread, Thread.CurrentThread)) thread.Join(1000); ClearFrame(); }
  }

  public static class ImageDecoder {
    public static System.Windows.Media.Imaging.BitmapSource DecodeFrame(byte[] jpeg, int rotation, int width, bool mirror) {
      if (jpeg == null || jpeg.Length > 2097152 || width < 1 || width > 1920 || (rotation != 0 && rotation != 90 && rotation != 180 && rotation != 270)) throw new ArgumentException(StringPool.Text151());
      // Parsing the header first rejects malformed input and gives the source width, so
      // DecodePixelWidth is never asked to enlarge the image.
      int sourceWidth = ReadJpegWidth(jpeg);
      System.Windows.Media.Imaging.BitmapImage decoder = new System.Windows.Media.Imaging.BitmapImage();
      // OnLoad decodes the whole image inside EndInit, which lets the stream be disposed; Freeze
      // makes the bitmap usable from other threads.
      using (MemoryStream stream = new MemoryStream(jpeg)) { decoder.BeginInit(); decoder.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; decoder.DecodePixelWidth = Math.Min(sourceWidth, width); decoder.StreamSource = stream; decoder.EndInit(); decoder.Freeze(); }
      System.Windows.Media.Imaging.BitmapSource source = decoder;
      System.Windows.Media.TransformGroup transform = new System.Windows.Media.TransformGroup();
      if (rotation != 0) transform.Children.Add(new System.Windows.Media.RotateTransform(rotation));
      if (mirror) transform.Children.Add(new System.Windows.Media.ScaleTransform(-1d, 1d));
      if (transform.Children.Count > 0) source = new System.Windows.Media.Imaging.TransformedBitmap(source, transform);
      // The cap is applied after rotation. For example, a 1920x1080 JPEG rotated by 90 becomes
      // 1080x1920, and factor = min(1, 1920/1080, 1080/1920) = 0.5625 brings its height to 1080.
      double factor = Math.Min(1d, Math.Min(1920d / source.PixelWidth, 1080d / source.PixelHeight));
      if (factor < 1d) source = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(factor, factor));
      // Rgb24 gives 3 bytes per pixel, which matches the stride rule in WriteFrame.
      source = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Rgb24, null, 0);
      source.Freeze();
      return source;
    }

    private static int ReadJpegWidth(byte[] jpeg) {
      // The data must start with the JPEG start-of-image bytes 0xFF 0xD8.
      if (jpeg.Length < 4 || jpeg[0] != 255 || jpeg[1] != 216) throw new InvalidDataException(StringPool.Text142());
      int offset = 2;
      int width = 0;
      while (offset < jpeg.Length) {
        if (jpeg[offset++] != 255) throw new InvalidDataException(StringPool.Text152());
        while (offset < jpeg.Length && jpeg[offset] == 255) offset++;
        if (offset >= jpeg.Length) break;
        int marker = jpeg[offset++];
        // End of image (217) or start of scan (218) ends the walk; the width counts only if a
        // frame header came before it.
        if (marker == 217 || marker == 218) { if (width > 0) return width; break; }
        // These markers carry no length field, so the walk moves straight to the next marker.
        if (marker == 1 || (marker >= 208 && marker <= 215)) continue;
        if (offset + 2 > jpeg.Length) break;
        // The big-endian segment length includes its own two bytes, so adding it to offset reaches
        // the next marker.
        int segment = jpeg[offset] << 8 | jpeg[offset + 1];
        if (segment < 2 || offset + segment > jpeg.Length) throw new InvalidDataException(StringPool.Text153());
        if (marker == 192 || marker == 193 || marker == 194) {
          // Only baseline, extended and progressive frame headers are read, and they need 8-bit
          // precision and must appear only once. Height is at +3 and width at +5.
          if (width != 0 || segment < 8 || jpeg[offset + 2] != 8) throw new InvalidDataException(StringPool.Text154());
          int height = jpeg[offset + 3] << 8 | jpeg[offset + 4];
          int frameWidth = jpeg[offset + 5] << 8 | jpeg[offset + 6];
          // Each side may be up to 1920, but the area may not pass 1920*1080 = 2073600, so
          // 1920x1920 is rejected.
          if (frameWidth < 1 || height < 1 || frameWidth > 1920 || height > 1920 || (long)frameWidth * height > 2073600L) throw new InvalidDataException(StringPool.Text155());
          width = frameWidth;
        }
        offset += segment;
      }
      // Reached when the data ends, or when a scan or end marker comes before any frame header.
      throw new InvalidDataException(StringPool.Text156());
    }

    public static void CopyToSharedMemory(System.Windows.Media.Imaging.BitmapSource frame, SharedMemoryWriter mapping) {
      int stride = frame.PixelWidth * 3;
      byte[] rgb = new byte[stride * frame.PixelHeight];
      frame.CopyPixels(rgb, stride, 0);
      mapping.WriteFrame(rgb, frame.PixelWidth, frame.PixelHeight, stride);
    }
  }
}
