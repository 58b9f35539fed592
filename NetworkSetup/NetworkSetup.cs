/*
 * Shows a small dialog that adds two inbound Windows Firewall allow rules for ZennoTia.exe,
 * limited to the private profile and the local subnet, and reports the outcome in a status label.
 * Main picks a mode from its arguments: a silent apply that returns an exit code, rendering the
 * form to a PNG, or the interactive window, which can apply as soon as it is shown. When the
 * process is not elevated, the button relaunches the program with the runas verb and --apply, so
 * the elevated copy does the work. Apply reaches the firewall only through late-bound COM calls
 * made by reflection.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
class NetworkSetup : Form{
Label status;
static string Root { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
static bool Admin { get { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); } }
/// <summary>
/// The silent path is taken only when "--apply-silent" is the sole argument, and it returns 0 on
/// success and 1 on failure. "--render" shows the form and pumps messages once, so the controls are
/// painted before DrawToBitmap saves network-preview.png next to the executable.
/// </summary>
[STAThread] static int Main(string[] args){ Application.EnableVisualStyles(); var form=new NetworkSetup(); try{ if(args.Length==1&&args[0]=="--apply-silent") return form.Apply()?0:1; if(args.Length>0&&args[0]=="--render"){ form.Show(); Application.DoEvents(); using(var bmp=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(Root,"network-preview.png"));} return 0; } if(args.Length>0&&args[0]=="--apply")form.Shown+=delegate{form.Apply();}; Application.Run(form); }finally{form.Dispose();} return 0; }
private NetworkSetup(){
 Text="ZennoTia • Configurar rede"; Width=600; Height=450; MaximizeBox=false; FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterScreen; BackColor=ColorTranslator.FromHtml("#F3F2EC"); ForeColor=ColorTranslator.FromHtml("#18231E"); Font=new Font("Segoe UI",10); using(var i=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoTia.icon"))Icon=new Icon(i);
 // Image.FromStream needs its stream open for as long as the image lives, so the logo's stream
 // is not disposed.
 Controls.Add(new PictureBox{Left=24,Top=22,Width=64,Height=64,Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZennoTia.logo")),SizeMode=PictureBoxSizeMode.Zoom});
 Controls.Add(new Label{Left=110,Top=26,Width=420,Height=40,Text="ZennoTia",Font=new Font("Segoe UI",24,FontStyle.Bold)});
 Controls.Add(new Label{Left=110,Top=64,Width=420,Height=28,Text="Seu celular. Sua próxima webcam.",ForeColor=ColorTranslator.FromHtml("#27734C")});
 Controls.Add(new Label{Left=24,Top=118,Width=535,Height=85,Text="Celular no Wi-Fi e computador por cabo podem usar o mesmo roteador. Na sua rede doméstica confiável, escolha o perfil Privado do Windows. As regras ZennoTia permitem somente câmera e descoberta na rede local."});
 status=new Label{Left=24,Top=213,Width=535,Height=55,Text="A liberação solicita autorização de administrador. Não desativa o firewall nem muda o perfil da rede."}; Controls.Add(status);
 // An elevated process applies the rules in place. Otherwise a new elevated copy is started and
 // this window closes. If the UAC prompt is declined, Process.Start throws, and the window stays
 // open with a cancellation message.
 var release=new Button{Left=24,Top=284,Width=535,Height=42,Text="Liberar ZennoTia na rede privada",BackColor=ColorTranslator.FromHtml("#27734C"),ForeColor=Color.Black,FlatStyle=FlatStyle.Flat}; Controls.Add(release); release.Click+=delegate{ if(Admin)Apply(); else { try{Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--apply"){UseShellExecute=true,Verb="runas"});Close();}catch{status.Text="Autorização cancelada. A rede não foi alterada.";}}};
 var openSettings=new Button{Left=24,Top=339,Width=535,Height=36,Text="Abrir configurações da rede no Windows"}; Controls.Add(openSettings); openSettings.Click+=delegate{try{Process.Start("ms-settings:network");}catch{status.Text="Abra Configurações do Windows > Rede e Internet e escolha Privada na sua rede doméstica.";}};
}
/// <summary>
/// Sets a COM property by name through late binding, because the firewall objects are created from
/// ProgIDs and have no compiled type here.
/// </summary>
static void Set(object target,string name,object value){ target.GetType().InvokeMember(name,BindingFlags.SetProperty,null,target,new object[]{value}); }
/// <summary>
/// Apply always writes its outcome to the status label, even in silent mode. Its bool result
/// becomes the exit code of --apply-silent.
/// </summary>
bool Apply(){ if(!Admin){status.Text="É necessária autorização de administrador.";return false;}
 // The rules are bound to ZennoTia.exe in this program's own folder, so that file must exist before
 // any rule is touched.
 try{ string exe=Path.Combine(Root,"ZennoTia.exe"); if(!File.Exists(exe)) throw new Exception("Aplicativo ZennoTia não encontrado junto ao configurador.");
  object policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")); object rules=policy.GetType().InvokeMember("Rules",BindingFlags.GetProperty,null,policy,null);
  string[] names={"ZennoTia-LocalCamera","ZennoTia-Discovery"};
  // Each rule is removed by name before it is added, and a failed removal (for example, when the
  // rule does not exist yet) is ignored, so a rerun replaces the rules instead of duplicating
  // them. Camera uses TCP (6) on port 4175, and discovery uses UDP (17) on port 4177. Profiles 2
  // is the private profile, Direction 1 is inbound, and Action 1 is allow.
  foreach(string n in names){ try{rules.GetType().InvokeMember("Remove",BindingFlags.InvokeMethod,null,rules,new object[]{n});}catch{} object r=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule")); Set(r,"Name",n); Set(r,"Description","ZennoTia — câmera e descoberta somente na rede privada local"); Set(r,"ApplicationName",exe); Set(r,"Protocol",n=="ZennoTia-LocalCamera"?6:17); Set(r,"LocalPorts",n=="ZennoTia-LocalCamera"?"4175":"4177"); Set(r,"RemoteAddresses","LocalSubnet"); Set(r,"Profiles",2); Set(r,"Direction",1); Set(r,"Action",1); Set(r,"Enabled",true); Set(r,"Grouping","ZennoTia"); rules.GetType().InvokeMember("Add",BindingFlags.InvokeMethod,null,rules,new object[]{r}); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(r);}
  // CurrentProfileTypes is a bitmask of the active profiles. For example, 3 (domain and private)
  // still has bit 2 set, so the rules already count as effective.
  int current=Convert.ToInt32(policy.GetType().InvokeMember("CurrentProfileTypes",BindingFlags.GetProperty,null,policy,null));
  status.Text=(current&2)!=0?"ZennoTia liberado na rede privada local. Abra o app no celular.":"Regras ZennoTia criadas. Sua rede ainda precisa estar como Privada: abra as configurações abaixo, se for sua rede doméstica confiável.";
  System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rules);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);return true;
 }catch(Exception e){status.Text="Não foi possível configurar: "+e.Message;return false;}
}
}
