// Stand-in for ZennoTia's native camera tools, which are not in this source: the payload carries
// this one program as ZennoTiaCameraSystem.exe, CameraCheck32.exe and CameraCheck64.exe. It does
// only what the uninstaller calls them for: --remove deletes the machine's camera registration,
// --unregister the user's camera filter registration.
using System;
using Microsoft.Win32;

static class CameraTool {
  static int Main(string[] args) {
    if (args.Length == 1 && args[0] == "--remove") Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\{FEB604CB-185C-46BC-B948-6475823B08B2}", false);
    else if (args.Length == 1 && args[0] == "--unregister") Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\{8C2D56BD-9221-4E78-A14F-BA6D49D39120}", false);
    else { Console.Error.WriteLine("Opção não suportada por este substituto: " + string.Join(" ", args)); return 1; }
    return 0;
  }
}
