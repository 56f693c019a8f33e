// Stand-in for the WebView2 runtime, used where that runtime cannot run (Mono on Linux). It holds only what
// src/Program.cs calls. It fetches each page over HTTP(S) and shows its URL, its <title> and its <a href> links as
// clickable links; it renders no HTML and runs no script.
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
public sealed class CoreWebView2Environment {
 public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null){if(userDataFolder!=null){Directory.CreateDirectory(userDataFolder);}return Task.FromResult(new CoreWebView2Environment());}}
public sealed class CoreWebView2Settings {public bool AreHostObjectsAllowed{get;set;}}
public enum CoreWebView2WebErrorStatus {UnexpectedError,HostNameNotResolved,CannotConnect,Timeout,HttpError}
public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {public string Uri{get;internal set;}public bool Cancel{get;set;}}
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {public bool IsSuccess{get;internal set;}public CoreWebView2WebErrorStatus WebErrorStatus{get;internal set;}}
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {internal Action Open;internal bool Deferred;
 public string Uri{get;internal set;}public CoreWebView2 NewWindow{get;set;}public bool Handled{get;set;}
 public CoreWebView2Deferral GetDeferral(){Deferred=true;return new CoreWebView2Deferral(Open);}}
public sealed class CoreWebView2Deferral {private Action done;internal CoreWebView2Deferral(Action a){done=a;}
 public void Complete(){var a=done;done=null;if(a!=null){a();}}}
public sealed class CoreWebView2 {private readonly WinForms.WebView2 view;private string source;private int loads;
 internal CoreWebView2(WinForms.WebView2 v){view=v;Settings=new CoreWebView2Settings();}
 public CoreWebView2Settings Settings{get;private set;}
 public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
 public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
 public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
 /// <summary>
 /// A cancelled navigation loads nothing. The page is fetched off the UI thread; it is shown and
 /// NavigationCompleted raised back on the UI thread, unless a later navigation has started since.
 /// </summary>
 public void Navigate(string uri){var s=new CoreWebView2NavigationStartingEventArgs{Uri=uri};if(NavigationStarting!=null){NavigationStarting(this,s);}if(s.Cancel){return;}source=uri;var n=++loads;
  Task.Run(()=>{string html=null;var status=CoreWebView2WebErrorStatus.UnexpectedError;
   try{using(var c=new WebClient{Encoding=Encoding.UTF8}){html=c.DownloadString(uri);}}
   catch(WebException x){status=x.Status==WebExceptionStatus.NameResolutionFailure?CoreWebView2WebErrorStatus.HostNameNotResolved:x.Status==WebExceptionStatus.ConnectFailure?CoreWebView2WebErrorStatus.CannotConnect:x.Status==WebExceptionStatus.Timeout?CoreWebView2WebErrorStatus.Timeout:x.Status==WebExceptionStatus.ProtocolError?CoreWebView2WebErrorStatus.HttpError:status;}
   catch(Exception){}
   view.BeginInvoke((Action)delegate{if(n!=loads){return;}view.Render(uri,html);if(NavigationCompleted!=null){NavigationCompleted(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=html!=null,WebErrorStatus=status});}});});}
 public void Reload(){if(source!=null){Navigate(source);}}
 /// <summary>
 /// The requested page opens only in a NewWindow that the handler sets, once every deferral it took is complete.
 /// </summary>
 internal void OpenWindow(string uri){var e=new CoreWebView2NewWindowRequestedEventArgs{Uri=uri};e.Open=delegate{if(e.NewWindow!=null){e.NewWindow.Navigate(uri);}};
  if(NewWindowRequested!=null){NewWindowRequested(this,e);}if(!e.Deferred){e.Open();}}
}}

namespace Microsoft.Web.WebView2.WinForms {
public class WebView2 : Control {private const RegexOptions Options=RegexOptions.IgnoreCase|RegexOptions.Singleline;
 private readonly FlowLayoutPanel page=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
 public WebView2(){Controls.Add(page);}
 public CoreWebView2 CoreWebView2{get;private set;}
 public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null){if(CoreWebView2==null){CoreWebView2=new CoreWebView2(this);}return Task.FromResult(0);}
 /// <summary>
 /// Shows the URL, then, when the page loaded, its title and its links, resolved against the URL. A link with
 /// target="_blank" asks for a new window; any other goes through Navigate.
 /// </summary>
 internal void Render(string uri,string html){page.Controls.Clear();page.Controls.Add(new Label{Text=uri,AutoSize=true,UseMnemonic=false});if(html==null){return;}
  page.Controls.Add(new Label{Text=Plain(Regex.Match(html,"<title[^>]*>(.*?)</title>",Options).Groups[1].Value),AutoSize=true,UseMnemonic=false,Font=new Font(Font.FontFamily,14)});
  foreach(Match a in Regex.Matches(html,"<a\\s([^>]*)>(.*?)</a>",Options)){var href=Regex.Match(a.Groups[1].Value,"href\\s*=\\s*[\"']?([^\"'\\s>]+)",Options);Uri target;
   if(!href.Success||!Uri.TryCreate(new Uri(uri),WebUtility.HtmlDecode(href.Groups[1].Value),out target)){continue;}
   var blank=Regex.IsMatch(a.Groups[1].Value,"target\\s*=\\s*[\"']?_blank",Options);var link=new LinkLabel{Text=Plain(a.Groups[2].Value),AutoSize=true,UseMnemonic=false};if(link.Text==""){link.Text=target.AbsoluteUri;}
   link.LinkClicked+=delegate{if(blank){CoreWebView2.OpenWindow(target.AbsoluteUri);}else{CoreWebView2.Navigate(target.AbsoluteUri);}};page.Controls.Add(link);}}
 private static string Plain(string html){return WebUtility.HtmlDecode(Regex.Replace(html,"<[^>]*>","")).Trim();}
}}
