/*
 * Runs an external command-line tool, parses its text output and passes one status text to a
 * callback whenever that text changes. ConfigWatcher polls from a 3000 ms timer started by
 * StartTimer, or from a thread-pool item queued by Refresh. An interlocked flag lets only one poll
 * run at a time, and a version counter tells a poll whether a newer Refresh arrived while it ran.
 * Each poll makes up to three tool calls in order: a listing, a query about the single matching
 * entry, and then an action chosen by the apply flag. Logger appends timestamped lines to a file
 * whose size is capped.
 */
namespace App {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Threading.Tasks;
  using StringTables;

  internal sealed class ConfigWatcher : IDisposable {
    private readonly Func<string, ProcessResult> capture;
    private readonly Action<string> onChanged;
    private Timer timer;
    /// <summary>
    /// Holds 0 while idle and 1 while a Poll runs; the interlocked swap lets a timer tick and a
    /// queued poll that arrive together run only once.
    /// </summary>
    private int running;
    /// <summary>
    /// Bumped by every Refresh; a poll compares its snapshot with this value to detect that a newer
    /// request has superseded it.
    /// </summary>
    private int version;
    /// <summary>
    /// Starts at -1 so that the first finished poll, at version 0, fires Applied.
    /// </summary>
    private int reportedVersion = -1;
    internal Action Applied;
    private volatile bool stopped = false;
    private volatile bool applyRequested = true;
    /// <summary>
    /// Publish drops a text equal to this one, so onChanged sees only changes.
    /// </summary>
    private string last;

    internal ConfigWatcher(string source, Action<string> onChanged)
      : this(CreateCapture(source), onChanged) {}

    internal ConfigWatcher(Func<string, ProcessResult> capture, Action<string> onChanged) {
      this.capture = capture;
      this.onChanged = onChanged;
    }

    internal void StartTimer() {
      timer = new Timer(OnTimer, null, 0, 3000);
    }

    /// <summary>
    /// If a poll is already running, the queued Poll returns at once. The running poll then sees
    /// the new version and skips its action and Applied, so the new request waits for a later Poll,
    /// such as the next timer tick.
    /// </summary>
    internal void Refresh(bool apply) {
      applyRequested = apply;
      Interlocked.Increment(ref version);
      ThreadPool.QueueUserWorkItem(OnQueued);
    }

    private void Publish(string text) {
      if (stopped || text == last) return;
      last = text;
      onChanged(text);
    }

    internal void Poll() {
      if (stopped || Interlocked.Exchange(ref running, 1) != 0) return;
      int requestedVersion = version;
      bool apply = applyRequested;
      try { Evaluate(requestedVersion, apply); }
      catch { Publish(StringPool.Text124()); }
      finally {
        // Applied fires once per version, and only when no Refresh arrived during this poll. For
        // example, a Refresh to version 3 during a poll of version 2 holds Applied back until a
        // poll of version 3 ends.
        if (!stopped && requestedVersion == version && reportedVersion != requestedVersion) {
          reportedVersion = requestedVersion;
          Action changed = Applied;
          if (changed != null) { try { changed(); } catch {} }
        }
        Interlocked.Exchange(ref running, 0);
      }
    }

