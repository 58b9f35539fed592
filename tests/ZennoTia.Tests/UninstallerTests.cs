/*
 * Tests the uninstaller executable in four ways: running its --verify mode as a process, rendering
 * its form, reading its embedded resources, and clicking its uninstall button after Programs.Load
 * roots it at an install folder inside the tests' own folder. The remove test lays out an install
 * from the embedded payload zip, adds registry keys, and checks removal is refused while
 * XDG_DATA_HOME points elsewhere and succeeds when it points at Data. Created keys are tracked
 * from their first missing component so cleanup deletes only what the test added.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ZennoTia.Tests {
  public class UninstallerTests {
    static readonly string Exe = Path.Combine(Programs.Folder, "ZennoTia-Desinstalar.exe");
    // LocalApplicationData while a test runs, so that the install folder lies in the tests' own folder.
    static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile");
    static readonly string Root = Path.Combine(Data, "Programs", "ZennoTia");
    /// <summary>
    /// Loaded once and shared by the tests that need the program's type.
    /// </summary>
    static readonly Lazy<Type> Installed = new Lazy<Type>(() => Programs.Load(Exe, Root));
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennoTia";
    /// <summary>
    /// Its default value is set to the camera DLL inside the install folder.
    /// </summary>
    const string FilterKey = @"Software\Classes\CLSID\{8C2D56BD-9221-4E78-A14F-BA6D49D39120}\InprocServer32";

    [Fact]
    public void Verify_passes_in_a_new_folder_under_installer_test_and_refuses_any_other() {
      // A fresh subfolder under installer-test, which verify accepts.
      string dir = Path.Combine(Programs.Folder, "installer-test", Guid.NewGuid().ToString("N"));
      try {
        var run = Programs.Run(Exe, "--verify \"" + dir + "\"");
        Assert.Equal(0, run.code);
        Assert.Contains("PASS ZennoTia installer payload, extraction boundaries and file hashes", run.output);
        Assert.Contains("PASS unchanged locked DLL preserved; changed locked DLL rejected before writes", run.output);
        // The sibling installer-test2 shares the prefix but is still refused with exit code 1.
        var refused = Programs.Run(Exe, "--verify \"" + Path.Combine(Programs.Folder, "installer-test2") + "\"");
        Assert.Equal(1, refused.code);
        Assert.Contains("Pasta de teste inválida", refused.output);
      } finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void Render_writes_the_preview_at_the_form_size() { Programs.Renders(Exe, "installer-preview.png", new Size(650, 560)); }

    [Fact]
    public void License_link_reads_both_texts_from_the_program() {
      // Both embedded texts must mention the product name.
      foreach (string name in new[] { "ZennoTia.license", "ZennoTia.privacy" })
        using (StreamReader reader = new StreamReader(Installed.Value.Assembly.GetManifestResourceStream(name)))
          Assert.Contains("ZennoTia", reader.ReadToEnd());
    }

    [Fact]
    public void Remove_clears_the_install_it_runs_from_and_refuses_anywhere_else() {
      Type setup = Installed.Value;
      // The keys that the test adds, from the first one that the profile lacks.
      string[] added = { FirstMissingKey(UninstallKey), FirstMissingKey(FilterKey) };
      // Null means the whole path already existed; the test stops rather than later delete keys it
      // did not create.
      Assert.DoesNotContain(null, added);
      string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
      try {
        using (ZipArchive zip = new ZipArchive(setup.Assembly.GetManifestResourceStream("ZennoTia.payload")))
          foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0)) {
            // The leading ZennoTia/ is cut, so ZennoTia/dist/a.dll lands at Root/dist/a.dll.
            string path = Path.Combine(Root, entry.FullName.Substring("ZennoTia/".Length));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            entry.ExtractToFile(path, true);
          }
        string marker = Path.Combine(Root, "zennotia-install.marker");
        File.WriteAllText(marker, "ZennoTia 0.3.15");
        // Read before removal to check afterwards that each listed file is gone.
        string[] listed = File.ReadAllLines(Path.Combine(Root, "installed-files.txt"));
        Registry.CurrentUser.CreateSubKey(UninstallKey).Dispose();
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FilterKey)) key.SetValue("", Path.Combine(Root, "dist", "ZennoTiaCamera64.dll"));

        // With the data folder elsewhere, Root is not recognised as the install, and the marker
        // survives.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Data, "elsewhere"));
        Assert.Equal("Não foi possível concluir: Instalação ZennoTia não identificada.", Programs.Click(setup, "Desinstalar ZennoTia"));
        Assert.True(File.Exists(marker));

        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Assert.Equal("ZennoTia removido. Dados de conta e pareamento preservados.", Programs.Click(setup, "Desinstalar ZennoTia"));
        Assert.All(listed, file => Assert.False(File.Exists(Path.Combine(Root, file)), file));
        Assert.False(File.Exists(marker));
        // The uninstaller's own assembly stays in place.
        Assert.True(File.Exists(setup.Assembly.Location));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(key);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FilterKey)) Assert.Null(key);
      } finally {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        // False keeps cleanup from throwing when the uninstaller already removed the key.
        foreach (string key in added) if (key != null) Registry.CurrentUser.DeleteSubKeyTree(key, false);
      }
    }

    /// <summary>
    /// Walks growing prefixes of the path under HKCU and returns the first one that is absent, or
    /// null when all exist. If Software\Microsoft\Windows\CurrentVersion\Uninstall exists but its
    /// ZennoTia child does not, the full path is returned, and deleting that tree later removes
    /// exactly what the test added.
    /// </summary>
    static string FirstMissingKey(string path) {
      string[] parts = path.Split('\\');
      for (int i = 1; i <= parts.Length; i++) {
        string key = string.Join("\\", parts.Take(i));
        using (RegistryKey found = Registry.CurrentUser.OpenSubKey(key)) if (found == null) return key;
      }
      return null;
    }
  }
}
