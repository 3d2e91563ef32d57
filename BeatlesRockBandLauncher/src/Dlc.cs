using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeatlesLauncher {
  [DataContract] public sealed class DlcRecord {
    [DataMember] public string Id,Name,Sha256,ImportedUtc;
    [DataMember] public long Bytes;
    [DataMember] public int Files;
    public override string ToString(){return Name+"  ·  "+(Bytes/1048576.0).ToString("0.0")+" MB";}
  }
  [DataContract] public sealed class DlcNativeResult {
    [DataMember] public bool Ok;
    [DataMember] public string Name,Error;
    [DataMember] public long Bytes;
    [DataMember] public int Files;
  }
  public sealed class DlcImportResult {public bool AlreadyInstalled; public DlcRecord Record;}
  public static class DlcInstaller {
    /// <summary>
    /// These switches let System.IO accept the extended-length "\\?\" paths that Full produces.
    /// </summary>
    static DlcInstaller(){AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);}
    public static string UserDataRoot{get{return Path.Combine(GameFiles.AppRoot,"userdata");}}
    static string PackageRoot(string root){return Path.Combine(root,"0000000000000000","454108B1","00000002");}
    static string HeaderRoot(string root){return Path.Combine(root,"0000000000000000","454108B1","Headers","00000002");}
    static string IndexRoot(string root){return Path.Combine(root,".dlc-index");}
    /// <summary>
    /// An id is exactly 40 uppercase hex characters, which is the form Import cuts from Digest. A
    /// lowercase id is rejected.
    /// </summary>
    static bool ValidId(string id){return id!=null&&id.Length==40&&id.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));}
    /// <summary>
    /// Strips any existing "\\?\" or "\\?\UNC\" prefix, normalizes the path, trims trailing
    /// separators and adds the prefix back. For example, "\\srv\share\x\" becomes
    /// "\\?\UNC\srv\share\x".
    /// </summary>
    static string Full(string path){
      if(path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase))path=@"\\"+path.Substring(8);
      else if(path.StartsWith(@"\\?\",StringComparison.Ordinal))path=path.Substring(4);
      string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
      return full.StartsWith(@"\\",StringComparison.Ordinal)?@"\\?\UNC\"+full.Substring(2):@"\\?\"+full;
    }
    static void NoLinks(string root,string path){
      root=Full(root);path=Full(path);
      // The separator is appended so that a sibling such as "userdata2" is not taken to be inside
      // "userdata".
      if(path!=root&&!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("The DLC destination is outside its data folder.");
      // Walks from the path up to the root and checks every component that exists, the root
      // included. Components that do not exist yet are passed over.
      string p=path; while(true){
        if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("The DLC data folder contains a redirected path. Use a normal application folder.");
        if(string.Equals(p,root,StringComparison.OrdinalIgnoreCase))break;p=Path.GetDirectoryName(p);
      }
    }
    /// <summary>
    /// The second check catches a redirected folder that appeared at the path while it was being
    /// created.
    /// </summary>
    static void EnsureDirectory(string root,string path){NoLinks(root,path);Directory.CreateDirectory(path);NoLinks(root,path);}
    static string Digest(Stream stream,CancellationToken cancel){
      using(SHA256 sha=SHA256.Create()){
        byte[] b=new byte[1048576];int n;
        // Cancellation is checked once per 1 MiB block.
        while((n=stream.Read(b,0,b.Length))!=0){cancel.ThrowIfCancellationRequested();sha.TransformBlock(b,0,n,b,0);}
        // Gives 64 uppercase hex characters with no dashes.
        sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","");
      }
    }
    static bool SameFile(string a,string b){using(FileStream x=File.OpenRead(a))using(FileStream y=File.OpenRead(b))return Digest(x,CancellationToken.None)==Digest(y,CancellationToken.None);}
    static void CleanScratch(string root,string scratch){
      scratch=Full(scratch);root=Full(root);
      // Only a direct child of the root whose name starts with ".dlc-import-" may be deleted. Any
      // other path throws.
      if(!string.Equals(Path.GetDirectoryName(scratch),root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(scratch).StartsWith(".dlc-import-",StringComparison.Ordinal))throw new IOException("Invalid temporary import folder.");
      if(!Directory.Exists(scratch))return;
      // The whole tree is checked before the recursive delete. A redirected entry throws and
      // leaves the folder in place.
      Queue<string> pending=new Queue<string>();pending.Enqueue(scratch);
      while(pending.Count>0){
        string dir=pending.Dequeue();NoLinks(root,dir);
        foreach(string f in Directory.GetFiles(dir))NoLinks(root,f);
        foreach(string d in Directory.GetDirectories(dir))pending.Enqueue(d);
      }
      Directory.Delete(scratch,true);
    }
    public static List<DlcRecord> ListInstalled(string userDataRoot=null){
      List<DlcRecord> records=new List<DlcRecord>();
      string root=Full(userDataRoot??UserDataRoot);
      string index=IndexRoot(root);NoLinks(root,index);if(!Directory.Exists(index))return records;
      foreach(string file in Directory.GetFiles(index,"*.json")){
        // Oversized (over 64 KiB), unreadable or invalid records are skipped silently. A record is
        // listed only while both its package folder and its header file exist.
        try{NoLinks(root,file);if(new FileInfo(file).Length>65536)continue;DlcRecord r=GameFiles.ReadJson<DlcRecord>(file);if(r!=null&&ValidId(r.Id)&&Directory.Exists(Path.Combine(PackageRoot(root),r.Id))&&File.Exists(Path.Combine(HeaderRoot(root),r.Id+".header")))records.Add(r);}catch{}
      }
      return records.OrderBy(r=>r.Name,StringComparer.OrdinalIgnoreCase).ToList();
    }
    public static DlcImportResult Import(string source,CancellationToken cancel,Action<string> progress=null,string userDataRoot=null){
      string root=Full(userDataRoot??UserDataRoot);
      // Scratch sits under the root, so the final moves stay on the same volume.
      string scratch=Path.Combine(root,".dlc-import-"+Guid.NewGuid().ToString("N"));
      EnsureDirectory(root,root);NoLinks(root,Path.Combine(root,".dlc-import.lock"));
      // FileShare.None lets only one import hold the lock file at a time. A concurrent import
      // fails to open it instead of waiting, and the lock is held until this import ends.
      using(FileStream gate=new FileStream(Path.Combine(root,".dlc-import.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
      using(FileStream src=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)){
        cancel.ThrowIfCancellationRequested();if(progress!=null)progress("Checking "+Path.GetFileName(source)+"…");
        // The id is the first 40 of the 64 hex digits.
        string digest=Digest(src,cancel),id=digest.Substring(0,40);
        string package=Path.Combine(PackageRoot(root),id),header=Path.Combine(HeaderRoot(root),id+".header"),record=Path.Combine(IndexRoot(root),id+".json");
        NoLinks(root,package);NoLinks(root,header);NoLinks(root,record);
        // An existing package counts as installed only when its index record carries the same full
        // digest. Otherwise nothing is touched.
        if(Directory.Exists(package)){
          DlcRecord existing=ListInstalled(root).FirstOrDefault(r=>r.Id==id);
          if(existing==null||existing.Sha256!=digest)throw new IOException("An unrecognized folder already occupies this package's location. No files were replaced.");
          return new DlcImportResult{AlreadyInstalled=true,Record=existing};
        }
        if(File.Exists(package))throw new IOException("A file already occupies this package's destination.");
        EnsureDirectory(root,scratch);
        try {
          string target=Path.Combine(scratch,"content"),result=Path.Combine(scratch,"result.json");
          string helper=Path.Combine(GameFiles.AppRoot,"runtime","beatles-content.exe");
          if(!File.Exists(helper))throw new IOException("The DLC importer is missing. Extract the complete application package again.");
          if(progress!=null)progress("Reading and extracting DLC…");
          // The helper receives four quoted arguments: source path, extraction folder, id and
          // result file.
          ProcessStartInfo psi=new ProcessStartInfo(helper,string.Join(" ",new[]{Full(source),target,id,result}.Select(GameFiles.Quote))){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper)};
          using(Process p=Process.Start(psi)){
            if(p==null)throw new IOException("Windows could not start the DLC reader.");
            Stopwatch watch=Stopwatch.StartNew();
            // Polls every 100 ms. On cancellation, or after 30 minutes, the helper is killed.
            // Cancellation then surfaces as OperationCanceledException rather than as a timeout.
            while(!p.WaitForExit(100)){
              if(!cancel.IsCancellationRequested&&watch.Elapsed.TotalMinutes<=30)continue;
              try{p.Kill();p.WaitForExit();}catch{}
              cancel.ThrowIfCancellationRequested();throw new IOException("The DLC reader timed out. No package was installed.");
            }
            cancel.ThrowIfCancellationRequested();
            // The exit code is printed as unsigned hex, so -1 shows as FFFFFFFF.
            if(!File.Exists(result))throw new IOException("The DLC reader exited without a result (code 0x"+((uint)p.ExitCode).ToString("X8")+"). Extract the complete application package with its runtime DLLs. No package was installed.");
            DlcNativeResult native=GameFiles.ReadJson<DlcNativeResult>(result);
            // Both a nonzero exit code and Ok=false fail the import. The helper's own message is
            // shown when it gives one.
            if(p.ExitCode!=0||native==null||!native.Ok)throw new IOException(native==null||string.IsNullOrEmpty(native.Error)?"Could not read this DLC package.":native.Error);
            if(progress!=null)progress("Finishing DLC installation…");
            // The helper builds the same folder layout under the extraction folder that the
            // package uses under the root.
            string preparedPackage=Path.Combine(PackageRoot(target),id),preparedHeader=Path.Combine(HeaderRoot(target),id+".header");
            if(!Directory.Exists(preparedPackage)||!File.Exists(preparedHeader))throw new IOException("The DLC reader did not finish preparing the package.");
            DlcRecord r=new DlcRecord{Id=id,Sha256=digest,Name=native.Name,Files=native.Files,Bytes=native.Bytes,ImportedUtc=DateTime.UtcNow.ToString("o")};
            string meta=Path.Combine(scratch,"index.json");GameFiles.WriteJson(meta,r);
            EnsureDirectory(root,PackageRoot(root));EnsureDirectory(root,HeaderRoot(root));EnsureDirectory(root,IndexRoot(root));NoLinks(root,package);NoLinks(root,header);NoLinks(root,record);
            // This is the last cancellation point; after it the moves run to the end.
            cancel.ThrowIfCancellationRequested();
            bool movedHeader=false,movedRecord=false;
            try {
              // A byte-identical existing header is kept and reused. A different one aborts the
              // import.
              if(File.Exists(header)){if(!SameFile(header,preparedHeader))throw new IOException("Conflicting DLC metadata already exists; no files were replaced.");}
              else {File.Move(preparedHeader,header);movedHeader=true;}
              // An existing record is kept only if it holds the same digest.
              if(File.Exists(record)){DlcRecord old=GameFiles.ReadJson<DlcRecord>(record);if(old.Sha256!=digest)throw new IOException("Conflicting DLC import record.");}
              else {File.Move(meta,record);movedRecord=true;}
              Directory.Move(preparedPackage,package);
            } catch {
              // Rollback removes only the files this call moved, and only when the package folder
              // never arrived.
              if(!Directory.Exists(package)){if(movedHeader)File.Delete(header);if(movedRecord)File.Delete(record);}
              throw;
            }
            return new DlcImportResult{Record=r};
          }
        } finally {try{CleanScratch(root,scratch);}catch{}}
      }
    }
  }
  public sealed class DlcForm : ResponsiveWindow {
    Label title,hint,status;ListBox installed;Button add,close;ProgressBar progress;AeroPane body;
    CancellationTokenSource cancellation;bool busy;readonly bool preview;
    public DlcForm(bool rendering=false){
      preview=rendering;ShowInTaskbar=!rendering;Text="Import DLC · The Beatles: Rock Band";ClientSize=new Size(760,560);WindowButtons(false);StartPosition=FormStartPosition.CenterParent;
      body=new AeroPane{AutoScroll=true};Controls.Add(body);
      title=Aero.Label(body,"Downloadable content",Rectangle.Empty,Aero.Display(27),Aero.Coral);
      hint=Aero.Label(body,"Import Xbox 360 LIVE, PIRS or CON packages, including files with no extension. TBRB custom songs with a generic title ID are checked using their catalog and assets. Extract ZIP/RAR first. Restart the game and allow its song cache to update.",Rectangle.Empty,Aero.UI(10),Aero.Muted);
      installed=new ListBox{Font=Aero.UI(10),BackColor=Aero.Cream,ForeColor=Aero.Plum,BorderStyle=BorderStyle.FixedSingle,HorizontalScrollbar=true,IntegralHeight=false};body.Controls.Add(installed);
      status=Aero.Label(body,"",Rectangle.Empty,Aero.UI(10),Aero.Muted);
      progress=new ProgressBar{Visible=false,Style=ProgressBarStyle.Marquee};body.Controls.Add(progress);
      add=Aero.Button("Choose DLC files…",Rectangle.Empty,true);add.Click+=Choose;Controls.Add(add);
      // During an import this button cancels instead of closing.
      close=Aero.Button("Close",Rectangle.Empty,false);close.Click+=delegate{if(busy)cancellation.Cancel();else Close();};Controls.Add(close);CancelButton=close;
      // Closing is refused while busy and turned into a cancellation, so the form stays alive
      // until the awaited import returns.
      FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;cancellation.Cancel();status.Text="Cancelling the current import…";}};
      RefreshInstalled();RefreshLayout();
    }
    protected override Size PreferredSizeLogical{get{return new Size(760,600);}}
    protected override bool ShowWithoutActivation{get{return preview;}}
    protected override void LayoutContent(){
      if(close==null)return;ChromeLayout();
      int pad=S(24),innerW=ClientSize.Width-pad*2,buttonH=S(42);
      // The close button gets at most 128 scaled pixels or 40% of the width left after the gap. At
      // innerW 712 that is min(128, 278) = 128, leaving 568 for the add button.
      int closeW=Math.Min(S(128),(innerW-S(16))*40/100),addW=innerW-S(16)-closeW;
      Place(add,pad,ClientSize.Height-pad-buttonH,addW,buttonH);
      Place(close,pad+addW+S(16),ClientSize.Height-pad-buttonH,closeW,buttonH);
      Place(body,pad,S(48),innerW,Math.Max(S(80),ClientSize.Height-pad-S(108)));
      body.Inset=S(16);int w=innerW-SystemInformation.VerticalScrollBarWidth-S(36),y=0;
      int titleH=TextHeight(title,w,48);Place(title,0,y,w,titleH);y+=titleH+S(12);
      int hintH=TextHeight(hint,w,72);Place(hint,0,y,w,hintH);y+=hintH+S(16);
      // The list fills the remaining height but never drops below 130 scaled pixels. Body
      // scrolling covers the overflow.
      int statusH=TextHeight(status,w,54);int listH=Math.Max(S(130),body.ClientSize.Height-y-statusH-S(76));
      Place(installed,0,y,w,listH);y+=listH+S(12);Place(progress,0,y,w,S(12));y+=S(22);Place(status,0,y,w,statusH);
      body.AutoScrollMinSize=new Size(0,y+statusH+S(24));
    }
    void RefreshInstalled(){
      installed.Items.Clear();
      try {
        var records=DlcInstaller.ListInstalled();
        foreach(DlcRecord r in records)installed.Items.Add(r);
        status.Text=records.Count==0?"No DLC imported yet.":records.Count+" DLC package(s) installed. Existing packages are never replaced.";
      } catch(Exception ex){status.Text=ex.Message;}
    }
    async void Choose(object sender,EventArgs args){
      using(OpenFileDialog dialog=new OpenFileDialog()){
        dialog.Title="Choose The Beatles: Rock Band Xbox 360 DLC packages";dialog.Filter="Xbox 360 DLC packages (all files)|*.*";dialog.CheckFileExists=true;dialog.Multiselect=true;
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        busy=true;cancellation=new CancellationTokenSource();add.Enabled=false;close.Text="Cancel import";progress.Visible=true;int imported=0,already=0,failed=0;string detail=null;
        // Progress created on the UI thread posts each report back to it. Reports that arrive
        // after disposal are dropped.
        Progress<string> feedback=new Progress<string>(delegate(string text){if(!IsDisposed){status.Text=text;RefreshLayout();}});
        try {
          string[] files=dialog.FileNames;
          for(int i=0;i<files.Length;i++){
            string file=files[i];
            try {
              // Report is an explicit interface member of Progress<T>, hence the cast.
              DlcImportResult result=await Task.Run(()=>DlcInstaller.Import(file,cancellation.Token,text=>((IProgress<string>)feedback).Report(text)));
              if(result.AlreadyInstalled)already++;else imported++;
            } catch(OperationCanceledException){detail="Import cancelled. Completed packages were kept.";break;}
            catch(Exception ex){failed++;detail=Path.GetFileName(file)+": "+ex.Message;}
          }
        } finally {
          // This summary overwrites the count that RefreshInstalled has just written.
          busy=false;cancellation.Dispose();cancellation=null;progress.Visible=false;add.Enabled=true;close.Text="Close";RefreshInstalled();status.Text=imported+" imported · "+already+" already installed · "+failed+" failed. "+(detail??"Restart the game to scan the new songs.");RefreshLayout();
        }
      }
    }
  }
}
