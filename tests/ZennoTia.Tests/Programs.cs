using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests change the process's environment and share the programs' folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoTia.Tests {
  /// <summary>
  /// The built WinForms programs, which the build copies into programs/ beside the tests.
  /// </summary>
  static class Programs {
    internal static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs");

    /// <summary>
    /// Runs a program to its end; the output holds what it wrote to both streams.
    /// </summary>
    internal static (int code, string output) Run(string exe, string arguments) {
      using (Process p = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
      }
    }

    /// <summary>
    /// Runs the program with --render and checks the preview that it writes beside itself.
    /// </summary>
    internal static void Renders(string exe, string png, Size size) {
      string path = Path.Combine(Folder, png);
      File.Delete(path);
      Assert.Equal(0, Run(exe, "--render").code);
      using (Image image = Image.FromFile(path)) Assert.Equal(size, image.Size);
    }

    /// <summary>
    /// Loads a copy of the program from this folder, emptied first, which is then the folder it
    /// runs from, and returns its form's type. A process loads a program once.
    /// </summary>
    internal static Type Load(string exe, string folder) {
      if (Directory.Exists(folder)) Directory.Delete(folder, true);
      Directory.CreateDirectory(folder);
      string copy = Path.Combine(folder, Path.GetFileName(exe));
      File.Copy(exe, copy, true);
      return Assembly.LoadFrom(copy).GetTypes().First(t => typeof(Form).IsAssignableFrom(t));
    }

    /// <summary>
    /// Opens the program's window, clicks the button with this text and returns the status text.
    /// </summary>
    internal static string Click(Type formType, string button) {
      using (Form form = (Form)Activator.CreateInstance(formType, true)) {
        form.Show();
        form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        return ((Label)formType.GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
      }
    }
  }
}
