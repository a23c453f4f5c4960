/*
 * Finds per-user installations of a fixed list of products, shows them as a checklist and removes
 * the ones the user picks. Scan builds candidate folders from a default path and two current-user
 * registry values. Inspect accepts a folder only if SafePath passes and the folder holds a small
 * marker file naming the product, and folders found by several products are merged into one
 * Installation. A removal runs Preflight and RemoveFiles on a worker thread, then Finish on the UI
 * thread clears matching registry keys and shortcuts, and CompleteFiles deletes the marker files
 * last so an interrupted run can still be found and retried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace QTools.Remove {
 /// <summary>
 /// Key names the registry subkeys, the default folder and the marker prefix; Name and Legacy are
 /// the two shortcut base names searched; Exe is only read for its file version.
 /// </summary>
 public sealed class Product{ public string Key,Name,Legacy,Exe; public Product(string key,string name,string legacy,string exe){Key=key;Name=name;Legacy=legacy;Exe=exe;} }
 /// <summary>
 /// Product is whichever product found the folder first; Registrations lists every product whose
 /// candidates resolved to this folder, and Finish clears registry entries for each of them.
 /// </summary>
 public sealed class Installation{ public string Folder,Version; public Product Product; public List<Product> Registrations=new List<Product>(); public override string ToString(){return Product.Name+"  ·  "+Version+"\r\n"+Folder;} }
 public static class Removal{
  const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
  /// <summary>
  /// Scan walks this array in order, so an earlier entry wins Installation.Product when two
  /// products share a folder.
  /// </summary>
  public static readonly Product[] Products=new Product[]{new Product("QPlayer","Q-Player","큐플레이어","Q-Player.exe"),new Product("QRadio","Q-Radio","큐라디오","Q-Radio.exe"),new Product("QRecorder","Q-Recorder","큐레코더","Q-Rec.exe"),new Product("QCapture","Q-Capture","큐캡처","Q-Capture.exe"),new Product("QChanger","Q-Changer","큐체인저","Q-Changer.exe"),new Product("QTools","Q-TOOLS","큐시리즈","Q-Tools.exe")};
  /// <summary>
  /// Each non-empty line of the embedded list is treated as a bare file name inside an install
  /// folder; SafeFile rejects any entry with a directory part.
  /// </summary>
  public static string[] Files; static Removal(){using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("files.txt")))Files=r.ReadToEnd().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);}
  /// <summary>
  /// Rejects blank, relative and UNC paths and drive roots: "C:\" trims to "C:", which has length 2
  /// and is refused, while "C:\a" has length 4 and continues.
  /// </summary>
  public static bool SafePath(string path){ if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||path.StartsWith("\\\\"))return false; try{ string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); if(full.Length<4||full.Equals(Path.GetPathRoot(full).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))return false;
    // Only exact matches are refused, so a well-known folder itself fails but a subfolder such as
    // LocalAppData\Programs\X passes.
    foreach(var f in new[]{Environment.SpecialFolder.UserProfile,Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.Personal,Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolder.ApplicationData,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.Windows}) if(full.Equals(Environment.GetFolderPath(f).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))return false;
    // Walks from the folder up to its root, and any existing level that is a junction or symbolic
    // link refuses the path; levels that do not exist are skipped.
    for(var d=new DirectoryInfo(full);d!=null;d=d.Parent) if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)return false;
    // Any exception from path normalisation or attribute reads counts as unsafe.
    return true; }catch{return false;} }
  /// <summary>
  /// The marker must exist, be at most 1024 bytes and not be a link before its text is read.
  /// </summary>
  public static Installation Inspect(string path,Product product){ if(!SafePath(path))return null; try{ var folder=Path.GetFullPath(path).TrimEnd('\\'); var pkg=Path.Combine(folder,"QTools.package"); var fi=new FileInfo(pkg); if(!fi.Exists||fi.Length>1024||(fi.Attributes&FileAttributes.ReparsePoint)!=0)return null;
    // The whole trimmed marker must read as the product key, whitespace, a version without "|" or
    // line breaks, then "|", then "RENTANO"; the version group is used when the exe has no file
    // version.
    var m=Regex.Match(File.ReadAllText(pkg).Trim(),"^"+Regex.Escape(product.Key)+@"\s+([^|\r\n]+)\s*\|\s*RENTANO$"); if(!m.Success)return null;
    // FileVersion can be null or blank, which falls back to the marker's version.
    var exe=Path.Combine(folder,product.Exe); var version=File.Exists(exe)?FileVersionInfo.GetVersionInfo(exe).FileVersion:null;
    // The greedy version group keeps trailing spaces, so a marker with "1.2.3 |" yields "1.2.3 "
    // when the exe gives no version.
    return new Installation{Folder=folder,Product=product,Version=string.IsNullOrWhiteSpace(version)?m.Groups[1].Value:version};}catch{return null;} }
  public static List<Installation> Scan(){ var result=new List<Installation>();
    foreach(var p in Products){
      var candidates=new List<string>{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs",p.Key)};
      // A missing or non-string value becomes null and is filtered out below.
      using(var k=Registry.CurrentUser.OpenSubKey(@"Software\Rentano\"+p.Key)) if(k!=null)candidates.Add(k.GetValue("InstallDir") as string);
      using(var k2=Registry.CurrentUser.OpenSubKey(UninstallKey+p.Key)) if(k2!=null)candidates.Add(k2.GetValue("InstallLocation") as string);
      // Distinct compares raw strings, so two spellings of one folder can both reach Inspect;
      // merging happens on the normalised Folder below.
      foreach(var f in candidates.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)){ var found=Inspect(f,p); if(found==null)continue;
        var existing=result.FirstOrDefault(x=>x.Folder.Equals(found.Folder,StringComparison.OrdinalIgnoreCase)); if(existing==null){result.Add(existing=found);}
        // Contains compares by reference, which works because every Product comes from the static
        // array.
        if(!existing.Registrations.Contains(p))existing.Registrations.Add(p); } }
    return result;}
  /// <summary>
  /// Returns a path even when the file is absent, and File.Delete does not throw for a missing
  /// file.
  /// </summary>
  static string SafeFile(Installation item,string name){ if(Path.GetFileName(name)!=name)throw new IOException("잘못된 파일 목록입니다."); var p=Path.Combine(item.Folder,name); if(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 파일은 제거하지 않습니다: "+name); return p;}
  /// <summary>
  /// Inspect runs again because the listed item may be stale since the last Scan.
  /// </summary>
  public static void Preflight(Installation item){ if(Inspect(item.Folder,item.Product)==null)throw new IOException("설치 폴더를 확인할 수 없습니다. 목록을 새로고침해 주세요.");
    // An exclusive open fails with IOException while another process holds the file, so a running
    // program stops the removal before anything is deleted.
    foreach(var name in Files){var p=SafeFile(item,name); if(File.Exists(p)) try{using(File.Open(p,FileMode.Open,FileAccess.Read,FileShare.None)){}}catch(IOException){throw new IOException("실행 중인 Q-TOOLS 프로그램을 종료해 주세요. ("+name+")");}}
    // Refuses when this tool's own executable lies inside the install folder.
    if(Path.GetFullPath(Application.ExecutablePath).StartsWith(item.Folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("통합삭제프로그램을 다운로드 폴더로 옮긴 뒤 실행해 주세요."); }
  /// <summary>
  /// Both marker files are skipped and Uninstall.exe goes last, so if a delete throws midway the
  /// marker still identifies the folder for a retry.
  /// </summary>
  public static void RemoveFiles(Installation item){ Preflight(item); foreach(var name in Files.Where(x=>x!="QTools.package"&&x!="installed.marker"&&x!="Uninstall.exe"))File.Delete(SafeFile(item,name)); File.Delete(SafeFile(item,"Uninstall.exe"));}
  /// <summary>
  /// Reads the shortcut target through the late-bound shell COM object and matches only targets
  /// under the folder plus a separator; any failure, including an empty target, gives false, and
  /// the COM objects are released in every case.
  /// </summary>
  static bool PointsTo(string shortcut,Installation item){ object shell=null,link=null; try{ if(!File.Exists(shortcut)||(File.GetAttributes(shortcut)&FileAttributes.ReparsePoint)!=0)return false; shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{shortcut}); var target=(string)link.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,link,null); return Path.GetFullPath(target).StartsWith(item.Folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}catch{return false;}finally{if(link!=null)Marshal.ReleaseComObject(link); if(shell!=null)Marshal.ReleaseComObject(shell);} }
  public static void Finish(Installation item){
    // A key is deleted only if its stored location normalises to this folder, or, when that value
    // is empty, if its uninstall command starts with the quoted Uninstall.exe path in this folder;
    // DeleteSubKeyTree with false tolerates a missing key.
    foreach(var p in item.Registrations){ foreach(var root in new[]{@"Software\Rentano\"+p.Key,UninstallKey+p.Key}){ using(var k=Registry.CurrentUser.OpenSubKey(root)){ if(k==null)continue; var value=k.GetValue(root.StartsWith(UninstallKey)?"InstallLocation":"InstallDir") as string; if(string.IsNullOrEmpty(value)){var us=k.GetValue("UninstallString") as string; if(us==null||!us.StartsWith("\""+item.Folder+Path.DirectorySeparatorChar+"Uninstall.exe\"",StringComparison.OrdinalIgnoreCase))continue;}
      else if(!Path.GetFullPath(value).TrimEnd('\\').Equals(item.Folder,StringComparison.OrdinalIgnoreCase))continue; }Registry.CurrentUser.DeleteSubKeyTree(root,false);}}
    // Desktop shortcuts are checked under both the current and the legacy name.
    foreach(var p in Products){ foreach(var name in new[]{p.Name,p.Legacy}){ var lnk=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),name+".lnk"); if(PointsTo(lnk,item))File.Delete(lnk);
      // Per-name Start menu folders lose only their two known shortcuts and are deleted only once
      // empty.
      var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),name); if(!SafePath(dir))continue; foreach(var f in new[]{name+".lnk","제거.lnk"}){var shortcut=Path.Combine(dir,f); if(PointsTo(shortcut,item))File.Delete(shortcut);} if(Directory.Exists(dir)&&!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);} }
    { var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Q-TOOLS"); if(SafePath(dir)&&Directory.Exists(dir)){foreach(var f in Directory.GetFiles(dir,"*.lnk"))if(PointsTo(f,item))File.Delete(f); if(!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);} }
    CompleteFiles(item);}
  /// <summary>
  /// The marker must still validate; the folder itself is removed only if nothing else remains in
  /// it, so leftover user files keep it.
  /// </summary>
  public static void CompleteFiles(Installation item){if(Inspect(item.Folder,item.Product)==null)throw new IOException("설치 정보를 다시 확인해 주세요."); File.Delete(SafeFile(item,"installed.marker")); File.Delete(SafeFile(item,"QTools.package")); if(Directory.Exists(item.Folder)&&!Directory.EnumerateFileSystemEntries(item.Folder).Any())Directory.Delete(item.Folder);} }

 public sealed class MainForm:Form{
  /// <summary>
  /// busy stays true during a removal and blocks closing the form.
  /// </summary>
  readonly ListView list=new ListView(); readonly Label status=new Label(); readonly Button remove=new Button(),refresh=new Button(); List<Installation>installs=new List<Installation>(); bool busy;
  public MainForm(){Text="Q-TOOLS 통합삭제프로그램"; ClientSize=new Size(750,510); MinimumSize=new Size(650,480);StartPosition=FormStartPosition.CenterScreen;Font=new Font("맑은 고딕",10); BackColor=Color.FromArgb(248,249,252);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(26),ColumnCount=1,RowCount=5}; root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));Controls.Add(root);
   root.Controls.Add(new Label{Text="Q-TOOLS  통합삭제",Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,22,FontStyle.Bold),ForeColor=Color.FromArgb(32,42,58)},0,0);
   root.Controls.Add(new Label{Text="현재 Windows 계정에 설치된 Q-TOOLS를 한 번에 제거합니다.\n영상·문서·이미지와 앱 설정, 제휴 바로가기는 그대로 보관합니다.",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(85,95,110)},0,1);
   list.Dock=DockStyle.Fill;list.View=View.Details;list.CheckBoxes=true;list.FullRowSelect=true;list.HideSelection=false;list.Columns.Add("프로그램",165);list.Columns.Add("버전",95);list.Columns.Add("설치 위치",390);root.Controls.Add(list,0,2);
   status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(status,0,3);
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft}; remove.Text="선택한 프로그램 제거";remove.Size=new Size(200,40);remove.FlatStyle=FlatStyle.Flat;remove.BackColor=Color.FromArgb(37,96,205);remove.ForeColor=Color.White;refresh.Text="다시 찾기";refresh.Size=new Size(110,40);buttons.Controls.Add(remove);buttons.Controls.Add(refresh);root.Controls.Add(buttons,0,4);
   refresh.Click+=(s,e)=>Reload(); remove.Click+=async(s,e)=>await Remove(); Shown+=(s,e)=>Reload(); FormClosing+=(s,e)=>{if(busy)e.Cancel=true;}; }
  /// <summary>
  /// Rebuilds the list from a fresh scan, checks every row by default and stores the Installation
  /// in Tag; the remove button is enabled only when something was found.
  /// </summary>
  void Reload(){installs=Removal.Scan(); list.Items.Clear(); foreach(var item in installs){var row=new ListViewItem(new[]{item.Product.Name,item.Version,item.Folder});row.Checked=true;row.Tag=item;list.Items.Add(row);} remove.Enabled=installs.Count>0; status.Text=installs.Count==0?"설치된 Q-TOOLS 프로그램이 없습니다.":installs.Count+"개 설치 항목을 찾았습니다. 제거할 항목을 확인해 주세요.";}
  async Task Remove(){ var items=list.CheckedItems.Cast<ListViewItem>().Select(x=>(Installation)x.Tag).ToList(); if(items.Count==0){status.Text="제거할 프로그램을 선택해 주세요.";return;}
    if(MessageBox.Show(this,string.Join("\n",items.Select(x=>x.Product.Name))+"\n\n위 프로그램을 제거하시겠습니까?\n실행 중인 앱은 먼저 종료해 주세요.","프로그램 제거 확인",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
    // The remove button is not re-enabled here; Reload in the finally block enables it only if
    // installations remain.
    busy=true;remove.Enabled=refresh.Enabled=list.Enabled=false; var errors=new List<string>(); int done=0;
    // File deletion runs on the thread pool, then Finish continues on the UI thread after the
    // await; one item's failure is recorded and the loop moves on, and done counts only items
    // where both steps succeeded.
    try{foreach(var item in items){ status.Text=item.Product.Name+" 제거 중…"; try{ await Task.Run(()=>Removal.RemoveFiles(item)); Removal.Finish(item); done++; }catch(Exception ex){errors.Add(item.Product.Name+": "+ex.Message);} }}
    finally{busy=false; refresh.Enabled=list.Enabled=true; Reload();}
    // Runs after Reload, so this summary replaces the text Reload set.
    status.Text=done+"개 제거 완료" + (errors.Count==0?"." : " · "+errors.Count+"개 확인 필요"); if(errors.Count>0)MessageBox.Show(this,string.Join("\n\n",errors),"제거 결과",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
 /// <summary>
 /// The single-threaded apartment is required by Windows Forms and by the shell COM object used for
 /// shortcuts.
 /// </summary>
 internal static class Entry{[STAThread]static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());}}
}