    private void Evaluate(int requestedVersion, bool apply) {
          ProcessResult result = capture(StringPool.Text100());
          if (result.ExitCode != 0) { Publish(StringPool.Text101()); return; }
          List<string> names = new List<string>();
          bool install = false, ready = false;
          string[] lines = result.Output.Split('\n');
          for (int i = 0; i < lines.Length; i++) {
            string line = lines[i];
            // Only lines that split into exactly two tokens count. The first token must match the
            // pattern and pass both exclusion checks, and the second token decides which list or
            // flag the line feeds.
            string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;
            if (!Regex.IsMatch(parts[0], StringPool.Text102()) || parts[0].Contains(StringPool.Text103()) || parts[0].StartsWith(StringPool.Text104())) continue;
            if (parts[1] == StringPool.Text105()) names.Add(parts[0]);
            if (parts[1] == StringPool.Text106()) install = true;
            if (parts[1] == StringPool.Text107()) ready = true;
          }
          // Exactly one name is needed to go on. Two or more give one status. None gives a status
          // chosen by the flags, and install takes precedence over ready.
          if (names.Count > 1) { Publish(StringPool.Text108()); return; }
          if (names.Count == 0) { Publish(install ? StringPool.Text111() : ready ? StringPool.Text110() : StringPool.Text109()); return; }

          string id = names[0];
          string enable = StringPool.Text112() + id + StringPool.Text113();
          ProcessResult enabled = capture(enable + StringPool.Text114());
          if (enabled.ExitCode != 0) { Publish(StringPool.Text115()); return; }
          bool disableSupported = false;
          string[] enabledLines = enabled.Output.Split('\n');
          for (int i = 0; i < enabledLines.Length; i++) {
            string[] parts = enabledLines[i].Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A line of three or more tokens whose second-last token is the marker value must also
            // end in that value; otherwise evaluation stops with its own status.
            if (parts.Length >= 3 && parts[parts.Length - 2] == StringPool.Text116()) {
              if (parts[parts.Length - 1] != StringPool.Text116()) { Publish(StringPool.Text117()); return; }
              disableSupported = true;
            }
          }

          // A disposed or superseded poll stops here without publishing, so the poll for the newer
          // version reports instead.
          if (stopped || requestedVersion != version) return;
          // The two branches are opposites: without apply, the extra call runs only when
          // disableSupported is set, and with apply, only when it is not.
          if (!apply) {
            if (disableSupported && capture(enable + StringPool.Text118()).ExitCode != 0) { Publish(StringPool.Text119()); return; }
            Publish(StringPool.Text120());
            return;
          }
          if (stopped) return;
          if (!disableSupported && capture(enable + StringPool.Text121()).ExitCode != 0) { Publish(StringPool.Text122()); return; }
          Publish(StringPool.Text123());
    }

    private static Func<string, ProcessResult> CreateCapture(string directory) {
      ProcessRunner runner = new ProcessRunner();
      runner.exePath = Path.GetFullPath(Path.Combine(directory, StringPool.Text125()));
      return runner.Execute;
    }

    public void Dispose() {
      // Setting stopped first makes an in-flight poll stop publishing and skip Applied; Dispose
      // does not wait for that poll to finish.
      stopped = true;
      Timer current = timer;
      timer = null;
      if (current != null) current.Dispose();
    }

    private void OnTimer(object state) {
      Poll();
    }

    private void OnQueued(object state) {
      Poll();
    }

    internal sealed class ProcessResult {
      public int ExitCode; public string Output;
      public ProcessResult(int exitCode, string output) { ExitCode = exitCode; Output = output; }
    }

    private sealed class ProcessRunner {
      public string exePath;

      public ProcessResult Execute(string args) {
        // A missing executable or a timeout gives exit code -1, which Evaluate handles like any
        // other failed call.
        if (!File.Exists(exePath)) return new ProcessResult(-1, StringPool.Text127());
        ProcessStartInfo info = new ProcessStartInfo(exePath, args);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        Process process = Process.Start(info);
        try {
          // Both streams are drained asynchronously before the wait, so a child that writes a lot
          // cannot stall on a full pipe. Standard error is read but discarded.
          Task<string> readOutput = process.StandardOutput.ReadToEndAsync();
          Task<string> readError = process.StandardError.ReadToEndAsync();
          if (!process.WaitForExit(5000)) {
            try { process.Kill(); } catch {}
            return new ProcessResult(-1, StringPool.Text127());
          }
          Task.WaitAll(new Task[] { readOutput, readError });
          return new ProcessResult(process.ExitCode, readOutput.Result);
        } finally { if (process != null) process.Dispose(); }
      }
    }

  }

  internal static class Logger {
    private static readonly object gate = new object();
    internal static void WriteLog(string message) {
      try {
        lock (gate) {
          string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.Text000());
          Directory.CreateDirectory(root);
          string file = Path.Combine(root, StringPool.Text126());
          // A file larger than 256 KiB is overwritten rather than rotated, and then the new line
          // is appended; the catch around this swallows any I/O failure.
          if (File.Exists(file) && new FileInfo(file).Length > 256L * 1024L) File.WriteAllText(file, StringPool.Text127());
          File.AppendAllText(file, DateTime.UtcNow.ToString(StringPool.Text128()) + StringPool.Text082() + message + Environment.NewLine);
        }
      } catch {}
    }
  }
}
