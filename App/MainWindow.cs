/*
 * Runs a single-instance desktop receiver. Main takes a per-user named mutex; a second copy
 * signals the running one through a named event and exits. Otherwise Main builds the window from
 * embedded XAML, then either runs a screenshot or self-test mode, or starts the tray icon and the
 * WPF application. Once the window loads, Connect checks the license and starts a FrameServer,
 * PairingService and ConfigWatcher. Received frames pass through a WorkQueue that decodes them,
 * copies them to shared memory and hands only the newest one to the UI thread. The server field
 * marks the current session: callbacks compare it with the instance they captured, so work from a
 * torn-down session changes nothing, and connectGeneration does the same across awaits.
 */
namespace App{using System;using System.ComponentModel;using System.Diagnostics;using System.IO;using System.Net.Sockets;using System.Reflection;using System.Security.Principal;using System.Threading;using System.Windows;using System.Windows.Controls;using System.Windows.Markup;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;using StringTables;public class MainWindow{private System.Windows.Forms.NotifyIcon trayIcon;private bool isExiting;bool trayHintShown;private bool openAccountOnBalloonClick;EventWaitHandle activationEvent;
Window window,previewWindow;Image previewImage;
/// <summary>
/// FindName returns null for an unknown name, which the cast passes through. An element of another
/// type makes the cast throw instead.
/// </summary>
private T Find<T>(string name)where T:FrameworkElement{
return (T)window.FindName(name);
}
/// <summary>
/// pendingFrame holds the newest decoded frame not yet shown, and presentScheduled is 1 while a
/// render callback is queued. Both are swapped with Interlocked from the decode thread, so at most
/// one dispatcher call is pending and a newer frame overwrites an older one instead of queuing
/// behind it.
/// </summary>
private bool isLocalMode;private ConfigWatcher configWatcher;FrameServer server;private PairingService pairingService;private string localModeText=StringPool.Text097();private SharedMemoryWriter sharedMemory;DispatcherTimer statusTimer;DateTime lastFrameTime=DateTime.MinValue;private WorkQueue workQueue;BitmapSource pendingFrame;private int presentScheduled;
/// <summary>
/// mirrorEnabled and averageDecodeMicros are volatile because the decode thread reads them.
/// receivedFrames is incremented on the network thread, while shownFrames is touched only on the UI
/// thread. connectGeneration is bumped by every Connect and Disconnect.
/// </summary>
private volatile bool mirrorEnabled;private volatile int averageDecodeMicros;private int remoteStatCount,remoteStatMicros,remoteStatOther;private int receivedFrames,shownFrames;private DateTime rateWindowStart=DateTime.UtcNow;private double receiveRate,displayRate;private bool licenseRefreshRunning,connecting;private int connectGeneration;
/// <summary>
/// Recomputed on each access from the local application data folder plus two fixed segments.
/// SaveSettings creates the directory and LoadSettings reads the file.
/// </summary>
private string SettingsPath{get{
return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringPool.Text000(),StringPool.Text001());
}}
/// <summary>
/// Returns 0 when a run completes or another instance was signalled, and 1 when anything throws. A
/// first argument starting with the self-test prefix skips the mutex, so a test can run beside a
/// live copy. The tray is created only after the screenshot and self-test branches, so those modes
/// run without a tray icon and their windows close normally.
/// </summary>
[STAThread]
public static int Main(string[] args){MainWindow app=null;Mutex mutex=null;try{bool selfTest=args.Length>0&&args[0].StartsWith(StringPool.Text002());
// The user's SID in the mutex name gives each user a separate instance. If the event is not there
// yet, because the first copy is still starting, the exception is swallowed and this copy still
// exits.
var name=StringPool.Text003()+WindowsIdentity.GetCurrent().User.Value;if(!selfTest){mutex=new Mutex(true,name,out var created);if(!created){try{using(var existing=EventWaitHandle.OpenExisting(name+StringPool.Text004()))existing.Set();}catch(WaitHandleCannotBeOpenedException){}return 0;}}app=new MainWindow();app.InitializeWindow();
if(args.Length>0&&args[0]==StringPool.Text005()){app.RunAccountScreenshot();return 0;}
if(args.Length>0&&args[0]==StringPool.Text002()){app.RunSelfTest();return 0;}
if(args.Length>0&&args[0]==StringPool.Text006()){app.RunScreenshot();return 0;}
app.InitializeTray();
if(args.Length>0&&args[0]==StringPool.Text007()){app.RunTrayTest();return 0;}
// The auto-reset event wakes the loop once per Set, and each wake restores the window on the
// dispatcher. The thread is a background thread so it cannot keep the process alive, and the two
// catches end the loop quietly once the handle is disposed in the finally block.
app.activationEvent=new EventWaitHandle(false,EventResetMode.AutoReset,name+StringPool.Text004());var thread=new Thread(()=>{try{while(app.activationEvent.WaitOne())app.window.Dispatcher.BeginInvoke(new Action(app.RestoreWindow));}catch(ObjectDisposedException){}catch(InvalidOperationException){}});thread.IsBackground=true;thread.Name=StringPool.Text008();thread.Start();
Application application=new Application();
// Connect waits for Loaded, so it runs on the UI thread after the window exists.
app.window.Loaded+=(s,e)=>app.Connect();
// Setting isExiting lets OnClosing allow the close during logoff instead of hiding to the tray.
application.SessionEnding+=(s,e)=>app.isExiting=true;
application.Run(app.window);return 0;}catch(Exception error){
if(args.Length>0)Console.Error.WriteLine(error);
else MessageBox.Show(StringPool.Text009()+error.Message,StringPool.Text000());
// This finally block runs on every path, including the early returns. isExiting is set first so a
// queued RestoreWindow does nothing, and the tray icon is removed so it does not linger after
// exit.
return 1;}finally{if(app!=null){app.isExiting=true;EventWaitHandle handle=app.activationEvent;if(handle!=null)handle.Dispose();app.DisposeTray();}if(mutex!=null)mutex.Dispose();}}
private void InitializeTray(){trayIcon=new System.Windows.Forms.NotifyIcon{Text=StringPool.Text010(),Visible=false};
// The icon is cloned because the using block disposes the original. DisposeTray later disposes the
// clone.
using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.Text011()))using(System.Drawing.Icon icon=new System.Drawing.Icon(stream)){
trayIcon.Icon=(System.Drawing.Icon)icon.Clone();}
System.Windows.Forms.ContextMenuStrip menu=new System.Windows.Forms.ContextMenuStrip();
menu.Items.Add(StringPool.Text012(),null,OnTrayOpen);
menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
menu.Items.Add(StringPool.Text013(),null,OnTrayExit);
trayIcon.ContextMenuStrip=menu;
// NotifyIcon events arrive through Windows Forms, so each handler marshals its work onto the WPF
// dispatcher.
trayIcon.BalloonTipClicked+=OnBalloonClicked;
trayIcon.DoubleClick+=OnTrayDoubleClick;
trayIcon.Visible=true;
// Closing and StateChanged are hooked only here, so close-to-tray and minimize-to-tray exist only
// once the tray icon does.
window.Closing+=OnClosing;
window.StateChanged+=OnStateChanged;}
private void HideToTray(){if(previewWindow!=null)previewWindow.Close();
// The hint balloon shows once per run. Clearing openAccountOnBalloonClick makes a click on it only
// restore the window.
window.ShowInTaskbar=false;window.Hide();if(trayIcon!=null&&!trayHintShown){trayHintShown=true;openAccountOnBalloonClick=false;trayIcon.ShowBalloonTip(4000,StringPool.Text014(),StringPool.Text015(),System.Windows.Forms.ToolTipIcon.Info);}}
/// <summary>
/// WindowState is set to Normal before Show, so a window restored from minimized does not trip
/// OnStateChanged and hide again.
/// </summary>
private void RestoreWindow(){if(isExiting)return;window.ShowInTaskbar=true;window.WindowState=WindowState.Normal;window.Show();window.Activate();}
/// <summary>
/// DisposeTray can be called more than once. Setting trayIcon to null is what RunTrayTest checks
/// after exit.
/// </summary>
private void DisposeTray(){if(trayIcon==null)return;trayIcon.Visible=false;if(trayIcon.ContextMenuStrip!=null)trayIcon.ContextMenuStrip.Dispose();if(trayIcon.Icon!=null)trayIcon.Icon.Dispose();trayIcon.Dispose();trayIcon=null;}
/// <summary>
/// isExiting is set before Close, so OnClosing lets the close through and OnWindowClosed then
/// disconnects.
/// </summary>
private void ExitApplication(){if(isExiting)return;isExiting=true;DisposeTray();window.Close();}
/// <summary>
/// Binds a FrameServer to port 0, reads back BoundPort, then checks that closing only hides the
/// window while the server still accepts a TCP connection. It also checks that minimizing hides the
/// window and that ExitApplication clears both server and tray. A failed check throws, and Main
/// prints it and returns 1.
/// </summary>
private void RunTrayTest(){window.Show();
FrameServer testServer=server=new FrameServer(0);testServer.Start();
int port=testServer.BoundPort;
window.Close();
if(window.IsVisible||window.ShowInTaskbar||server!=testServer||trayIcon==null||!trayIcon.Visible){throw new Exception(StringPool.Text016());}
using(new TcpClient(StringPool.Text017(),port)){}
RestoreWindow();
if(!window.IsVisible||!window.ShowInTaskbar||server!=testServer){throw new Exception(StringPool.Text018());}
window.WindowState=WindowState.Minimized;if(window.IsVisible||server!=testServer){throw new Exception(StringPool.Text019());}
RestoreWindow();
ExitApplication();
// server becomes null only if Closed reached OnWindowClosed and Disconnect.
if(server!=null||trayIcon!=null){throw new Exception(StringPool.Text020());}
Console.WriteLine(StringPool.Text021());}
/// <summary>
/// LoadSettings and ApplyLicenseState run before the SelectionChanged and mirror handlers are
/// attached, so restoring or lowering selections here does not trigger SaveSettings.
/// </summary>
private void InitializeWindow(){
using(Stream layout=Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.Text022()))window=(Window)XamlReader.Load(layout);
using(Stream iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.Text023())){
// OnLoad reads the whole bitmap before the stream is disposed.
var icon=BitmapFrame.Create(iconStream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
Find<Image>(StringPool.Text024()).Source=icon;
window.Icon=icon;}
LoadSettings();
Find<Button>(StringPool.Text025()).Click+=OnResetPairingsClicked;
Find<Button>(StringPool.Text026()).Click+=OnAccountClicked;
// The license manager may raise its change on another thread; OnLicenseStateChanged moves the work
// to the dispatcher.
LicenseManager.AddStateChangedHandler(OnLicenseStateChanged);
ApplyLicenseState();
Find<Button>(StringPool.Text027()).Click+=OnNetworkModeClicked;
Find<Button>(StringPool.Text028()).Click+=OnLocalModeClicked;
Find<Button>(StringPool.Text029()).Click+=OnConnectClicked;
foreach(string name in new[]{StringPool.Text030(),StringPool.Text031(),StringPool.Text032(),StringPool.Text033()})Find<ComboBox>(name).SelectionChanged+=OnSelectionChanged;
Find<CheckBox>(StringPool.Text034()).Checked+=OnMirrorChecked;
Find<CheckBox>(StringPool.Text034()).Unchecked+=OnMirrorUnchecked;
window.Closed+=OnWindowClosed;
// UpdateStreamSettings builds streamSettings from the restored combos. SetMode(false) paints
// network mode; since isLocalMode is already false, it does not refresh any watcher.
UpdateStreamSettings();SetMode(false);
// The external tool gets 3 s to exit with code 0, its output drained so a full pipe cannot block it.
// It is killed if still running, and any failure leaves it shown as not ready.
statusTimer=new DispatcherTimer();statusTimer.Interval=TimeSpan.FromSeconds(1);statusTimer.Tick+=OnStatusTimerTick;statusTimer.Start();bool toolReady=false;string toolPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringPool.Text035());if(File.Exists(toolPath)){try{using(var process=Process.Start(new ProcessStartInfo(toolPath,StringPool.Text036()){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){process.BeginOutputReadLine();process.BeginErrorReadLine();if(process.WaitForExit(3000))toolReady=process.ExitCode==0;else process.Kill();}}catch{}}Find<TextBlock>(StringPool.Text037()).Text=toolReady?StringPool.Text039():StringPool.Text038();Find<Button>(StringPool.Text040()).IsEnabled=true;Find<Button>(StringPool.Text040()).Click+=OnPreviewClicked;}
/// <summary>
/// The watcher is refreshed only when the mode actually flips. The two buttons swap brush pairs so
/// the chosen one is highlighted, and the address text shows a fixed host in local mode or the
/// machine's addresses otherwise.
/// </summary>
private void SetMode(bool localMode){bool changed=isLocalMode!=localMode;isLocalMode=localMode;if(changed&&configWatcher!=null)configWatcher.Refresh(localMode);Find<StackPanel>(StringPool.Text041()).Visibility=Visibility.Collapsed;Find<TextBlock>(StringPool.Text042()).Text=isLocalMode?localModeText:StringPool.Text043();
Find<Button>(StringPool.Text027()).Background=ParseBrush(isLocalMode?StringPool.Text045():StringPool.Text044());Find<Button>(StringPool.Text027()).Foreground=ParseBrush(isLocalMode?StringPool.Text047():StringPool.Text046());
Find<Button>(StringPool.Text028()).Background=ParseBrush(isLocalMode?StringPool.Text044():StringPool.Text045());Find<Button>(StringPool.Text028()).Foreground=ParseBrush(isLocalMode?StringPool.Text046():StringPool.Text047());
Find<TextBlock>(StringPool.Text048()).Text=StringPool.Text049()+(isLocalMode?StringPool.Text017():FrameServer.GetLocalAddresses())+StringPool.Text050();}
/// <summary>
/// A new converter is made on each call. A string that is not a colour makes ConvertFromString
/// throw.
/// </summary>
private Brush ParseBrush(string color){return(Brush)new BrushConverter().ConvertFromString(color);}
/// <summary>
/// async void, guarded by connecting and by an existing server. The captured generation lets the
/// run stop after an await if Disconnect or another Connect happened meanwhile. If the user is not
/// premium, the account dialog is shown and the license is checked again before giving up. The
/// finally block clears connecting on every return.
/// </summary>
private async void Connect(){
if(connecting||server!=null)return;
connecting=true;
int generation=++connectGeneration;
try{try{
await LicenseManager.RefreshLicenseAsync();
if(isExiting||generation!=connectGeneration)return;
if(!LicenseManager.Premium){var account=new AccountWindow(false);account.Owner=window;account.ShowDialog();
if(isExiting||generation!=connectGeneration)return;
if(!LicenseManager.Premium){Find<TextBlock>(StringPool.Text057()).Text=LicenseManager.LoggedIn?StringPool.Text254():StringPool.Text253();return;}}
sharedMemory=new SharedMemoryWriter();
// server is set before anything else can fail, so the catch's Disconnect disposes whatever was
// created. The shared memory writer must exist before the queue below decodes into it.
var frameServer=new FrameServer(FrameServer.DefaultPort);server=frameServer;
frameServer.Certificate=SecureStorage.GetOrCreateCertificate();
pairingService=new PairingService(null);
// Dispatcher.Invoke blocks the calling thread until the user answers. Once frameServer is no
// longer current, the && returns false without showing a prompt.
pairingService.PairingApprover=prompt=>window.Dispatcher.Invoke(()=>server==frameServer&&MessageBox.Show(window,StringPool.Text328()+prompt+StringPool.Text329(),StringPool.Text330(),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes);
frameServer.RequestHandler=pairingService.HandleRequest;
string instanceId=pairingService.InstanceId;
// The machine name is Base64-encoded from UTF-8, so it cannot contain the separator. For example,
// "PC" becomes "UEM=".
frameServer.StatusProvider=()=>StringPool.Text252()+instanceId+StringPool.Text082()+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));
frameServer.InfoProvider=GetStreamSettings;
frameServer.ExtraDelayProvider=GetAverageDecodeMicros;
frameServer.AddFrameReceived(new Action<string>(status=>window.Dispatcher.BeginInvoke(new Action(()=>{if(server==frameServer){Find<TextBlock>(StringPool.Text057()).Text=status;Logger.WriteLog(status);}}))));
// Decode time is capped at 1,000,000 µs and folded into a 0.9/0.1 moving average, with the first
// sample seeding it. For example, an average of 10000 and a new 20000 gives 11000. The callback
// clears presentScheduled before taking the frame, so a frame arriving in between schedules a
// fresh call instead of being lost. Decode errors are reported on the UI thread and not rethrown,
// so the queue keeps running.
var queue=workQueue=new WorkQueue((bytes,rotation)=>{try{long start=Stopwatch.GetTimestamp();var frame=ImageDecoder.DecodeFrame(bytes,rotation,targetWidth,mirrorEnabled);ImageDecoder.CopyToSharedMemory(frame,sharedMemory);int micros=(int)Math.Min(1000000L,(Stopwatch.GetTimestamp()-start)*1000000L/Stopwatch.Frequency);averageDecodeMicros=averageDecodeMicros==0?micros:(int)(averageDecodeMicros*0.9+micros*0.1);Interlocked.Exchange(ref pendingFrame,frame);if(Interlocked.Exchange(ref presentScheduled,1)==0)window.Dispatcher.BeginInvoke(DispatcherPriority.Render,new Action(()=>{Interlocked.Exchange(ref presentScheduled,0);var latest=Interlocked.Exchange(ref pendingFrame,null);if(server==frameServer&&latest!=null)ShowFrame(latest);}));}catch(Exception frameError){window.Dispatcher.BeginInvoke(new Action(()=>{if(server==frameServer){Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text331()+frameError.Message;Logger.WriteLog(StringPool.Text332()+frameError.GetType().Name+StringPool.Text082()+frameError.Message);}}));}});
frameServer.AddFrameReceived(new Action<int,int,int,int>(OnRemoteStats));
// Counters are zeroed before Start so the first rate window holds only this session's frames.
receivedFrames=shownFrames=remoteStatCount=averageDecodeMicros=0;rateWindowStart=DateTime.UtcNow;
// The network callback only counts and enqueues raw bytes; decoding happens on the queue.
frameServer.AddFrameReceived(new Action<byte[],int>((bytes,rotation)=>{Interlocked.Increment(ref receivedFrames);queue.Enqueue(bytes,rotation);}));
// Start comes after every handler is attached, so no frame arrives without handlers.
frameServer.Start();pairingService.Start();
configWatcher=new ConfigWatcher(AppDomain.CurrentDomain.BaseDirectory,text=>window.Dispatcher.BeginInvoke(new Action(()=>{if(server!=frameServer)return;localModeText=text;if(isLocalMode)Find<TextBlock>(StringPool.Text042()).Text=text;})));
// Applied closes the current client, but only while this session is current. Refresh applies the
// current mode once before the timer starts polling.
configWatcher.Applied=()=>{if(server==frameServer)frameServer.CloseClient();};configWatcher.Refresh(isLocalMode);configWatcher.StartTimer();
Find<TextBox>(StringPool.Text053()).Text=frameServer.ServerId;
// Disconnect also bumps the generation, and the error message is shown after it so its reset text
// does not overwrite it.
Find<Button>(StringPool.Text029()).Content=StringPool.Text255();Find<TextBlock>(StringPool.Text055()).Text=StringPool.Text256();Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text257();}catch(Exception error){
Disconnect();
Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text258()+error.Message;}}finally{connecting=false;}}
/// <summary>
/// These providers are called from server threads and read volatile fields.
/// </summary>
private string GetStreamSettings()=>streamSettings;private int GetAverageDecodeMicros()=>averageDecodeMicros;
/// <summary>
/// Runs every second on the UI thread. LicenseId is compared with the current Unix time in
/// milliseconds, so the balloon fires when the gap is at most 86,400,000 ms (one day),
/// already-passed values included. It fires once per LicenseId value, and a click then opens the
/// account window.
/// </summary>
private async void OnStatusTimerTick(object sender,EventArgs e){if(LicenseManager.LoggedIn&&!LicenseManager.IsLifetime&&LicenseManager.LicenseId>0&&trayIcon!=null){long now=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;if(LicenseManager.LicenseId-now<=86400000L&&lastExpiryNotice!=LicenseManager.LicenseId){lastExpiryNotice=LicenseManager.LicenseId;openAccountOnBalloonClick=true;trayIcon.ShowBalloonTip(8000,StringPool.Text238(),StringPool.Text239(),System.Windows.Forms.ToolTipIcon.Info);}}
// Every tenth tick a log line is written; the frame-age field is -1 until the first frame arrives.
if(++tickCount%10==0&&server!=null){Logger.WriteLog(string.Format(StringPool.Text240(),receiveRate,displayRate,averageDecodeMicros/1000d,remoteStatMicros/1000d,lastFrameTime==DateTime.MinValue?-1:(int)(DateTime.UtcNow-lastFrameTime).TotalMilliseconds));}
if(server!=null&&!LicenseManager.Premium){Disconnect();Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text241();}
// licenseRefreshRunning stops overlapping refreshes, since this async void handler can tick again
// while awaiting. Failures are ignored, and ApplyLicenseState runs regardless.
if(tickCount%30==0&&!licenseRefreshRunning){licenseRefreshRunning=true;try{await LicenseManager.RefreshLicenseAsync();}catch{}finally{licenseRefreshRunning=false;ApplyLicenseState();}}
// Rates divide by the measured elapsed time; for example, 45 frames over 1.5 s gives 30 per
// second. receivedFrames is swapped atomically because the network thread increments it.
if(server!=null){double elapsed=(DateTime.UtcNow-rateWindowStart).TotalSeconds;if(elapsed>=1){receiveRate=Interlocked.Exchange(ref receivedFrames,0)/elapsed;displayRate=shownFrames/elapsed;shownFrames=0;rateWindowStart=DateTime.UtcNow;Find<TextBlock>(StringPool.Text242()).Text=lastFrameTime==DateTime.MinValue?StringPool.Text244():string.Format(StringPool.Text243(),receiveRate,displayRate);Find<TextBlock>(StringPool.Text245()).Text=remoteStatCount>0?string.Format(StringPool.Text247(),remoteStatCount,remoteStatMicros/1000.0,remoteStatOther):StringPool.Text246();}}
// After 2 s without a frame the placeholder returns. lastFrameTime is kept, so this repeats each
// tick until frames resume.
if(server!=null&&lastFrameTime!=DateTime.MinValue&&(DateTime.UtcNow-lastFrameTime).TotalSeconds>2){Find<Image>(StringPool.Text059()).Visibility=Visibility.Collapsed;Find<StackPanel>(StringPool.Text060()).Visibility=Visibility.Visible;Find<TextBlock>(StringPool.Text055()).Text=StringPool.Text248();Find<System.Windows.Shapes.Ellipse>(StringPool.Text051()).Fill=ParseBrush(StringPool.Text249());Find<TextBlock>(StringPool.Text061()).Text=StringPool.Text250();Find<TextBlock>(StringPool.Text063()).Text=StringPool.Text251();}}
/// <summary>
/// Each value is stored atomically on its own, so the timer may read a mix of two reports.
/// </summary>
private void OnRemoteStats(int count,int other,int micros,int unused){Interlocked.Exchange(ref remoteStatCount,count);Interlocked.Exchange(ref remoteStatOther,other);Interlocked.Exchange(ref remoteStatMicros,micros);}
/// <summary>
/// Clearing both fields lets OpenPreviewWindow create a new window and stops ShowFrame from feeding
/// the closed one.
/// </summary>
private void OnPreviewClosed(object sender,EventArgs e){previewWindow=null;previewImage=null;}
private void OnTrayOpen(object sender,EventArgs e){window.Dispatcher.BeginInvoke(new Action(RestoreWindow));}
private void OnTrayExit(object sender,EventArgs e){window.Dispatcher.BeginInvoke(new Action(ExitApplication));}
private void OnBalloonClicked(object sender,EventArgs e){window.Dispatcher.BeginInvoke(new Action(HandleBalloonClick));}
private void OnTrayDoubleClick(object sender,EventArgs e){window.Dispatcher.BeginInvoke(new Action(RestoreWindow));}
private void OnStateChanged(object sender,EventArgs e){if(!isExiting&&window.WindowState==WindowState.Minimized)HideToTray();}
/// <summary>
/// The flag is cleared before the dialog, so later clicks only restore the window.
/// </summary>
private void HandleBalloonClick(){RestoreWindow();if(openAccountOnBalloonClick){openAccountOnBalloonClick=false;var account=new AccountWindow(false);account.Owner=window;account.ShowDialog();}}
private volatile string streamSettings=StringPool.Text098();
/// <summary>
/// A close is cancelled and turned into a hide unless an exit is under way.
/// </summary>
private void OnClosing(object sender,CancelEventArgs e){if(!isExiting){e.Cancel=true;HideToTray();}}
/// <summary>
/// Disconnect disposes the running pairing service before a fresh one clears the pairings. Connect
/// then restarts, checking the license again.
/// </summary>
private void OnResetPairingsClicked(object sender,RoutedEventArgs e){if(MessageBox.Show(window,StringPool.Text099(),StringPool.Text000(),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){Disconnect();using(var pairing=new PairingService(null)){pairing.ClearPairings();}Connect();}}private void OnAccountClicked(object sender,RoutedEventArgs e){var account=new AccountWindow(false);account.Owner=window;account.ShowDialog();}
/// <summary>
/// targetWidth is read by the decode thread; UpdateStreamSettings overwrites the 1280 default.
/// </summary>
private volatile int targetWidth=1280;private void OnLicenseStateChanged(){window.Dispatcher.BeginInvoke(new Action(ApplyLicenseState));}private void OnWindowClosed(object sender,EventArgs e){if(previewWindow!=null)previewWindow.Close();Disconnect();if(statusTimer!=null)statusTimer.Stop();}
private void OnNetworkModeClicked(object sender,RoutedEventArgs e){SetMode(false);}
private void OnLocalModeClicked(object sender,RoutedEventArgs e){SetMode(true);}
private void OnConnectClicked(object sender,RoutedEventArgs e){if(server==null)Connect();else Disconnect();}
private void OnSelectionChanged(object sender,SelectionChangedEventArgs e){UpdateStreamSettings();SaveSettings();}
private void OnMirrorChecked(object sender,RoutedEventArgs e){UpdateStreamSettings();SaveSettings();}
private void OnMirrorUnchecked(object sender,RoutedEventArgs e){UpdateStreamSettings();SaveSettings();}
private void OnPreviewClicked(object sender,RoutedEventArgs e){OpenPreviewWindow();}
/// <summary>
/// The generation bump cancels any Connect still awaiting. server is nulled before disposal so late
/// callbacks see a different session and do nothing. The queue is disposed before the shared memory
/// its decoder writes to, and clearing pendingFrame makes a queued render find null. Every resource
/// is null-checked, so repeated calls only reset the UI.
/// </summary>
private void Disconnect(){connectGeneration++;
Find<System.Windows.Shapes.Ellipse>(StringPool.Text051()).Fill=ParseBrush(StringPool.Text052());
if(configWatcher!=null){configWatcher.Dispose();configWatcher=null;}
FrameServer current=server;server=null;
if(pairingService!=null){pairingService.Dispose();pairingService=null;}
if(current!=null)current.Dispose();
if(workQueue!=null){workQueue.Dispose();workQueue=null;}
Interlocked.Exchange(ref pendingFrame,null);
if(sharedMemory!=null){sharedMemory.Dispose();sharedMemory=null;}
lastFrameTime=DateTime.MinValue;
if(previewImage!=null)previewImage.Source=null;
Find<TextBox>(StringPool.Text053()).Clear();
Find<Button>(StringPool.Text029()).Content=StringPool.Text054();
Find<TextBlock>(StringPool.Text055()).Text=StringPool.Text056();
Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text058();
Find<Image>(StringPool.Text059()).Source=null;
Find<Image>(StringPool.Text059()).Visibility=Visibility.Collapsed;
Find<StackPanel>(StringPool.Text060()).Visibility=Visibility.Visible;
Find<TextBlock>(StringPool.Text061()).Text=StringPool.Text062();
Find<TextBlock>(StringPool.Text063()).Text=StringPool.Text064();}
/// <summary>
/// Only one preview exists at a time; it starts with the main image's current source.
/// </summary>
private void OpenPreviewWindow(){if(previewWindow!=null){previewWindow.Activate();return;}
previewImage=new Image{Source=Find<Image>(StringPool.Text059()).Source,Stretch=Stretch.Uniform};
previewWindow=new Window{Title=StringPool.Text065(),Width=800,Height=600,Owner=window,Background=ParseBrush(StringPool.Text066()),Content=previewImage,Icon=window.Icon};
previewWindow.Closed+=OnPreviewClosed;
previewWindow.Show();}
/// <summary>
/// Runs on the UI thread only through the render callback. It counts the frame for displayRate, and
/// stamping lastFrameTime feeds the stale-frame check.
/// </summary>
private void ShowFrame(BitmapSource frame){shownFrames++;Find<TextBlock>(StringPool.Text057()).Text=server!=null&&server.IsLoopback?StringPool.Text068():StringPool.Text067();Find<System.Windows.Shapes.Ellipse>(StringPool.Text051()).Fill=ParseBrush(StringPool.Text044());if(previewImage!=null)previewImage.Source=frame;Find<Image>(StringPool.Text059()).Source=frame;Find<Image>(StringPool.Text059()).Visibility=Visibility.Visible;Find<StackPanel>(StringPool.Text060()).Visibility=Visibility.Collapsed;Find<TextBlock>(StringPool.Text055()).Text=StringPool.Text069();Find<TextBlock>(StringPool.Text070()).Text=frame.PixelWidth+StringPool.Text071()+frame.PixelHeight+StringPool.Text072();lastFrameTime=DateTime.UtcNow;}
/// <summary>
/// Resolutions ResolutionLimits marks as oversized are disabled for non-premium users, and a
/// selected one falls back to index 1. The quality combo and mirror box are disabled and reset. Any
/// resulting selection change also saves the settings once handlers are attached.
/// </summary>
private void ApplyLicenseState(){bool premium=LicenseManager.Premium;if(server!=null&&!premium){Disconnect();Find<TextBlock>(StringPool.Text057()).Text=StringPool.Text073();}Find<TextBlock>(StringPool.Text074()).Text=premium?StringPool.Text076():StringPool.Text075();for(int i=0;i<ResolutionLimits.Widths.Length;i++)((ComboBoxItem)Find<ComboBox>(StringPool.Text030()).Items[i]).IsEnabled=premium||!ResolutionLimits.IsOversized(i);if(!premium&&ResolutionLimits.IsOversized(Find<ComboBox>(StringPool.Text030()).SelectedIndex))Find<ComboBox>(StringPool.Text030()).SelectedIndex=1;Find<ComboBox>(StringPool.Text033()).IsEnabled=premium;Find<CheckBox>(StringPool.Text034()).IsEnabled=premium;if(!premium){Find<ComboBox>(StringPool.Text033()).SelectedIndex=0;Find<CheckBox>(StringPool.Text034()).IsChecked=false;}UpdateStreamSettings();}
/// <summary>
/// Combo indices select from the ResolutionLimits arrays, and the quality combo indexes a
/// three-entry array, so its index must be 0 to 2. The settings string joins width, height, frame
/// rate, format, quality and mirror with one separator. The label keeps the resolution text before
/// '·', so "A · B" shows as "A".
/// </summary>
private void UpdateStreamSettings(){int[]widths=ResolutionLimits.Widths;int[]heights=ResolutionLimits.Heights;int[]frameRates=ResolutionLimits.FrameRates;int index=Find<ComboBox>(StringPool.Text030()).SelectedIndex;targetWidth=widths[index];mirrorEnabled=Find<CheckBox>(StringPool.Text034()).IsChecked==true;string format=Find<ComboBox>(StringPool.Text032()).SelectedIndex==0?StringPool.Text078():StringPool.Text077();string quality=new[]{StringPool.Text079(),StringPool.Text080(),StringPool.Text081()}[Find<ComboBox>(StringPool.Text033()).SelectedIndex];streamSettings=widths[index]+StringPool.Text082()+heights[index]+StringPool.Text082()+frameRates[Find<ComboBox>(StringPool.Text031()).SelectedIndex]+StringPool.Text082()+format+StringPool.Text082()+quality+StringPool.Text082()+(mirrorEnabled?StringPool.Text084():StringPool.Text083());Find<TextBlock>(StringPool.Text070()).Text=GetSelectedText(StringPool.Text030()).Split('·')[0].Trim()+StringPool.Text085()+GetSelectedText(StringPool.Text032());}
/// <summary>
/// Throws if the combo has no selection.
/// </summary>
private string GetSelectedText(string name){return((ComboBoxItem)Find<ComboBox>(name).SelectedItem).Content.ToString();}
/// <summary>
/// Lines are written in the order LoadSettings reads them, ending with the marker. The mirror line
/// comes from mirrorEnabled, which UpdateStreamSettings sets before every save.
/// </summary>
private void SaveSettings(){try{Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));File.WriteAllLines(SettingsPath,new[]{Find<ComboBox>(StringPool.Text030()).SelectedIndex.ToString(),Find<ComboBox>(StringPool.Text031()).SelectedIndex.ToString(),Find<ComboBox>(StringPool.Text032()).SelectedIndex.ToString(),Find<ComboBox>(StringPool.Text033()).SelectedIndex.ToString(),mirrorEnabled?StringPool.Text084():StringPool.Text083(),StringPool.Text086()});Find<TextBlock>(StringPool.Text087()).Text=StringPool.Text088();}catch{Find<TextBlock>(StringPool.Text087()).Text=StringPool.Text089();}}
/// <summary>
/// The settings file holds four combo indices, the mirror flag and a marker on the sixth line.
/// Without that marker the frame-rate combo (index 1) is reset to 0 rather than read. An index that
/// fails to parse or is out of range leaves its combo as it is. A file too short to read makes the
/// rest of the load stop silently.
/// </summary>
private void LoadSettings(){try{if(!File.Exists(SettingsPath))return;var lines=File.ReadAllLines(SettingsPath);int index;{var names=new[]{StringPool.Text030(),StringPool.Text031(),StringPool.Text032(),StringPool.Text033()};for(int i=0;i<4;i++){if(i==1&&(lines.Length<6||lines[5]!=StringPool.Text086())){index=0;Find<ComboBox>(names[i]).SelectedIndex=0;continue;}if(int.TryParse(lines[i],out index)&&index>=0&&index<Find<ComboBox>(names[i]).Items.Count)Find<ComboBox>(names[i]).SelectedIndex=index;}}Find<CheckBox>(StringPool.Text034()).IsChecked=lines[4]==StringPool.Text084();}catch{}}
/// <summary>
/// lastExpiryNotice remembers which LicenseId already got its notice, and tickCount drives the 10-
/// and 30-tick intervals.
/// </summary>
private long lastExpiryNotice=0;int tickCount=0;
/// <summary>
/// Renders the laid-out window at 96 DPI into a PNG beside the executable, sized from ActualWidth
/// and ActualHeight after UpdateLayout.
/// </summary>
private void RunScreenshot(){window.Show();window.UpdateLayout();var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(window);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var file=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringPool.Text090())))encoder.Save(file);window.Close();Console.WriteLine(StringPool.Text091());}
private void RunAccountScreenshot(){var account=new AccountWindow(true);account.Show();account.UpdateLayout();var bitmap=new RenderTargetBitmap((int)account.ActualWidth,(int)account.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(account);
var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var file=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringPool.Text092())))encoder.Save(file);account.Close();window.Close();
}
/// <summary>
/// The 16×16 Rgb24 test image uses a stride of 48 (16×3) over 768 bytes (48×16). After copying it
/// to shared memory, the mapping is reopened: the int at offset 0 must match a fixed value and
/// those at offsets 8 and 12 must both be 16. The test then toggles modes, checks the preview
/// shares the main image source, and saves a screenshot.
/// </summary>
private void RunSelfTest(){var pixels=new byte[768];for(int i=0;i<pixels.Length;i++)pixels[i]=(byte)(i%251);var source=BitmapSource.Create(16,16,96,96,PixelFormats.Rgb24,null,pixels,48);
using(var writer=new SharedMemoryWriter()){ImageDecoder.CopyToSharedMemory(source,writer);using(var map=System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(StringPool.Text093()))using(var view=map.CreateViewAccessor()){if(view.ReadInt32(0)!=827346243||view.ReadInt32(8)!=16||view.ReadInt32(12)!=16)throw new Exception(StringPool.Text094());}
}
if(Find<Image>(StringPool.Text059())==null)throw new Exception(StringPool.Text095());
SetMode(true);SetMode(false);window.Show();OpenPreviewWindow();
if(previewImage.Source!=Find<Image>(StringPool.Text059()).Source)throw new Exception(StringPool.Text096());
previewWindow.Close();
window.UpdateLayout();var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
bitmap.Render(window);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var file=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,StringPool.Text090())))encoder.Save(file);
window.Close();}}}
