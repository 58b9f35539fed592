/*
 * Runs a Windows Forms setup program for the ZennoTia app and its virtual camera, which installs
 * or removes the app, or runs a test when given a command-line switch. Install first checks that
 * the system is 64-bit Windows 11 and that no camera or ZennoTia process is using the install
 * folder. It then unpacks the embedded zip payload in two passes, checks files against a SHA-256
 * manifest, and runs elevated helper programs to register the system camera and network rules.
 * Finally it creates shortcuts, an uninstall registry entry and a marker file. Remove needs that
 * marker and the install folder, and undoes those steps.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Compression;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing.Imaging;

namespace ZennoTia.Setup {
/// <summary>
/// One class holds the window, the entry point and the static install helpers, and the instance
/// methods Install and Remove read its controls and target folder.
/// </summary>
internal class Setup : Form {
    /// <summary>
    /// Folder of the running executable. The --verify switch uses it for its test area and Remove
    /// uses it as the install folder.
    /// </summary>
    static string Root { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
    /// <summary>
    /// Picks the install or removal variant of the window text, controls, click handler and
    /// --install-user switch; as written it returns true.
    /// </summary>
    static bool UninstallMode { get { return true; } }
    /// <summary>
    /// The exit code is 0 on success and 1 when any exception reaches the catch below.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        try {
            // Runs Install on a form that is never shown, so the checkboxes keep their defaults
            // and a desktop shortcut is created.
            if (args.Length == 1 && args[0] == "--install-user" && !UninstallMode) { using (Setup f = new Setup()) f.Install(); Console.WriteLine("PASS ZennoTia installation, device registration and system frame capture"); return 0; }
            // Shows the form, pumps pending messages so it paints, and saves a PNG image of the
            // window next to the executable.
            if (args.Length > 0 && args[0] == "--render") { Application.EnableVisualStyles(); using (Setup f = new Setup()) { f.Show(); Application.DoEvents(); f.PerformLayout(); using (Bitmap bmp = new Bitmap(f.Width,f.Height)) { f.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(Root,"installer-preview.png"), ImageFormat.Png); } } return 0; }
            // Tests extraction against a folder given as the second argument; if that argument is
            // missing, indexing args[1] throws and the error goes to stderr.
            if (args.Length > 0 && args[0] == "--verify") {
                string dir=Path.GetFullPath(args[1]);
                // The folder must lie strictly inside Root\installer-test;
                // Root\installer-test\run1 passes, but installer-test itself fails because a
                // trailing separator is required.
                if(!dir.StartsWith(Path.GetFullPath(Path.Combine(Root,"installer-test"))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Pasta de teste inválida");
                // The first extraction fills the folder and CheckFiles confirms the required files
                // and hashes.
                Extract(dir); CheckFiles(dir);
                string file=Path.Combine(dir,"dist","ZennoTiaCamera64.dll");
                // The DLL is held open read-only while Extract runs again; it matches the payload,
                // so SameFile skips it, no lock probe happens, and the call must succeed.
                using (FileStream locked=File.Open(file,FileMode.Open,FileAccess.Read,FileShare.Read)) { Extract(dir); CheckFiles(dir); }
                // Flipping the low bit of the first byte makes the DLL differ from the payload
                // while its length stays the same, so the full hash comparison is what detects the
                // change.
                byte[] original=File.ReadAllBytes(file); byte[] changed=(byte[])original.Clone(); changed[0]^=1; File.WriteAllBytes(file,changed);
                // The exe is changed the same way, so it is also queued for rewriting and would
                // show whether any write happened.
                string exe=Path.Combine(dir,"dist","ZennoTia.exe"); byte[] exeOriginal=File.ReadAllBytes(exe); byte[] exeChanged=(byte[])exeOriginal.Clone(); exeChanged[0]^=1; File.WriteAllBytes(exe,exeChanged);
                bool rejected=false;
                // Extract's lock probe on the changed DLL fails while this handle is open, and the
                // IOException it rethrows is what counts as rejection.
                using (FileStream locked=File.Open(file,FileMode.Open,FileAccess.Read,FileShare.Read)) { try { Extract(dir); } catch(IOException) { rejected=true; } }
                if(!rejected)throw new Exception("Changed locked camera was not rejected");
                // The exe must still hold the flipped byte, which proves no file was written
                // before the lock was found, whatever the entry order in the zip.
                if(File.ReadAllBytes(exe)[0]!=exeChanged[0])throw new Exception("Partial update occurred before lock rejection");
                // Restoring both originals must leave a folder that passes the manifest check
                // again.
                File.WriteAllBytes(exe,exeOriginal); File.WriteAllBytes(file,original); CheckFiles(dir);
                Console.WriteLine("PASS unchanged locked DLL preserved; changed locked DLL rejected before writes");
                return 0;
            }
            // Without arguments the form runs as an interactive window.
            Application.EnableVisualStyles(); Application.Run(new Setup()); return 0;
        } catch (Exception ex) { if (args.Length > 0) Console.Error.WriteLine(ex); else MessageBox.Show(ex.Message, "ZennoTia"); return 1; }
    }
    /// <summary>
    /// Per-user install folder, %LOCALAPPDATA%\Programs\ZennoTia, so file copying needs no
    /// administrator rights.
    /// </summary>
    readonly string target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ZennoTia");
    Label status; Button action; CheckBox shortcut, launch; bool installed;
    /// <summary>
    /// Reports the machine's real processor architecture even when this process runs under 32-bit
    /// emulation.
    /// </summary>
    [DllImport("kernel32.dll")] static extern void GetNativeSystemInfo(out SystemInfo info);
    /// <summary>
    /// Fields follow the Win32 SYSTEM_INFO layout in order, so the architecture code in the first
    /// field is read correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct SystemInfo { public ushort architecture; public ushort reserved; public uint page; public IntPtr min; public IntPtr max; public IntPtr mask; public uint processors; public uint type; public uint allocation; public ushort level; public ushort revision; }
    /// <summary>
    /// Builds every control with fixed pixel positions; UninstallMode decides the texts and whether
    /// the install-only checkboxes are shown.
    /// </summary>
    Setup() {
        Text = UninstallMode ? "ZennoTia • Desinstalar" : "ZennoTia • Instalação";
        Width = 650; Height = 560; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorTranslator.FromHtml("#F3F2EC"); ForeColor = ColorTranslator.FromHtml("#18231E"); Font = new Font("Segoe UI", 10);
        // Image.FromStream needs its stream open for as long as the image lives, so the logo's stream
        // is not disposed.
        PictureBox logo=new PictureBox{Left=32,Top=24,Width=72,Height=72,SizeMode=PictureBoxSizeMode.Zoom,Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoTia.logo"))};
        Controls.Add(logo);
        using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoTia.icon")) Icon=new Icon(s);
        var title=new Label{Left=120,Top=27,Width=460,Height=35,Text="ZennoTia",Font=new Font("Segoe UI",24,FontStyle.Bold)}; Controls.Add(title);
        Controls.Add(new Label{Left=122,Top=67,Width=450,Height=25,Text="Seu celular. Sua próxima webcam.",ForeColor=ColorTranslator.FromHtml("#27734C")});
        Controls.Add(new Label{Left=32,Top=125,Width=575,Height=90,Text=UninstallMode?
            "Remova o aplicativo e o registro da câmera ZennoTia deste usuário. Seus dados pessoais e autorizações serão preservados.":
            "Instale o ZennoTia e sua câmera virtual para Windows 11 de 64 bits. Conexão automática e criptografada com o Android. O Windows solicitará autorização de administrador para instalar a câmera."});
        status=new Label{Left=32,Top=225,Width=575,Height=70,Text=UninstallMode?"Feche ZennoTia e os aplicativos que usam a câmera antes de continuar.":"Instalação para sua conta do Windows.\nEncerre ZennoTia pela bandeja, Câmera do Windows e os aplicativos que usam câmera antes de atualizar."}; Controls.Add(status);
        LinkLabel license=new LinkLabel{Left=32,Top=285,Width=575,Height=24,Text="Ler licença e dados de privacidade",LinkColor=ColorTranslator.FromHtml("#27734C")}; Controls.Add(license);
        // Opens a modal window with the license and privacy texts joined, each followed by a blank
        // line; the window is disposed when the dialog closes.
        license.LinkClicked+=delegate {
            Form readonlyForm=new Form{Text="ZennoTia • Licença e privacidade",Width=680,Height=620,StartPosition=FormStartPosition.CenterParent,Icon=Icon};
            string text="";
            foreach(string r in new[]{"ZennoTia.license","ZennoTia.privacy"}){using(Stream rs=Assembly.GetExecutingAssembly().GetManifestResourceStream(r))using(StreamReader sr=new StreamReader(rs))text+=sr.ReadToEnd()+"\r\n\r\n";}
            readonlyForm.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=text,BackColor=ColorTranslator.FromHtml("#F3F2EC"),ForeColor=ColorTranslator.FromHtml("#18231E"),Font=new Font("Segoe UI",10)});
            using(readonlyForm)readonlyForm.ShowDialog(this);
        };
        shortcut=new CheckBox{Left=32,Top=342,Width=575,Text="Criar atalho ZennoTia na área de trabalho",Checked=true,Visible=!UninstallMode}; launch=new CheckBox{Left=32,Top=376,Width=575,Text="Abrir ZennoTia ao concluir",Checked=true,Visible=!UninstallMode}; Controls.Add(shortcut); Controls.Add(launch);
        action=new Button{Left=32,Top=425,Width=575,Height=48,Text=UninstallMode?"Desinstalar ZennoTia":"Instalar ZennoTia",BackColor=ColorTranslator.FromHtml("#27734C"),ForeColor=ColorTranslator.FromHtml("#F3F2EC"),FlatStyle=FlatStyle.Flat}; Controls.Add(action);
        // In install mode the action button stays disabled until the license box is ticked, and
        // unticking it disables the button again.
        if(!UninstallMode){ var terms=new CheckBox{Left=32,Top=310,Width=575,Text="Aceito a licença de uso ZennoTia incluída no pacote"}; Controls.Add(terms); action.Enabled=false; terms.CheckedChanged+=delegate{action.Enabled=terms.Checked;}; }
        // The button is disabled during work and re-enabled in finally whether the work succeeds
        // or fails, and any error is shown in the status label instead of closing the window.
        action.Click += delegate {
            try {
                action.Enabled=false;
                // Removal changes the status and button text but stays in the window; a later
                // click runs Remove again.
                if(UninstallMode){Remove();status.Text="ZennoTia removido. Dados de conta e pareamento preservados.";action.Text="Concluído";return;}
                // After a successful install the same button closes the window, because installed
                // is set only after Install returns.
                if(installed){Close();return;}
                Install(); installed=true; status.Text="ZennoTia instalado e regras de rede configuradas. Use uma rede doméstica Privada no Windows. Abra o APK no celular e autorize o pareamento."; action.Text="Concluir";
                // The app starts only when the launch box is ticked and Install completed without
                // throwing.
                if(launch.Checked)Process.Start(Path.Combine(target,"dist","ZennoTia.exe"));
            } catch(Exception ex){ status.Text="Não foi possível concluir: "+ex.Message; }
            finally{ action.Enabled=true; }
        };
    }
    /// <summary>
    /// Maps a zip entry to a path under destination, for example "ZennoTia/dist/ZennoTia.exe"
    /// becomes destination\dist\ZennoTia.exe.
    /// </summary>
    static string EntryPath(string destination, ZipArchiveEntry entry) {
        // Every package entry must sit under the ZennoTia/ folder; anything else rejects the whole
        // package.
        if(!entry.FullName.StartsWith("ZennoTia/",StringComparison.Ordinal))throw new Exception("Pacote inválido");
        // Nine characters is the length of the "ZennoTia/" prefix checked above.
        string relative=entry.FullName.Substring(9);
        string path=Path.GetFullPath(Path.Combine(destination,relative.Replace('/',Path.DirectorySeparatorChar)));
        // The folder entry "ZennoTia/" has an empty relative path and resolves to destination
        // itself, so it is exempt; "ZennoTia/../x" resolves outside the folder and is rejected.
        if(relative.Length>0 && !path.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Caminho inválido");
        return path;
    }
    /// <summary>
    /// Returns true only when the file on disk has the entry's size and SHA-256 hash, and the cheap
    /// length test avoids hashing files that differ in size.
    /// </summary>
    static bool SameFile(string path, ZipArchiveEntry entry) {
        if(!File.Exists(path)||new FileInfo(path).Length!=entry.Length)return false;
        // One SHA256 instance hashes both streams in turn, and the hashes are compared as
        // hyphenated hex strings.
        using (SHA256 sha=SHA256.Create()) using (FileStream f=File.OpenRead(path)) using (Stream s=entry.Open()) return BitConverter.ToString(sha.ComputeHash(f))==BitConverter.ToString(sha.ComputeHash(s));
    }
    /// <summary>
    /// Works in two passes so a failure stops the update before anything is written: the first pass
    /// checks every path and lock, and the second pass writes.
    /// </summary>
    static void Extract(string destination) {
        using (Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoTia.payload")) using (ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Read)) {
            var updates=new List<ZipArchiveEntry>();
            // Every entry goes through EntryPath, so one bad path rejects the package even when it
            // would have been skipped.
            foreach(ZipArchiveEntry entry in zip.Entries){
                string path=EntryPath(destination,entry);
                // Skips folder entries, which have an empty Name, the root folder entry, and files
                // already identical to the payload, so locked but unchanged files do not block an
                // update.
                if(entry.Name.Length==0 || entry.FullName=="ZennoTia/" || SameFile(path,entry))continue;
                if(File.Exists(path)) {
                    // Opening with read-write access and FileShare.None fails if any other handle
                    // is open; the handle is closed at once, and an error reports only the first
                    // locked file.
                    try { using (File.Open(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) { } }
                    catch(IOException) { throw new IOException("Um aplicativo mantém "+Path.GetFileName(path)+" em uso. Feche os aplicativos que usam ZennoTia e tente novamente. Nenhum arquivo do pacote foi substituído."); }
                }
                // Only entries that are new or changed are written in the second pass.
                updates.Add(entry);
            }
            // The destination is created only after every check has passed.
            Directory.CreateDirectory(destination);
            // Parent folders are created as needed, and File.Create replaces an existing file's
            // contents.
            foreach(ZipArchiveEntry entry in updates){ string path=EntryPath(destination,entry); Directory.CreateDirectory(Path.GetDirectoryName(path)); using(Stream s=entry.Open()) using(Stream o=File.Create(path)) s.CopyTo(o); }
        }
    }
    /// <summary>
    /// Runs after extraction: the listed files must exist, then each manifest line's file must
    /// match its hash; the manifest file itself must also be present.
    /// </summary>
    static void CheckFiles(string dir) {
        // Only these files are required; other payload files are checked only if integrity.sha256
        // lists them.
        string[] required={"dist/ZennoTia.exe","dist/ZennoTiaCamera32.dll","dist/ZennoTiaCamera64.dll","dist/ZennoTiaMediaSource64.dll","dist/ZennoTiaCameraSystem.exe","dist/ZennoTia-Android.apk","android/allow-wifi.ps1"};
        foreach(string f in required)if(!File.Exists(Path.Combine(dir,f)))throw new Exception("Arquivo ausente: "+f);
        // Each manifest line is 64 lowercase hex digits, two spaces, then a path relative to dir,
        // for example "<64 hex>  dist/ZennoTia.exe". Any other layout is rejected.
        foreach(string line in File.ReadAllLines(Path.Combine(dir,"integrity.sha256"))){
            // An empty or short line gives a position other than 64 and fails the check.
            int sep=line.IndexOf("  ");
            if(sep!=64)throw new Exception("Manifesto inválido");
            string r=line.Substring(sep+2),p=Path.GetFullPath(Path.Combine(dir,r));
            // Manifest paths that resolve outside dir, through ".." for example, are rejected
            // before any file is opened.
            if(!p.StartsWith(Path.GetFullPath(dir)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Caminho de integridade inválido");
            using(SHA256 h=SHA256.Create())using(FileStream f=File.OpenRead(p)){
                // The hash becomes 64 lowercase hex digits, so a manifest line with uppercase
                // digits never matches.
                string hash=BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();
                if(hash!=line.Substring(0,64))throw new Exception("Arquivo ZennoTia inválido: "+r);
            }
        }
        Console.WriteLine("PASS ZennoTia installer payload, extraction boundaries and file hashes");
    }
    /// <summary>
    /// Starts a helper hidden and without the shell, in the helper's own folder, and returns only
    /// when it exits with code 0.
    /// </summary>
    static void Run(string exe,string arguments) {
        // Both pipes are read while the helper runs, so a full pipe cannot block it. A helper that
        // runs past 30 s is killed and reported as failed. Exit code 2 gets its own message; any
        // other nonzero code reports the helper's stderr.
        using(Process p=Process.Start(new ProcessStartInfo(exe,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(exe)})){ p.BeginOutputReadLine(); var err=p.StandardError.ReadToEndAsync(); if(!p.WaitForExit(30000)){p.Kill();throw new Exception("O Windows não concluiu a operação da câmera. Feche os aplicativos que a utilizam e tente novamente.");} if(p.ExitCode==2)throw new Exception("O Windows não conseguiu iniciar o vídeo da ZennoTia (0xC00D3704). Feche o aplicativo Câmera e outros programas que usam vídeo e clique em Instalar novamente. O dispositivo foi registrado, mas a captura ainda precisa ser verificada."); if(p.ExitCode!=0)throw new Exception("Não foi possível configurar a câmera ZennoTia: "+err.Result.Trim()); }
    }
    /// <summary>
    /// Runs first in Install, so an unsupported system stops the install before any file changes.
    /// </summary>
    static void RequireSupportedWindows() {
        SystemInfo info; GetNativeSystemInfo(out info);
        RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"); int build;
        // Architecture value 9 is the Windows code for x64, and build 22000 is the first Windows
        // 11 build. A missing key, a non-numeric build number or an older build all give the same
        // error.
        using(k){ if(info.architecture!=9 || k==null || !int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")),out build) || build<22000)throw new Exception("Esta câmera ZennoTia exige Windows 11 de 64 bits (Intel ou AMD). A instalação foi interrompida antes de alterar arquivos."); }
    }
    /// <summary>
    /// Registers the machine-wide camera through an elevated helper, then starts it, registers the
    /// device and tests capture, with each step run by Run.
    /// </summary>
    static void InstallSystemCamera(string dir) {
        string utility=Path.Combine(dir,"dist","ZennoTiaCameraSystem.exe"), source;
        // The media source DLL's hash names the folder the helper is expected to register it
        // under, and the wait loop below looks for it.
        using(SHA256 h=SHA256.Create()) using(FileStream f=File.OpenRead(Path.Combine(dir,"dist","ZennoTiaMediaSource64.dll"))) source=BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();
        // The "runas" verb asks Windows for administrator rights, and this verb needs
        // UseShellExecute.
        Process elevated=Process.Start(new ProcessStartInfo(utility,"--install-machine-and-name"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(utility)});
        using(elevated){
            bool started=false; var timer=Stopwatch.StartNew();
            // Polls every 200 ms for up to 25 s while the elevated helper runs; DoEvents keeps the
            // window responsive during the wait.
            while(timer.ElapsedMilliseconds<25000 && !elevated.HasExited){
                string value="";
                using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\{FEB604CB-185C-46BC-B948-6475823B08B2}\InprocServer32"))
                    if(key!=null)value=Convert.ToString(key.GetValue(""));
                // When the registered COM path ends in \<hash>\ZennoTiaMediaSource64.dll, this
                // build's media source is in place, so the camera is started without waiting for
                // the helper to exit.
                if(value.EndsWith("\\"+source+"\\ZennoTiaMediaSource64.dll",StringComparison.OrdinalIgnoreCase)){Run(utility,"--start");started=true;break;}
                Thread.Sleep(200);Application.DoEvents();
            }
            // The elevated helper then gets up to 35 s more and must exit with code 0, whether or
            // not the start above ran.
            if(!elevated.WaitForExit(35000)||elevated.ExitCode!=0)throw new Exception("A instalação da câmera do Windows não foi concluída. Autorize a solicitação de administrador e tente novamente.");
            // If the registration was not seen during polling, the camera is started only after
            // the helper succeeded.
            if(!started)Run(utility,"--start");
        }
        Run(utility,"--pnp");
        Run(utility,"--capture");
    }
    /// <summary>
    /// Sets a property by late binding, so COM objects can be used without a type library
    /// reference.
    /// </summary>
    static void Set(object obj,string name,object value){ obj.GetType().InvokeMember(name,BindingFlags.SetProperty,null,obj,new object[]{value}); }
    /// <summary>
    /// Creates a .lnk shortcut through the WScript.Shell COM object, using the first icon in the
    /// icon file, then releases both COM objects.
    /// </summary>
    static void Link(string file,string exe,string args,string icon) { Type t=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(t); object s=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file}); Set(s,"TargetPath",exe); Set(s,"Arguments",args); Set(s,"WorkingDirectory",Path.GetDirectoryName(exe)); Set(s,"IconLocation",icon+",0"); s.GetType().InvokeMember("Save",BindingFlags.InvokeMethod,null,s,null); Marshal.FinalReleaseComObject(s); Marshal.FinalReleaseComObject(shell); }
    /// <summary>
    /// Checks come first, so a rejected attempt changes no files. The marker is written last, so
    /// Remove only recognises an install that finished.
    /// </summary>
    void Install() {
        RequireSupportedWindows();
        // Any running Windows Camera process stops the install; the process object is disposed
        // before the exception leaves.
        foreach(Process q in Process.GetProcessesByName("WindowsCamera"))using(q)throw new Exception("Feche o aplicativo Câmera do Windows antes de atualizar o ZennoTia e clique em Instalar novamente. Nenhum arquivo foi atualizado nesta tentativa.");
        // Only ZennoTia processes running from the install folder block the update. If a process's
        // module path can't be read, it is treated as blocking too.
        foreach(Process old in Process.GetProcessesByName("ZennoTia"))using(old){try{if(old.MainModule.FileName.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Escolha Encerrar ZennoTia na bandeja antes de atualizar.");}catch(Win32Exception){throw new Exception("Escolha Encerrar ZennoTia na bandeja antes de atualizar.");}}
        // DoEvents repaints the status label before the long, blocking steps below.
        status.Text="Instalando ZennoTia e configurando a câmera do Windows…"; Application.DoEvents();
        // The system camera is registered only after the extracted files pass the manifest check.
        Extract(target);CheckFiles(target);InstallSystemCamera(target);
        string net=Path.Combine(target,"dist","ZennoTia-Rede.exe");
        // The network helper also runs elevated and must exit with code 0 within 30 s.
        using(Process p=Process.Start(new ProcessStartInfo(net,"--apply-silent"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden})){ if(!p.WaitForExit(30000)||p.ExitCode!=0)throw new Exception("A câmera foi instalada, mas a rede não foi liberada. Autorize a configuração de rede ou abra Configurar rede ZennoTia no menu Iniciar."); }
        // Runs both CameraCheck helpers to unregister, and a failure of either stops the install.
        foreach(string b in new[]{"64","32"})Run(Path.Combine(target,"dist","CameraCheck"+b+".exe"),"--unregister");
        string exe=Path.Combine(target,"dist","ZennoTia.exe"),uninstall=Path.Combine(target,"ZennoTia-Desinstalar.exe"),pasta=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"ZennoTia");
        // The Start menu shortcuts all use the main executable's icon, including the uninstall and
        // network shortcuts.
        Directory.CreateDirectory(pasta); Link(Path.Combine(pasta,"ZennoTia.lnk"),exe,"",exe); Link(Path.Combine(pasta,"Desinstalar ZennoTia.lnk"),uninstall,"",exe); Link(Path.Combine(pasta,"Configurar rede ZennoTia.lnk"),net,"",exe);
        if(shortcut.Checked)Link(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ZennoTia.lnk"),exe,"",exe);
        // A per-user Add/Remove Programs entry; NoModify and NoRepair leave only the uninstall
        // action.
        using(RegistryKey k=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennoTia")){ k.SetValue("DisplayName","ZennoTia"); k.SetValue("DisplayVersion","0.3.15"); k.SetValue("Publisher","ZennoTia"); k.SetValue("InstallLocation",target); k.SetValue("DisplayIcon",exe+",0"); k.SetValue("UninstallString","\""+uninstall+"\""); k.SetValue("NoModify",1,RegistryValueKind.DWord); k.SetValue("NoRepair",1,RegistryValueKind.DWord); }
        // Remove refuses to run unless this marker exists.
        File.WriteAllText(Path.Combine(target,"zennotia-install.marker"),"ZennoTia 0.3.15");
    }
    /// <summary>
    /// Only runs from the install folder itself, with the marker present. Files not listed in
    /// installed-files.txt, such as user data, stay in place.
    /// </summary>
    void Remove() {
        string root=Path.GetFullPath(target);
        // Root is the running executable's folder, so an uninstaller copy started from anywhere
        // else is refused.
        if(!Root.Equals(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(Root,"zennotia-install.marker")))throw new Exception("Instalação ZennoTia não identificada.");
        string utility=Path.Combine(Root,"dist","ZennoTiaCameraSystem.exe");
        if(File.Exists(utility))Run(utility,"--remove");
        // A 64-bit system checks both registry views and a 32-bit one only the 32-bit view; a view
        // is unregistered only if its camera COM path points into Root.
        foreach(string b in Environment.Is64BitOperatingSystem?new[]{"64","32"}:new[]{"32"}) using(RegistryKey user=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,b=="64"?RegistryView.Registry64:RegistryView.Registry32))
        using(RegistryKey clsid=user.OpenSubKey(@"Software\Classes\CLSID\{8C2D56BD-9221-4E78-A14F-BA6D49D39120}\InprocServer32"))
        if(clsid!=null&&Convert.ToString(clsid.GetValue("")).StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))Run(Path.Combine(Root,"dist","CameraCheck"+b+".exe"),"--unregister");
        string pasta=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"ZennoTia");
        foreach(string name in new[]{"ZennoTia.lnk","Desinstalar ZennoTia.lnk","Configurar rede ZennoTia.lnk"}){string path=Path.Combine(pasta,name);if(File.Exists(path))File.Delete(path);}
        string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ZennoTia.lnk");if(File.Exists(desktop))File.Delete(desktop);
        // Passing false means a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennoTia",false);
        string list=Path.Combine(Root,"installed-files.txt");
        // Listed paths that resolve outside Root are skipped, as is the running uninstaller, which
        // cannot delete itself.
        if(File.Exists(list))foreach(string rel in File.ReadAllLines(list)){string path=Path.GetFullPath(Path.Combine(Root,rel));if(path.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&path!=Assembly.GetExecutingAssembly().Location&&File.Exists(path))File.Delete(path);}
        // The marker is deleted last, so a run that fails earlier can be repeated.
        File.Delete(Path.Combine(Root,"zennotia-install.marker"));
    }
}
}
