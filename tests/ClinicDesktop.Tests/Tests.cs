/*
 * Exercises the clinic desktop shell end to end. The static constructor points Program's profile
 * folder, user settings file and install folder into a fresh temp folder. It also starts a
 * loopback HTTP server that counts requests and serves one small page per path. Helpers drive the
 * WinForms UI with no user: Fill completes the next Setup dialog from a timer, Wait pumps the
 * message loop until a condition holds, and Items, Page and Click read the toolbar and the web
 * view's child controls. All tests share these static paths and this server, so they clean up
 * settings files and compare hit counts against a snapshot.
 */
using ClinicDesktop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class Tests {
 /// <summary>
 /// The GUID suffix gives each run its own folder, so its settings never collide with a real
 /// profile or an earlier run.
 /// </summary>
 static readonly string Tmp=Path.Combine(Path.GetTempPath(),"clinic-tests-"+Guid.NewGuid().ToString("N"));
 static string Url;static int Hits;
 /// <summary>
 /// The static constructor runs before any test touches Program, so every Load and Save in these
 /// tests uses the temp paths.
 /// </summary>
 static Tests(){Program.ProfileRoot=Tmp;Program.UserConfig=Path.Combine(Tmp,"settings.json");Program.Base=Path.Combine(Tmp,"install");Directory.CreateDirectory(Program.Base);
  // Every page is titled with its path and links to the admin page, an outside http host, a closed port and a popup.
  var t=new TcpListener(IPAddress.Loopback,0);t.Start();Url="http://127.0.0.1:"+((IPEndPoint)t.LocalEndpoint).Port+"/";t.Stop();var server=new HttpListener();server.Prefixes.Add(Url);server.Start();
  // The port comes from binding a TcpListener to port 0 and releasing it, and the HttpListener
  // then claims it. The serving loop runs on a background thread so it never keeps the process
  // alive, and Hits is incremented atomically because tests read it from the UI thread.
  new Thread(()=>{while(true){var c=server.GetContext();Interlocked.Increment(ref Hits);
   var b=Encoding.UTF8.GetBytes("<title>"+c.Request.Url.AbsolutePath+"</title><a href=\"admin\">Admin</a><a href=\"http://example.org/\">Out</a><a href=\"http://127.0.0.1:1/\">Down</a><a target=\"_blank\" href=\"/pop\">Pop</a>");
   c.Response.OutputStream.Write(b,0,b.Length);c.Response.Close();}}){IsBackground=true}.Start();}
 /// <summary>
 /// The JSON is built by concatenation, so arguments must not contain quotes or backslashes.
 /// </summary>
 static string Json(string app,string ctl){return "{\"AppUrl\":\""+app+"\",\"ControllerUrl\":\""+ctl+"\",\"WindowTitle\":\"T\"}";}

 // Fills the next Setup dialog that opens and presses "Save and Open".
 static void Fill(params string[] text){var t=new System.Windows.Forms.Timer{Interval=50};t.Tick+=delegate{var f=Application.OpenForms.OfType<Setup>().FirstOrDefault();if(f==null)return;t.Dispose();
  // Ticks come every 50 ms on the UI thread and only run while ShowDialog pumps messages. Ticks
  // before the dialog opens return early, and disposing the timer makes it act once. The text[i]
  // value goes into the i-th TextBox in control order.
  var boxes=f.Controls.OfType<TextBox>().ToArray();for(int i=0;i<text.Length;i++)boxes[i].Text=text[i];f.Controls.OfType<Button>().First(b=>b.Text=="Save and Open").PerformClick();};t.Start();}

 [Fact] public void VerifyConfigExitsZeroOnlyWhenBothUrlsAreValid(){
  // The per-user folder is named from the hash of the lower-cased install folder, here the one that holds ClinicDesktop.exe.
  var dir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/','\\')+Path.DirectorySeparatorChar;var id=BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Replace("-","").Substring(0,16);
  // XDG_DATA_HOME points the child process at Tmp/xdg, where it looks under
  // ClinicDesktop/<id>/settings.json. The id is the first 16 hex characters, or 8 bytes, of the
  // SHA-256 hash.
  var data=Path.Combine(Tmp,"xdg");var file=Path.Combine(data,"ClinicDesktop",id,"settings.json");Directory.CreateDirectory(Path.GetDirectoryName(file));
  // The app runs under mono in a separate process with --verify-config, and the helper returns
  // that process's exit code.
  Func<string,int> run=json=>{File.WriteAllText(file,json);var p=new ProcessStartInfo("mono","\""+dir+"ClinicDesktop.exe\" --verify-config"){UseShellExecute=false};
   p.EnvironmentVariables["XDG_DATA_HOME"]=data;p.EnvironmentVariables["HOME"]=Tmp;using(var c=Process.Start(p)){c.WaitForExit();return c.ExitCode;}};
  Assert.Equal(0,run(Json("https://clinic.example/","http://localhost:8080/")));
  // The only change from the passing case is a plain-http controller on a non-loopback host, which
  // gives exit code 2.
  Assert.Equal(2,run(Json("https://clinic.example/","http://clinic.example/")));}

 [Fact] public void SetupSavesTrimmedUrlsAndDefaultTitle(){
  // Fill is queued before ShowDialog blocks. The whitespace-only third box makes the title fall
  // back to the default.
  using(var f=new Setup(new Settings())){Fill(" https://clinic.example/ ","https://admin.example/\t"," ");
   Assert.Equal(DialogResult.OK,f.ShowDialog());Assert.Equal("https://clinic.example/",f.Value.AppUrl);Assert.Equal("https://admin.example/",f.Value.ControllerUrl);Assert.Equal("Clinic Management — Desktop",f.Value.WindowTitle);}}

 [Fact] public void ValidUrlAcceptsHttpsAndLoopbackHttpOnly(){
  foreach(var u in new[]{"https://clinic.example/x","http://localhost:5000/"})Assert.True(Settings.ValidUrl(u),u);
  foreach(var u in new[]{"http://clinic.example/","https://user:pw@clinic.example/","/relative","","ftp://clinic.example/"})Assert.False(Settings.ValidUrl(u),u);}

 [Fact] public void LoadPrefersUserFileAndRejectsMalformedJson(){
  var beside=Path.Combine(Program.Base,"desktop-settings.json");File.WriteAllText(beside,Json("https://beside.example/",""));
  try{File.Delete(Program.UserConfig);Assert.Equal("https://beside.example/",Program.Load().AppUrl);
   Program.Save(new Settings{AppUrl="https://user.example/",ControllerUrl="https://admin.example/",WindowTitle="W"});var s=Program.Load();
   Assert.Equal(new[]{"https://user.example/","https://admin.example/","W"},new[]{s.AppUrl,s.ControllerUrl,s.WindowTitle});
   // An empty user file still wins over the file beside the install, which gives an empty AppUrl,
   // while a malformed file throws.
   File.WriteAllText(Program.UserConfig,"");Assert.Equal("",Program.Load().AppUrl);
   File.WriteAllText(Program.UserConfig,"{AppUrl}");Assert.ThrowsAny<Exception>(()=>Program.Load());}
  finally{File.Delete(beside);File.Delete(Program.UserConfig);}}

 /// <summary>
 /// The test thread is the UI thread, so DoEvents keeps navigation and timers running. A timeout
 /// returns false instead of throwing.
 /// </summary>
 static bool Wait(Func<bool> done,int ms=10000){var end=DateTime.Now.AddMilliseconds(ms);while(!done()){if(DateTime.Now>end)return false;Application.DoEvents();Thread.Sleep(10);}return true;}
 static ToolStripItem[] Items(Form w){return w.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().ToArray();}
 static string Status(Form w){return Items(w).Last().Text;}
 static void Press(Form w,string text){Items(w).First(i=>i.Text==text).PerformClick();}
 // The stand-in shows the URL, then the title, then the links.
 static Control.ControlCollection View(Form w){return w.Controls.OfType<WebView2>().Single().Controls[0].Controls;}
 static string[] Page(Form w){return View(w).Cast<Control>().Select(c=>c.Text).ToArray();}
 static void Click(Form w,string text){var l=View(w).OfType<LinkLabel>().First(c=>c.Text==text);
  // LinkLabel has no public way to raise LinkClicked, so its protected handler is called by
  // reflection with the first link.
  typeof(LinkLabel).GetMethod("OnLinkClicked",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(l,new object[]{new LinkLabelLinkClickedEventArgs(l.Links[0])});}
 static ShopWindow Open(){var w=new ShopWindow(new Settings{AppUrl=Url,ControllerUrl=Url+"admin",WindowTitle="T"});w.Show();Assert.True(Wait(()=>Status(w).StartsWith("Ready — ")));return w;}

 [Fact] public void MainWindowLoadsStationAndAdminPanelAndReportsFailures(){using(var w=Open()){Assert.Equal(new[]{Url,"/"},Page(w).Take(2));
  Press(w,"Admin Panel");Assert.True(Wait(()=>Page(w)[0]==Url+"admin"));Assert.Equal("/admin",Page(w)[1]);
  // A reload is detected by the server's hit count rising past the snapshot taken just before.
  var n=Hits;Press(w,"Reload");Assert.True(Wait(()=>Hits>n));
  Click(w,"Down");Assert.True(Wait(()=>Status(w)=="Could not load: CannotConnect"));}}

 [Fact] public void GuardBlocksPlainHttpToOtherHosts(){using(var w=Open()){Click(w,"Out");Assert.Equal("Blocked unsupported URL",Status(w));
  // Expecting a 500 ms Wait to fail asserts that neither the page nor the status changes after the
  // block.
  Assert.False(Wait(()=>Page(w)[0]!=Url||Status(w)!="Blocked unsupported URL",500));}}

 [Fact] public void BlankTargetOpensOwnedPopupWithThePage(){using(var w=Open()){Click(w,"Pop");Assert.True(Wait(()=>w.OwnedForms.Length==1&&Page(w.OwnedForms[0]).Length>1));
  Assert.IsType<ShopWindow>(w.OwnedForms[0]);Assert.Equal(new[]{Url+"pop","/pop"},Page(w.OwnedForms[0]).Take(2));}}

 /// <summary>
 /// Fill is queued before the button is pressed, with the admin URL entered as the station URL. The
 /// checks then confirm the new title, the saved file and the navigation.
 /// </summary>
 [Fact] public void ToolbarSetupSavesRetitlesAndOpensStation(){using(var w=Open()){Fill(Url+"admin",Url,"Renamed");Press(w,"Organisation Setup");
  Assert.Equal("Renamed",w.Text);Assert.Equal(Url+"admin",Program.Load().AppUrl);Assert.True(Wait(()=>Page(w)[0]==Url+"admin"));}}
}
