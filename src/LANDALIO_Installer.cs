/*
 * Builds the update window's progress and result summaries, and reads and checks the payload
 * appended to the running executable. Sum sorts unit keys against the catalog into node labels,
 * supporting units and removed orphans, and Working, Done and Tick turn those buckets into
 * headings and rows; Tick polls the shared job's counters and stage, then stops its timer and
 * reports once the state leaves "working". Embedded's static constructor reads a 32-byte footer,
 * loads the metadata block before it and checks the catalog signature on first use. Validate then
 * matches a pack against that signed catalog, and Bootstrap unpacks only its tools subset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32.SafeHandles;

namespace CalteRen {
internal static partial class Updater {

  private sealed partial class UpdateWindow {
    /// <summary>
    /// Mine is reset from chosen when a run fails with nothing installed, so the plan shows the
    /// user's earlier picks again.
    /// </summary>
    private sealed class Line { public Row Row; public ToggleButton Toggle; public TextBlock Note; public string Usual; public bool Mine; }

    private sealed class Summary {
      public readonly List<string> Nodes=new List<string>();
      public readonly List<string> Also=new List<string>();
      public readonly List<string> Removed=new List<string>();
      /// <summary>
      /// True when any of the three buckets holds an entry; Part draws nothing otherwise.
      /// </summary>
      public bool Any{get{return Nodes.Count+Also.Count+Removed.Count>0;}}
    }

    // Which nodes a set of changes adds, removes or rewrites
    // (fresh decides which, null takes all). Everything else is supporting.
    private Summary Sum(IEnumerable<string> units,bool? fresh){
      var s=new Summary(); var c=before.Catalog;
      foreach(var k in (units??new string[0]).Distinct()) {
        if(k.StartsWith(Updater.OrphanPrefix)) {
          // Orphan keys are listed as removals when fresh is null or false; the install view
          // (true) never shows them.
          if(!fresh.GetValueOrDefault()) s.Removed.Add(k.Substring(Updater.OrphanPrefix.Length));
          continue;
        }
        // With fresh true only units not yet installed pass, with false only installed ones; for
        // example an installed unit is skipped when fresh is true because IsInstalled equals
        // fresh.
        Unit u; if(!c.ByKey.TryGetValue(k,out u) || fresh.HasValue && fresh.Value==before.IsInstalled(k)) continue;
        // Required units never list nodes, so they, like units with no nodes, land in the
        // supporting list; repeated node labels are kept once.
        var nd=u.Required?new List<string>():c.Nodes.Where(n=>n.Unit==k).Select(n=>n.Label).ToList();
        if(nd.Count>0) s.Nodes.AddRange(nd.Where(l=>!s.Nodes.Contains(l))); else s.Also.Add(Updater.Names(before,k));
      }
      return s;
    }

    // The plain list of what a set of units covers.
    private string[] Listed(IEnumerable<string> units){
      // Null gives an empty array; order is nodes, then supporting names, then removals.
      if(units==null)return new string[0]; var m=Sum(units,null);
      return m.Nodes.Concat(m.Also).Concat(m.Removed).ToArray();
    }

    /// <summary>
    /// Count(1,"node") gives "1 node", while 0 and 3 give "0 nodes" and "3 nodes".
    /// </summary>
    private static string Count(int n,string what){return n.ToString()+" "+what+(n==1?"":"s");}

    private void Item(string text,string mark){
      var row=new DockPanel{Margin=new Thickness(2,0,0,7)};
      // "done" and "waiting" each have their own glyph and any other mark gets a third; only
      // "done" uses the accent colour.
      var m=new TextBlock{ Text=mark=="done"?"\uE73E":mark=="waiting"?"\uE823":"\uE896", FontFamily=new FontFamily("Segoe MDL2 Assets"), FontSize=12, Margin=new Thickness(0,3,12,0),
        Foreground=mark=="done"?Brush("Accent"):Brush("Faint"), VerticalAlignment=VerticalAlignment.Top };
      DockPanel.SetDock(m,Dock.Left); row.Children.Add(m);
      row.Children.Add(new TextBlock{ Text=text, FontWeight=FontWeights.SemiBold, Foreground=Brush("Text"), TextWrapping=TextWrapping.Wrap });
      summary.Children.Add(row);
    }

    private void Part(string head,Summary s,string mark,string also){
      if(!s.Any)return;
      summary.Children.Add(new TextBlock{ Text=head, Style=(Style)Window.FindResource("SectionHead") });
      foreach(var l in s.Nodes) Item(l,mark);
      foreach(var l in s.Removed) Item(l+" (removed)",mark);
      if(s.Also.Count==0) return;
      // Supporting work collapses into one line unless it is all there is
      if(s.Nodes.Count+s.Removed.Count==0) { foreach(var l in s.Also) Item(l,mark); return; }
      summary.Children.Add(new TextBlock{ Text=also+": "+string.Join(", ",s.Also), Foreground=Brush("Muted"),
        FontSize=12.5, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(2,1,0,6) });
    }

    // The list while it works.
    private void Working(IEnumerable<string> all,Stage parts){
      summary.Children.Clear(); scroller.Content=summary;
      // Before the job splits its work into stages, everything is shown as new installs versus
      // updates of installed units.
      if(parts==null || parts.Rest==null) {
        var m=Sum(all,true);
        heading.Text=m.Nodes.Count>0? "Installing "+Count(m.Nodes.Count,"node") : "Updating LANDALIO Tools";
        body.Text="You can keep working in Nuke while LANDALIO Update downloads and installs.";
        Part("INSTALLING",m,"working","Also");
        Part("UPDATING",Sum(all,false),"working","Also"); return;
      }
      // Now holds units already installed, First those installing in this pass and Rest those left
      // until Nuke closes.
      if(parts.Now!=null) {
        var m=Sum(parts.Now,null);
        heading.Text=m.Nodes.Count>0? "Installed: "+Count(m.Nodes.Count,"node") : "Waiting for you to close Nuke";
        body.Text="Restart Nuke to use what is installed. Nuke has the rest open, so LANDALIO Update finishes it on its own when you close Nuke.";
        Part("INSTALLED",m,"done","Also");
      } else if(parts.First!=null) {
        var m=Sum(parts.First,null);
        heading.Text=m.Nodes.Count>0? "Installing "+Count(m.Nodes.Count,"node") : "Installing";
        body.Text="These install now; you can keep working in Nuke. Nuke has the rest open, so LANDALIO Update finishes it on its own when you close Nuke.";
        Part("INSTALLING NOW",m,"working","Also");
      } else {
        heading.Text="Waiting for you to close Nuke";
        body.Text="Nuke has these open, so LANDALIO Update updates them on its own when you close Nuke. It downloads them first; you can keep working until then.";
      }
      // Rest is non-null on this path, so the waiting section is always offered, though Part hides
      // it when it is empty.
      Part("WAITS FOR NUKE TO CLOSE",Sum(parts.Rest,null),"waiting","Also");
    }

    private void Done(string[] now,string[] rest){
      // Both stages merge and repeat keys are dropped before splitting into installed and updated.
      var all=(now??new string[0]).Concat(rest??new string[0]).Distinct().ToList();
      var ins=Sum(all,true); var upd=Sum(all,false);
      summary.Children.Clear(); scroller.Content=summary;
      // With 2 new nodes and 1 updated node this reads "Installed 2 nodes, updated 1"; with no
      // nodes the generic line is used.
      heading.Text = ins.Nodes.Count>0 && upd.Nodes.Count>0 ? "Installed "+Count(ins.Nodes.Count,"node")+", updated "+upd.Nodes.Count
          : ins.Nodes.Count>0 ? "Installed: "+Count(ins.Nodes.Count,"node")
          : upd.Nodes.Count>0 ? "Updated: "+Count(upd.Nodes.Count,"node")
          : "LANDALIO Tools is updated";
      // Only exactly one node in total reads "it"; zero or several read "them".
      bool one=(ins.Nodes.Count+upd.Nodes.Count)==1;
      body.Text= Updater.NukeRunning() ? "Restart Nuke to use "+(one?"it.":"them.") : "Start Nuke to use "+(one?"it.":"them.");
      Part("INSTALLED",ins,"done","Also installed");
      Part("UPDATED",upd,"done","Also updated");
      status.Text="";
      bar.Visibility=Visibility.Collapsed; later.Content="Close";
      update.Visibility=Visibility.Collapsed;
      if(selectAll!=null)selectAll.Visibility=Visibility.Collapsed;
      if(models!=null)models.Visibility=Visibility.Collapsed;
      version.Text=Updater.Installed(target)+(UpdateKeys.Testing?"  TEST BUILD":"");
    }

    private void Tick(){
      // Counters are read with Interlocked because they change while this runs; Total is floored
      // at 1 so an unknown size cannot divide by zero.
      double done=Interlocked.Read(ref job.Done); double tot=Math.Max(1L,Interlocked.Read(ref job.Total));
      // The bar spans 0 to 1000, so 250 of 1000 bytes shows 250, and the value is capped at 1000.
      bar.Value=Math.Min(1000,1000*done/tot);
      string waiting=job.Waiting; var stage=job.Parts;
      // The list is redrawn only when the job publishes a new Stage object; shown remembers the
      // one last drawn.
      if(!ReferenceEquals(stage,shown) && stage!=null && stage.Rest!=null) {
        shown=stage; Working(null,stage);
        Tell("parts: installed "+(stage.Now==null?"-":string.Join(", ",stage.Now))+"; now "+(stage.First==null?"-":string.Join(", ",stage.First))+"; waiting "+string.Join(", ",stage.Rest));
      }
      // A waiting message wins; otherwise bytes done and total are shown when the total is known,
      // else just the current step.
      status.Text=waiting ?? (Interlocked.Read(ref job.Total)>0?string.Format("{0} of {1}   {2}",Updater.Size((long)done),Updater.Size((long)tot),job.Current):job.Current);
      status.Foreground=waiting!=null?Brush("Accent"):Brush("Soft");
      if(waiting!=null) Tell(waiting);
      if(job.State=="working"){
        if(stage!=null && stage.Rest!=null) {
          // While the first pass installs and nothing waits, the note lists First as pending;
          // otherwise it lists Rest.
          bool inPass = stage.Now==null && stage.First!=null && waiting==null;
          Note(waiting!=null?"waiting":"installing",Listed(stage.Now),Listed(inPass?stage.First:stage.Rest),waiting);
        }
        // The waiting screenshot is taken once while shotWaiting stays set.
        if(waiting!=null && !shotWaiting) { shotWaiting=true; Shot("waiting"); }
        return;
      }
      timer.Stop(); applying=false;
      var parts=job.Parts;
      var now=parts!=null?parts.Now:null; var rest=parts!=null?parts.Rest:null;
      if(job.State=="done"){
        Done(now,rest);
        Tell("done: "+heading.Text+". "+body.Text+" ["+string.Join(", ",Listed((now??new string[0]).Concat(rest??new string[0])))+"] ("+Updater.Installed(target)+")");
        Note("done",Listed((now??new string[0]).Concat(rest??new string[0])),null,null); job=null;
        Finished(); return;
      }
      // The rest never installed; whatever did install stays installed.
      string err=job.State=="cancelled"?"Cancelled. Nothing "+(now!=null?"more ":"")+"was changed; what downloaded is kept for next time.":(now!=null?"The rest did not install: ":"")+job.Error;
      Note(job.State,Listed(now),null,err);
      // Installed units stay listed as finished; with nothing installed the window returns to the
      // plan list so the user can try again.
      if(now!=null) { Done(now,null); Tell("partly done: "+heading.Text); }
      else {
      scroller.Content=list; bar.Visibility=Visibility.Collapsed;
      Show(plan);
      foreach(var line in lines) if(line.Row.Tickable) line.Mine=chosen.Contains(line.Row.Unit);
      if(models!=null)models.Visibility=Visibility.Visible;
      Settle();
      later.Content="Close";
      }
      status.Text=err; status.Foreground=job.State=="cancelled"?Brush("Soft"):Brush("Bad"); Tell(job.State+": "+err);
      // Clearing job after the report means later ticks cannot report the same outcome twice.
      job=null; Finished();
    }
  }

  /// <summary>
  /// Field order follows the Win32 by-handle file information record, with 64-bit times, size and
  /// file index split into high and low halves.
  /// </summary>
  private struct FileInformation { public uint Attributes; public uint CreatedLow; public uint CreatedHigh; public uint AccessedLow; public uint AccessedHigh; public uint WrittenLow; public uint WrittenHigh; public uint Volume; public uint SizeHigh; public uint SizeLow; public uint Links; public uint IndexHigh; public uint IndexLow; }
  /// <summary>
  /// Mirrors the Windows Restart Manager process record; the Unicode charset and fixed 256 and 64
  /// character strings must match the native layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
  private struct RM_PROCESS_INFO {
    public RM_UNIQUE_PROCESS Process;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)] public string strAppName;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)] public string strServiceShortName;
    public int ApplicationType; public uint AppStatus; public uint TSSessionId;
    [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
  }
  /// <summary>
  /// A process id together with its start time identifies a process even if the id is later reused.
  /// </summary>
  private struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

}

internal static class Embedded {
  /// <summary>
  /// Start is the pack's offset in the executable, left at zero when no footer is found.
  /// </summary>
  public static long Start;
  public static long ProgramLength;
  public static Dictionary<string,object> Meta;
  /// <summary>
  /// Footer layout: pack start at byte 0, metadata length at 8, program length at 16 and an ASCII
  /// marker at 24; without the marker, ProgramLength stays the full file length and Meta stays
  /// null.
  /// </summary>
  static Embedded(){using(var f=File.OpenRead(Program.ExePath)){ProgramLength=f.Length; if(f.Length<32)return;
    f.Position=f.Length-32;byte[] t=new byte[32];f.Read(t,0,32);
    if(Encoding.ASCII.GetString(t,24,8)!="ANREXE02")return;
    Start=BitConverter.ToInt64(t,0);long mn=BitConverter.ToInt64(t,8);ProgramLength=BitConverter.ToInt64(t,16);
    // Metadata must be 1 byte to 16 MiB, the program at least 1024 bytes and fitting before
    // metadata and footer, and any pack must begin right after it; a 5,000,000 byte file with 1000
    // bytes of metadata allows at most 4,998,968 program bytes.
    if(mn<1||mn>16777216||ProgramLength<1024||ProgramLength>f.Length-mn-32||(Start!=0&&Start!=ProgramLength))throw new InvalidDataException("Invalid installer footer");
    // The metadata block sits directly before the footer.
    f.Position=f.Length-mn-32;byte[] m=new byte[(int)mn];Unpack.ReadFully(f,m,0,m.Length);
    Meta=Decode(m);
    // Verify with what bytes were signed, not with a re-serialisation.
    byte[] catalog=Convert.FromBase64String(J.S(Meta,"catalog"));
    byte[] sig=Convert.FromBase64String(J.S(Meta,"signature"));
    // Checked before anything is unpacked.
    if(!UpdateKeys.Verify(catalog,sig))throw new InvalidDataException("Installer catalog signature is invalid");
  }}
  /// <summary>
  /// The JSON length limit is raised to the maximum so large catalogs decode; a top-level value
  /// that is not an object fails the cast.
  /// </summary>
  public static Dictionary<string,object> Decode(byte[] data){return (Dictionary<string,object>)new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=Int32.MaxValue}.DeserializeObject(Encoding.UTF8.GetString(data));}
  public static bool IsUniversal{get{return Meta!=null && J.B(Meta,"universal");}}
  /// <summary>
  /// Without an embedded pack this returns null, and Bootstrap looks for a pack beside the
  /// executable instead.
  /// </summary>
  public static Pack Open(){return Start>0?Pack.Open(Program.ExePath,Start):null;}
  // A package can be valid and old; never let it replace a newer audited catalog.
  public static void Validate(Pack pack){
    if(Meta==null)return;
    var catalog=Catalog.FromLatest(Decode(Convert.FromBase64String(J.S(Meta,"catalog"))));
    if(pack.Version!=catalog.Version)throw new InvalidDataException("Package version differs from signed catalog");
    var paths=new Dictionary<string,List<KeyValuePair<string,string>>>();
    foreach(var b in pack.Blobs)foreach(var p in b.Paths){
      // Every packed path must map to a catalog unit and pass SafeRel; paths are grouped by unit
      // with their blob hash for the revision check.
      var unit=catalog.UnitOf(p); if(unit==null || !Updater.SafeRel(p)) throw new InvalidDataException("Package contains an unlisted path");
      if(!paths.ContainsKey(unit))paths[unit]=new List<KeyValuePair<string,string>>();
      paths[unit].Add(new KeyValuePair<string,string>(p,b.Sha));
    }
    // Universal has no models by design; every other listed unit must be
    // present with the signed revision, file count and hashes.
    foreach(var u in catalog.Units) {
      List<KeyValuePair<string,string>> got; bool isPresent=paths.TryGetValue(u.Key,out got);
      // A unit may be absent only in a universal package and only if it is models or runtime; any
      // unit that is present must match file count and revision.
      if((isPresent || !IsUniversal || (u.Kind!="models" && u.Kind!="runtime")) && (!isPresent || got.Count!=u.Files || Catalog.Rev(got)!=u.Rev))
        throw new InvalidDataException("Package does not match signed unit: "+u.Name);
    }
    var t=pack.Blobs.FirstOrDefault(b=>b.Paths.Contains("EULA.txt"));
    // The licence is checked only when the pack carries EULA.txt, by hashing the signed metadata
    // text as UTF-8.
    if(t!=null && Digest(Encoding.UTF8.GetBytes(J.S(Meta,"eula")))!=t.Sha)
      throw new InvalidDataException("Installer licence text differs from signed payload");
    var r=pack.Blobs.FirstOrDefault(b=>b.Paths.Contains("nuke/research-models.json"));
    if(r!=null) {
      byte[] bytes=Convert.FromBase64String(J.S(Meta,"researchBytes"));
      if(Digest(bytes)!=r.Sha) throw new InvalidDataException("Research specifications differ from signed payload");
      // The research specification is stored into Meta only after its bytes match the packed
      // file's hash.
      Meta["research"]=Decode(bytes);
    }
  }
  /// <summary>
  /// Lowercase hex without dashes, the same form as blob Sha values, so the strings compare
  /// directly.
  /// </summary>
  private static string Digest(byte[] bytes){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  public static void CopyProgram(string path){
    using(var input=File.OpenRead(Program.ExePath))using(var output=File.Create(path)){
      // Only the first ProgramLength bytes are copied, leaving out pack, metadata and footer; a
      // short read throws rather than writing a truncated program.
      var b=new byte[1<<20]; long left=ProgramLength;
      while(left>0){int n=input.Read(b,0,(int)Math.Min(left,b.Length)); if(n==0)throw new EndOfStreamException(); output.Write(b,0,n); left-=n;}
    }
  }
  public static void SaveCatalog(string target){
    if(Meta==null)return;
    string dir=Path.Combine(target,".landalio-update","releases"); Directory.CreateDirectory(dir);
    byte[] raw=Convert.FromBase64String(J.S(Meta,"catalog"));
    string v=J.S(Decode(raw),"version");
    // The raw signed bytes and the signature are stored under the catalog's own version, so the
    // saved pair can be verified again later.
    Atomic(Path.Combine(dir,v+".json"),raw); Atomic(Path.Combine(dir,v+".sig"),Convert.FromBase64String(J.S(Meta,"signature")));
  }
  public static void Atomic(string path,byte[] data){
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // A unique temporary name keeps concurrent writers apart; Replace swaps in over an existing
    // file and Move is used when there is none.
    string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(tmp,data);
    if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
  }
  public static void Bootstrap(string target){
    var pack=Open() ?? Pack.Open(Pack.Find(Program.ExeDir),0);
    // The whole pack is validated before paths are trimmed below, so the check covers every blob.
    Validate(pack);
    // Keeps tools/ paths except the updater executable, plus licence-server.txt; for example
    // tools/a.py stays, while nuke/a.py and tools/LANDALIO Update.exe are dropped.
    foreach(var b in pack.Blobs)b.Paths.RemoveAll(x=>(!x.StartsWith("tools/") || x.EndsWith("LANDALIO Update.exe")) && x!="licence-server.txt");
    var job=new Unpack(pack,target); job.Run();
    // Any state other than done surfaces as an IOException carrying the job's error text.
    if(job.State!="done")throw new System.IO.IOException(job.Error);
  }
}
}
