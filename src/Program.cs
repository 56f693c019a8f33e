/*
 * Starts a WinForms desktop shell that hosts a WebView2 browser pointed at two configured URLs.
 * Main loads settings from a per-user profile file or from a file beside the executable. If either
 * URL fails ValidUrl, it shows the Setup dialog and saves the result before running ShopWindow.
 * ShopWindow creates a WebView2 environment under the same profile folder and checks each
 * navigation with ValidUrl. Requested new windows open as popup ShopWindows that share that
 * environment. A lone "--verify-config" argument instead exits with code 0 when both URLs are
 * valid and 2 otherwise.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ClinicDesktop {
internal static class Program {
 internal static string Base=AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// The folder name is the first 16 hex characters of a SHA-256 of the lower-cased install path, so
 /// copies installed in different folders keep separate settings and browser data.
 /// </summary>
 internal static string ProfileRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClinicDesktop",FolderId(Base));
 internal static string UserConfig=Path.Combine(ProfileRoot,"settings.json");
 private static string FolderId(string s){using(var sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToLowerInvariant()))).Replace("-","").Substring(0,16);}}
 /// <summary>
 /// The user's saved file takes precedence over desktop-settings.json in the install folder. With
 /// neither file present, the defaults have empty URLs, which fail ValidUrl and lead Main to Setup.
 /// A deserialized null also yields defaults, while malformed JSON throws to the catch in Main.
 /// </summary>
 internal static Settings Load(){string p=File.Exists(UserConfig)?UserConfig:Path.Combine(Base,"desktop-settings.json");if(!File.Exists(p)){return new Settings();}return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(p))??new Settings();}
 /// <summary>
 /// Always writes to the profile folder, never to the install-folder file, so the next Load prefers
 /// what was saved here.
 /// </summary>
 internal static void Save(Settings s){Directory.CreateDirectory(ProfileRoot);File.WriteAllText(UserConfig,new JavaScriptSerializer().Serialize(s));}
 [STAThread]static void Main(string[] args){
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  Settings cfg;try{cfg=Load();}catch(Exception){MessageBox.Show("The desktop settings file is invalid. Enter your organisation's URLs again.","Clinic Management");cfg=new Settings();}
  if(args.Length==1&&args[0]=="--verify-config"){Environment.Exit(Settings.ValidUrl(cfg.AppUrl)&&Settings.ValidUrl(cfg.ControllerUrl)?0:2);return;}
  // Cancelling or closing the dialog ends the program without saving anything.
  if(!Settings.ValidUrl(cfg.AppUrl)||!Settings.ValidUrl(cfg.ControllerUrl)){using(Setup setup=new Setup(cfg)){if(setup.ShowDialog()!=DialogResult.OK){return;}cfg=setup.Value;Save(cfg);}}
  Application.Run(new ShopWindow(cfg));
 }
}
public sealed class Settings {public string AppUrl{get;set;}public string ControllerUrl{get;set;}public string WindowTitle{get;set;}
 public Settings(){AppUrl="";ControllerUrl="";WindowTitle="Clinic Management — Desktop";}
 public static bool ValidUrl(string value){Uri uri;return Uri.TryCreate(value,UriKind.Absolute,out uri)&&String.IsNullOrEmpty(uri.UserInfo)&&((uri.Scheme=="https")||(uri.Scheme=="http"&&uri.IsLoopback));}}
internal sealed class Setup : Form {internal Settings Value;private TextBox app=new TextBox();private TextBox controller=new TextBox();private TextBox title=new TextBox();
 internal Setup(Settings s){Text="Clinic Management — Organisation Setup";ClientSize=new Size(570,285);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  Controls.Add(new Label{Text="Enter the URLs of YOUR hosted shop and access-control panel.",AutoSize=true,Location=new Point(20,18)});
  AddField("Clinic HTTPS URL",app,55,s.AppUrl);AddField("Admin Panel HTTPS URL",controller,110,s.ControllerUrl);AddField("Window title",title,165,s.WindowTitle);
  var save=new Button{Text="Save and Open",Location=new Point(330,235),Size=new Size(130,30)};var cancel=new Button{Text="Cancel",Location=new Point(470,235),Size=new Size(80,30),DialogResult=DialogResult.Cancel};
  // The trimmed text is both validated and stored, so surrounding spaces never reach the saved
  // settings.
  save.Click+=delegate{if(!Settings.ValidUrl(app.Text.Trim())||!Settings.ValidUrl(controller.Text.Trim())){MessageBox.Show("Use valid HTTPS URLs. HTTP is allowed only for localhost development. Do not include passwords in URLs.");return;}
   Value=new Settings{AppUrl=app.Text.Trim(),ControllerUrl=controller.Text.Trim(),WindowTitle=String.IsNullOrWhiteSpace(title.Text)?"Clinic Management — Desktop":title.Text.Trim()};DialogResult=DialogResult.OK;Close();};
  Controls.Add(save);Controls.Add(cancel);AcceptButton=save;CancelButton=cancel;}
 private void AddField(string label,TextBox input,int y,string value){Controls.Add(new Label{Text=label,Location=new Point(20,y),AutoSize=true});input.SetBounds(20,y+20,530,25);input.Text=value??"";Controls.Add(input);}}
internal sealed class ShopWindow : Form { private Settings config;private WebView2 web=new WebView2();private ToolStrip bar=new ToolStrip();private ToolStripLabel status=new ToolStripLabel("Starting…");private CoreWebView2Environment env;private bool popup;
 internal ShopWindow(Settings s):this(s,null,false){}
 /// <summary>
 /// When isPopup is true, Shown skips Start; OpenNewWindow instead initializes the popup with the
 /// parent's environment.
 /// </summary>
 private ShopWindow(Settings s,CoreWebView2Environment environment,bool isPopup){config=s;env=environment;popup=isPopup;Text=s.WindowTitle;Width=1280;Height=850;MinimumSize=new Size(850,600);StartPosition=FormStartPosition.CenterScreen;
  string iconPath=Path.Combine(Program.Base,"clinic.ico");if(File.Exists(iconPath)){Icon=new Icon(iconPath);}
  AddButton("Station",()=>Navigate(config.AppUrl));AddButton("Admin Panel",()=>Navigate(config.ControllerUrl));AddButton("Reload",()=>{if(web.CoreWebView2!=null){web.CoreWebView2.Reload();}});
  AddButton("Organisation Setup",()=>{using(Setup setup=new Setup(config)){if(setup.ShowDialog(this)==DialogResult.OK){config=setup.Value;Program.Save(config);Text=config.WindowTitle;Navigate(config.AppUrl);}}});
  bar.Items.Add(new ToolStripSeparator());bar.Items.Add(status);bar.Dock=DockStyle.Top;web.Dock=DockStyle.Fill;Controls.Add(web);Controls.Add(bar);
  Shown+=async delegate{if(!popup){await Start();}};
  FormClosed+=delegate{web.Dispose();};
 }
 private void AddButton(string text,Action action){ToolStripButton b=new ToolStripButton(text);b.Click+=delegate{action();};bar.Items.Add(b);}
 /// <summary>
 /// A passed-in environment is reused so popups share the parent's browser profile and data folder.
 /// Handlers are attached only after EnsureCoreWebView2Async, because CoreWebView2 is null until
 /// then.
 /// </summary>
 private async Task Initialize(){if(env==null){env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Program.ProfileRoot,"WebView2"));}await web.EnsureCoreWebView2Async(env);web.CoreWebView2.Settings.AreHostObjectsAllowed=false;web.CoreWebView2.NavigationStarting+=CheckNavigation;web.CoreWebView2.NavigationCompleted+=NavigationCompleted;web.CoreWebView2.NewWindowRequested+=OpenNewWindow;}
 private async Task Start(){try{await Initialize();Navigate(config.AppUrl);}catch(Exception e){status.Text="Desktop runtime unavailable";MessageBox.Show(this,"Microsoft Edge WebView2 Evergreen Runtime is required. Install it from Microsoft's official WebView2 website.\n\n"+e.Message,"Clinic Management Desktop");}}
 /// <summary>
 /// Does nothing before initialization finishes or when the URL fails ValidUrl, so toolbar buttons
 /// pressed early are ignored.
 /// </summary>
 private void Navigate(string url){if(web.CoreWebView2!=null&&Settings.ValidUrl(url)){web.CoreWebView2.Navigate(url);}}
 private void CheckNavigation(object sender,CoreWebView2NavigationStartingEventArgs e){Uri uri;if(Uri.TryCreate(e.Uri,UriKind.Absolute,out uri)&&uri.Scheme!="about"&&uri.Scheme!="blob"&&!Settings.ValidUrl(e.Uri)){e.Cancel=true;status.Text="Blocked unsupported URL";}}
 private void NavigationCompleted(object sender,CoreWebView2NavigationCompletedEventArgs e){status.Text=e.IsSuccess?"Ready — records in this desktop profile":"Could not load: "+e.WebErrorStatus;}
 /// <summary>
 /// The deferral keeps the request pending while the popup's WebView2 initializes, and finally
 /// completes it on both the success and failure paths. Assigning NewWindow makes the popup's
 /// control host the requested page. Setting Handled on failure stops a default browser window from
 /// opening.
 /// </summary>
 private async void OpenNewWindow(object sender,CoreWebView2NewWindowRequestedEventArgs e){CoreWebView2Deferral deferral=e.GetDeferral();ShopWindow popupWindow=null;try{try{popupWindow=new ShopWindow(config,env,true);popupWindow.Show(this);await popupWindow.Initialize();e.NewWindow=popupWindow.web.CoreWebView2;e.Handled=true;}catch(Exception ex){e.Handled=true;if(popupWindow!=null){popupWindow.Close();}MessageBox.Show(this,ex.Message,"Unable to open window");}}finally{deferral.Complete();}}
}}
