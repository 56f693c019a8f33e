using ClinicDesktop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class Tests {
 static readonly string Tmp=Path.Combine(Path.GetTempPath(),"clinic-tests-"+Guid.NewGuid().ToString("N"));
 static Tests(){Program.ProfileRoot=Tmp;Program.UserConfig=Path.Combine(Tmp,"settings.json");Program.Base=Path.Combine(Tmp,"install");Directory.CreateDirectory(Program.Base);}
 static string Json(string app,string ctl){return "{\"AppUrl\":\""+app+"\",\"ControllerUrl\":\""+ctl+"\",\"WindowTitle\":\"T\"}";}

 // Fills the next Setup dialog that opens and presses "Save and Open".
 static void Fill(params string[] text){var t=new Timer{Interval=50};t.Tick+=delegate{var f=Application.OpenForms.OfType<Setup>().FirstOrDefault();if(f==null)return;t.Dispose();
  var boxes=f.Controls.OfType<TextBox>().ToArray();for(int i=0;i<text.Length;i++)boxes[i].Text=text[i];f.Controls.OfType<Button>().First(b=>b.Text=="Save and Open").PerformClick();};t.Start();}

 [Fact] public void VerifyConfigExitsZeroOnlyWhenBothUrlsAreValid(){
  // The per-user folder is named from the hash of the lower-cased install folder, here the one that holds ClinicDesktop.exe.
  var dir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/','\\')+Path.DirectorySeparatorChar;var id=BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Replace("-","").Substring(0,16);
  var data=Path.Combine(Tmp,"xdg");var file=Path.Combine(data,"ClinicDesktop",id,"settings.json");Directory.CreateDirectory(Path.GetDirectoryName(file));
  Func<string,int> run=json=>{File.WriteAllText(file,json);var p=new ProcessStartInfo("mono","\""+dir+"ClinicDesktop.exe"+"\" --verify-config"){UseShellExecute=false};
   p.EnvironmentVariables["XDG_DATA_HOME"]=data;p.EnvironmentVariables["HOME"]=Tmp;using(var c=Process.Start(p)){c.WaitForExit();return c.ExitCode;}};
  Assert.Equal(0,run(Json("https://clinic.example/","http://localhost:8080/")));
  Assert.Equal(2,run(Json("https://clinic.example/","http://clinic.example/")));}

 [Fact] public void SetupSavesTrimmedUrlsAndDefaultTitle(){
  using(var f=new Setup(new Settings())){Fill(" https://clinic.example/ ","https://admin.example/\t"," ");
   Assert.Equal(DialogResult.OK,f.ShowDialog());Assert.Equal("https://clinic.example/",f.Value.AppUrl);Assert.Equal("https://admin.example/",f.Value.ControllerUrl);Assert.Equal("Clinic Management — Desktop",f.Value.WindowTitle);}}

 [Fact] public void ValidUrlAcceptsHttpsAndLoopbackHttpOnly(){
  foreach(var u in new[]{"https://clinic.example/x","http://localhost:5000/","http://127.0.0.1/","http://[::1]/"})Assert.True(Settings.ValidUrl(u),u);
  foreach(var u in new[]{"http://clinic.example/","https://user:pw@clinic.example/","/relative","","  ",null,"ftp://clinic.example/"})Assert.False(Settings.ValidUrl(u),u);}

 [Fact] public void LoadPrefersUserFileAndRejectsMalformedJson(){
  var beside=Path.Combine(Program.Base,"desktop-settings.json");File.WriteAllText(beside,Json("https://beside.example/",""));
  try{File.Delete(Program.UserConfig);Assert.Equal("https://beside.example/",Program.Load().AppUrl);
   Program.Save(new Settings{AppUrl="https://user.example/",ControllerUrl="https://admin.example/",WindowTitle="W"});var s=Program.Load();
   Assert.Equal(new[]{"https://user.example/","https://admin.example/","W"},new[]{s.AppUrl,s.ControllerUrl,s.WindowTitle});
   File.WriteAllText(Program.UserConfig,"");Assert.Equal("",Program.Load().AppUrl);
   File.WriteAllText(Program.UserConfig,"{AppUrl}");Assert.ThrowsAny<Exception>(()=>Program.Load());}
  finally{File.Delete(beside);File.Delete(Program.UserConfig);}}
}
