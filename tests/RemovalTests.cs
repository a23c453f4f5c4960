/*
 * Tests the removal tool against installations planted on disk and in the current user's registry.
 * Plant writes every listed file plus a marker into a folder under the temporary data folder, and
 * Reg creates registry values. Each test then calls Scan, Inspect, SafePath, RemoveFiles and
 * Finish, or drives MainForm. Removal tests call RemoveFiles before Finish on each scanned item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
namespace QTools.Remove.Tests {
 // One class, so the tests run one at a time: XDG_DATA_HOME (Mono's LocalApplicationData) points at a
 // temporary folder for each, and every registry key a test makes is deleted after it.
 public sealed class RemovalTests:IDisposable{
  const string Uninstall=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own unique folder and its own
  /// list of registry keys to delete.
  /// </summary>
  readonly string tmp=Path.Combine(Path.GetTempPath(),"qtr-"+Guid.NewGuid().ToString("N")); readonly List<string> made=new List<string>();
  public RemovalTests(){Directory.CreateDirectory(tmp); Environment.SetEnvironmentVariable("XDG_DATA_HOME",tmp);}
  /// <summary>
  /// Reversed so that later keys go first; passing false keeps an already missing key from
  /// throwing.
  /// </summary>
  public void Dispose(){foreach(var k in Enumerable.Reverse(made))Registry.CurrentUser.DeleteSubKeyTree(k,false); Directory.Delete(tmp,true);}
  static Product P(string key){return Removal.Products.Single(x=>x.Key==key);}
  /// <summary>
  /// The default marker is the key, a version and a pipe-separated tag, for example "QRadio
  /// 1.2.3|RENTANO".
  /// </summary>
  string Plant(string key,string folder=null,string marker=null){ folder=folder??Path.Combine(tmp,"Programs",key); Directory.CreateDirectory(folder);
    foreach(var f in Removal.Files)File.WriteAllText(Path.Combine(folder,f),"x"); File.WriteAllText(Path.Combine(folder,"QTools.package"),marker??key+" 1.2.3|RENTANO"); return folder;}
  /// <summary>
  /// Walks from the full path up through each parent by cutting at the last backslash, so top ends
  /// as the shallowest missing key. Deleting that key later removes everything this call made and
  /// leaves keys that already existed.
  /// </summary>
  void Reg(string path,string name,string value){ string top=null; for(var p=path;p!=null;p=p.Contains("\\")?p.Substring(0,p.LastIndexOf('\\')):null) using(var k=Registry.CurrentUser.OpenSubKey(p))if(k==null)top=p;
    if(top!=null)made.Add(top); using(var k=Registry.CurrentUser.CreateSubKey(path))k.SetValue(name,value);}
  /// <summary>
  /// Needs a Unix-like system with ln on the path.
  /// </summary>
  static void Link(string target,string link){System.Diagnostics.Process.Start("ln","-s \""+target+"\" \""+link+"\"").WaitForExit();}
  static bool Key(string path){using(var k=Registry.CurrentUser.OpenSubKey(path))return k!=null;}

  [Fact] public void StartListsPlantedInstallationAndRemoveNeedsAChoice(){ var folder=Plant("QRadio");
    using(var form=new MainForm()){ form.Show(); Application.DoEvents(); var root=form.Controls[0];
      var row=root.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
      // The first column shows a display name that differs from the key.
      Assert.True(row.Checked); Assert.Equal(new[]{"Q-Radio","1.2.3",folder},row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x=>x.Text));
      // Nothing checked: the status line asks for a choice and nothing is deleted.
      row.Checked=false; root.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(x=>x.Text=="선택한 프로그램 제거").PerformClick();
      Assert.Equal("제거할 프로그램을 선택해 주세요.",root.Controls.OfType<Label>().Last().Text); Assert.True(File.Exists(Path.Combine(folder,"Q-Radio.exe"))); } }

  [Fact] public void RemoveDeletesListedFilesOwnKeysAndEmptyFolder(){
    // The uninstall entry points at another folder, so it is not tied to this one and survives.
    // my.txt is not a listed file, so the folder is kept.
    var kept=Plant("QPlayer"); File.WriteAllText(Path.Combine(kept,"my.txt"),"mine"); Reg(@"Software\Rentano\QPlayer","InstallDir",kept); Reg(Uninstall+"QPlayer","InstallLocation",Path.Combine(tmp,"other"));
    var gone=Plant("QCapture");
    var found=Removal.Scan(); Assert.Equal(2,found.Count);
    foreach(var item in found){Removal.RemoveFiles(item); Removal.Finish(item);}
    Assert.Equal(new[]{"my.txt"},Directory.GetFiles(kept).Select(Path.GetFileName)); Assert.False(Directory.Exists(gone));
    Assert.False(Key(@"Software\Rentano\QPlayer")); Assert.True(Key(Uninstall+"QPlayer")); }

  /// <summary>
  /// A quoted path to this folder's Uninstall.exe followed by an argument ties the key to the
  /// folder.
  /// </summary>
  [Fact] public void FinishDeletesUninstallKeyNamingThisUninstallExe(){ var folder=Plant("QChanger"); Reg(Uninstall+"QChanger","UninstallString","\""+Path.Combine(folder,"Uninstall.exe")+"\" /S");
    var item=Removal.Scan().Single(); Removal.RemoveFiles(item); Removal.Finish(item); Assert.False(Key(Uninstall+"QChanger")); }

  [Fact] public void InspectRefusesWrongMarkersAndLinkedFolders(){ var p=P("QTools");
    Assert.Null(Removal.Inspect(Plant("QTools",Path.Combine(tmp,"a"),"QPlayer 1.0|RENTANO"),p));
    Assert.Null(Removal.Inspect(Plant("QTools",Path.Combine(tmp,"b"),"QTools 1.0|OTHER"),p));
    // A marker padded past a thousand characters is refused even though its name and tag match.
    Assert.Null(Removal.Inspect(Plant("QTools",Path.Combine(tmp,"c"),"QTools 1.0"+new string(' ',1100)+"|RENTANO"),p));
    // Two spaces before the version are tolerated.
    var real=Plant("QTools",Path.Combine(tmp,"d"),"QTools  7.0.1|RENTANO"); Assert.Equal("7.0.1",Removal.Inspect(real,p).Version);
    var link=Path.Combine(tmp,"link"); Link(real,link); Assert.Null(Removal.Inspect(link,p)); }

  [Fact] public void SafePathRefusesRootsRelativeSpecialAndLinkedFolders(){ var real=Plant("QRadio"); var link=Path.Combine(tmp,"link"); Link(real,link);
    Assert.True(Removal.SafePath(real));
    // Covers the root, a relative path, the data folder itself and a path reached through a
    // symbolic link.
    foreach(var bad in new[]{"/","Programs/QRadio",tmp,Path.Combine(link,"sub")})Assert.False(Removal.SafePath(bad),bad); }

  [Fact] public void ScanListsAFolderOnceWhateverNamesIt(){ var folder=Plant("QPlayer");
    // The ".." path resolves to the same folder, so both entries merge into one item with one
    // registration.
    Reg(@"Software\Rentano\QPlayer","InstallDir",Path.Combine(tmp,"Programs","..","Programs","QPlayer")); Reg(Uninstall+"QPlayer","InstallLocation",folder);
    var item=Removal.Scan().Single(); Assert.Equal(folder,item.Folder); Assert.Equal(new[]{P("QPlayer")},item.Registrations); }

  [Fact] public void PreflightRefusesWhileAListedFileIsOpenAndDeletesNothing(){ var folder=Plant("QRecorder"); var item=Removal.Scan().Single();
    // The open file makes the whole removal fail and names the file, and the next line shows that
    // no listed file was deleted.
    using(File.Open(Path.Combine(folder,"Q-Rec.exe"),FileMode.Open,FileAccess.Read,FileShare.Read))Assert.Contains("(Q-Rec.exe)",Assert.Throws<IOException>(()=>Removal.RemoveFiles(item)).Message);
    Assert.Equal(Removal.Files.Length,Directory.GetFiles(folder).Length); }
 }
}
