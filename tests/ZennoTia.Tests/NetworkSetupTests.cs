using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace ZennoTia.Tests {
  public class NetworkSetupTests {
    static readonly string Exe = Path.Combine(Programs.Folder, "ZennoTia-Rede.exe");
    // A folder of its own, where ZennoTia.exe is first missing and then put beside the program.
    static readonly string Folder = Path.Combine(Programs.Folder, "rede");
    static readonly Lazy<Type> Setup = new Lazy<Type>(() => Programs.Load(Exe, Folder));

    [Fact]
    public void Render_writes_the_preview_at_the_form_size() { Programs.Renders(Exe, "network-preview.png", new Size(600, 450)); }

    // Run as root (administrator), as CI is, so that the button applies the rules itself.
    [Fact]
    public void Release_needs_ZennoTia_exe_beside_it_then_reaches_the_firewall() {
      Assert.Equal("Não foi possível configurar: Aplicativo ZennoTia não encontrado junto ao configurador.", Programs.Click(Setup.Value, "Liberar ZennoTia na rede privada"));
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZennoTia.exe"), Path.Combine(Folder, "ZennoTia.exe"), true);
      // There is no COM here, so the firewall step ends in Apply's own error text.
      string status = Programs.Click(Setup.Value, "Liberar ZennoTia na rede privada");
      Assert.StartsWith("Não foi possível configurar: ", status);
      Assert.DoesNotContain("não encontrado", status);
      Assert.Equal(1, Programs.Run(Path.Combine(Folder, "ZennoTia-Rede.exe"), "--apply-silent").code);
    }

    [Fact]
    public void Network_settings_button_explains_the_way_when_the_settings_cannot_open() {
      Assert.Equal("Abra Configurações do Windows > Rede e Internet e escolha Privada na sua rede doméstica.", Programs.Click(Setup.Value, "Abrir configurações da rede no Windows"));
    }
  }
}
