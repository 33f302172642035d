/*
 * Receives lifecycle events from standard input, checks the session id and event name against a
 * fixed list, walks the process tree to the nearest matching ancestor and writes a JSON record
 * into an events directory through a temp file and an atomic replace. Each record carries the
 * ancestor's id and creation time, so readers such as ReadLive can drop records whose id no longer
 * reports that same creation time. HookBridge.Apply and HistoryStore.Apply then fold a record and
 * the turn history database into a shared Session. Diagnostics and the health file capture
 * failures that are otherwise swallowed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace CodexTab {
 /// <summary>
 /// The public helpers turn every failure into null, false or 0 instead of throwing; CommitFile is
 /// the only one that throws.
 /// </summary>
 public static class Native {
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint attributes,IntPtr template);
  [DllImport("ntdll.dll")] static extern int NtQueryInformationFile(SafeFileHandle file,out IoStatus status,IntPtr buffer,uint length,int kind);
  [StructLayout(LayoutKind.Sequential)] struct IoStatus {public IntPtr Status;public UIntPtr Information;}
  [DllImport("kernel32.dll")] public static extern uint GetCurrentProcessId();
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool MoveFileEx(string source,string target,uint flags);
  /// <summary>
  /// Replaces target with source in one move. On failure it throws a Win32Exception carrying the
  /// last error, and the callers' finally blocks then remove the leftover temp file.
  /// </summary>
  public static void CommitFile(string source,string target){if(!MoveFileEx(source,target,0x1|0x8))throw new Win32Exception(Marshal.GetLastWin32Error());}
  public struct Point{public int X,Y;}
  [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd,IntPtr after,int x,int y,int cx,int cy,uint flags);
  [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
  [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window,int command);
  delegate bool EnumWindowsCallback(IntPtr hwnd,IntPtr data);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsCallback callback,IntPtr data);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint id);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
  /// <summary>
  /// If the entry point is missing, the exception is swallowed and the process keeps its default
  /// setting.
  /// </summary>
  public static void EnableDpi(){try{SetProcessDpiAwarenessContext(new IntPtr(-4));}catch(EntryPointNotFoundException){}}
  /// <summary>
  /// Any failure is ignored, and the return code is not checked.
  /// </summary>
  public static void DisableCorners(IntPtr hwnd){try{int value=1;DwmSetWindowAttribute(hwnd,33,ref value,4);}catch{}}
  [DllImport("kernel32.dll",SetLastError=true)] static extern SafeProcessHandle OpenProcess(uint access,bool inherit,int id);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(SafeProcessHandle process,uint flags,StringBuilder name,ref int size);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetProcessTimes(SafeProcessHandle process,out long created,out long exited,out long kernel,out long user);
  [DllImport("kernel32.dll",SetLastError=true)] static extern uint WaitForSingleObject(SafeProcessHandle process,uint milliseconds);
  [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags,uint processId);
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct ProcessEntry {
   public uint Size,Usage,Id;public UIntPtr DefaultHeap;public uint Module,Threads,Parent;
   public int Priority;public uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string Exe;
  }
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern bool Process32First(IntPtr snapshot,ref ProcessEntry value);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern bool Process32Next(IntPtr snapshot,ref ProcessEntry value);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Returns the ids of processes reported for the file, leaving out this process, duplicates and
  /// ids outside int range. It returns null when the open fails, when the count is implausible, on
  /// any other error status, or when a 65536-byte buffer is still too small.
  /// </summary>
  public static int[] FileOwners(string path){
   using(var file=CreateFile(path,0x80,7,IntPtr.Zero,3,0,IntPtr.Zero)){
    if(file.IsInvalid)return null;
    // The buffer doubles from 8192 to 16384, 32768 and 65536, so there are at most four queries.
    for(int size=8192;size<=65536;size*=2){
     IntPtr buffer=Marshal.AllocHGlobal(size);
     try{
      int status=NtQueryInformationFile(file,out _,buffer,unchecked((uint)size),47);
      if(status>=0){
       // The buffer starts with a count, followed by pointer-sized ids from offset IntPtr.Size. On
       // 64-bit with size 8192 the bound is (8192-8)/8 = 1023 entries, so a larger count is
       // rejected instead of reading past the buffer.
       int count=Marshal.ReadInt32(buffer);
       if(count<0||count>(size-IntPtr.Size)/IntPtr.Size)return null;
       var ids=new List<int>();
       for(int i=0;i<count;i++){
        long id=Marshal.ReadIntPtr(buffer,IntPtr.Size+i*IntPtr.Size).ToInt64();
        if(id>0&&id!=GetCurrentProcessId()&&id<=int.MaxValue)ids.Add((int)id);
       }
       return ids.Distinct().ToArray();
      }
      // Only these two statuses trigger a retry with the next size; any other negative status ends
      // with null.
      if(status!=unchecked((int)0xc0000004)&&status!=unchecked((int)0x80000005))return null;
     }
     finally{Marshal.FreeHGlobal(buffer);}
    }
   }
   return null;
  }
  /// <summary>
  /// True only when the process opens, the zero-wait check returns 0x102, and the image name
  /// (lowercased, without extension) is codex, starts with codex- or is chatgpt. For example, a
  /// path ending in Codex-Cli.EXE gives codex-cli and matches. Any exception gives false.
  /// </summary>
  public static bool IsCodexProcess(int id){
   try{
    using(var process=OpenProcess(0x00100000|0x1000,false,id)){
     if(process.IsInvalid||WaitForSingleObject(process,0)!=0x102)return false;
     var name=new StringBuilder(1024);int size=name.Capacity;
     if(!QueryFullProcessImageName(process,0,name,ref size))return false;
     string executable=Path.GetFileNameWithoutExtension(name.ToString()).ToLowerInvariant();
     return executable=="codex"||executable.StartsWith("codex-")||executable=="chatgpt";
    }
   }catch{return false;}
  }
  /// <summary>
  /// Pairs an id with its creation ticks, so a reused id belonging to a different process fails the
  /// check. A non-positive start never matches, because ProcessStart reports failure as 0.
  /// </summary>
  public static bool IsSameProcess(int id,long start){
   if(id<=0||start<=0)return false;
   try{return ProcessStart(id)==start;}catch{return false;}
  }
  /// <summary>
  /// Returns the creation time as UTC DateTime ticks, or 0 when the process cannot be opened, the
  /// zero-wait check does not return 0x102, or GetProcessTimes fails.
  /// </summary>
  public static long ProcessStart(int id){
   try{
    using(var process=OpenProcess(0x00100000|0x1000,false,id)){
     if(process.IsInvalid||WaitForSingleObject(process,0)!=0x102)return 0;
     long created,ignored,kernel,user;
     return GetProcessTimes(process,out created,out ignored,out kernel,out user)?DateTime.FromFileTimeUtc(created).Ticks:0;
    }
   }catch{return 0;}
  }
  /// <summary>
  /// Takes the first visible top-level window, in enumeration order, owned by any of the given
  /// pids, and stops the enumeration there. It then shows that window and asks for foreground; it
  /// returns false when no window is found.
  /// </summary>
  public static bool FocusOwner(int[] pids){
   IntPtr target=IntPtr.Zero;
   EnumWindows(delegate(IntPtr hwnd,IntPtr data){uint pid;GetWindowThreadProcessId(hwnd,out pid);if(pids.Contains((int)pid)&&IsWindowVisible(hwnd)){target=hwnd;return false;}return true;},IntPtr.Zero);
   if(target==IntPtr.Zero)return false;ShowWindowAsync(target,9);return SetForegroundWindow(target);
  }
  /// <summary>
  /// Builds a process-to-parent map from one snapshot. It then climbs from this process's parent,
  /// not from this process itself, testing each ancestor with IsCodexProcess.
  /// </summary>
  public static int FindCodexAncestor(){
   var parents=new Dictionary<uint,uint>();var snapshot=CreateToolhelp32Snapshot(2,0);if(snapshot==new IntPtr(-1))return 0;
   try{
    var entry=new ProcessEntry{Size=(uint)Marshal.SizeOf(typeof(ProcessEntry))};
    if(Process32First(snapshot,ref entry))do{parents[entry.Id]=entry.Parent;}while(Process32Next(snapshot,ref entry));
   }
   finally{CloseHandle(snapshot);}
   // The walk takes at most 20 steps and stops early at a parent id of 0 or an id missing from the
   // snapshot. It returns 0 when nothing matches.
   uint current=GetCurrentProcessId();for(int steps=0;steps<20&&parents.ContainsKey(current);steps++){current=parents[current];if(current==0)break;if(IsCodexProcess((int)current))return (int)current;}
   return 0;
  }
 }

 /// <summary>
 /// Reads the latest turn recorded for a session in the local history database and updates the
 /// session's state from it.
 /// </summary>
 static class HistoryStore {
  /// <summary>
  /// Set once the library or an entry point is missing, so every later Apply in this process
  /// returns at once.
  /// </summary>
  static bool unavailable;
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] path,out IntPtr db,int flags,IntPtr vfs);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(IntPtr db,int milliseconds);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int bytes,out IntPtr statement,IntPtr tail);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr stmt,int index,byte[] text,int bytes,IntPtr destructor);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr statement);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr statement,int column);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(IntPtr statement,int column);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern long sqlite3_column_int64(IntPtr statement,int column);
  [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr statement);
  /// <summary>
  /// Appends a NUL because the native calls take terminated strings; prepare with length -1 reads
  /// up to it.
  /// </summary>
  static byte[] Utf8(string text){return Encoding.UTF8.GetBytes(text+"\0");}
  static string Text(IntPtr statement,int column){
   IntPtr value=sqlite3_column_text(statement,column);int bytes=sqlite3_column_bytes(statement,column);
   // Copies exactly the reported byte count, so no terminator is needed. A null pointer or zero
   // bytes gives an empty string.
   if(value==IntPtr.Zero||bytes==0)return "";byte[] raw=new byte[bytes];Marshal.Copy(value,raw,0,bytes);return Encoding.UTF8.GetString(raw);
  }
  public static void Apply(string home,Session session){
   if(unavailable)return;
   string path=Path.Combine(home,"thread_history_1.sqlite");
   // Skips the read when the database is absent, or when a -wal file exists without its -shm
   // companion.
   if(!File.Exists(path)||(File.Exists(path+"-wal")&&!File.Exists(path+"-shm")))return;
   IntPtr db=IntPtr.Zero,statement=IntPtr.Zero;
   try{
    if(sqlite3_open_v2(Utf8(path),out db,0x1,IntPtr.Zero)!=0)return;
    // Waits at most 35 ms on a locked database before the query fails.
    sqlite3_busy_timeout(db,35);
    if(sqlite3_prepare_v2(db,Utf8("SELECT turn_id,status,started_at,completed_at,(error_json IS NOT NULL AND error_json!='null') FROM thread_turns WHERE thread_id=? ORDER BY rollout_ordinal DESC LIMIT 1"),-1,out statement,IntPtr.Zero)!=0)return;
    // Binds id.Length-1 bytes so the appended NUL is not part of the value.
    byte[] id=Utf8(session.Id);sqlite3_bind_text(statement,1,id,id.Length-1,new IntPtr(-1));
    // Any step result other than 100 leaves the session unchanged.
    if(sqlite3_step(statement)!=100)return;
    string turn=Text(statement,0),status=Text(statement,1);
    // A session already tied to another turn ignores the database's latest turn; a session with an
    // empty TurnId adopts it.
    if(session.TurnId!=""&&session.TurnId!=turn)return;
    session.TurnId=turn;
    long started=sqlite3_column_int64(statement,2),completed=sqlite3_column_int64(statement,3);
    // started_at and completed_at are seconds after the Unix epoch in UTC. Zero or negative values
    // leave the session's times unchanged.
    var epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
    if(started>0)session.StartedAt=epoch.AddSeconds(started);
    // Failure wins over status: a non-null error_json or a failed status sets Error. completed
    // only changes a session that is not yet Done, so an earlier StateAt is kept. inProgress only
    // lifts a session out of Unknown, and interrupted always sets Idle.
    bool failed=sqlite3_column_int64(statement,4)!=0||status=="failed";
    if(failed){session.State=SessionState.Error;session.Activity="Codex ha indicado que el turno ha fallado";if(completed>0)session.StateAt=epoch.AddSeconds(completed);}
    else if(status=="completed"&&session.State!=SessionState.Done){session.State=SessionState.Done;session.Activity="Turno completado";if(completed>0)session.StateAt=epoch.AddSeconds(completed);}
    else if(status=="inProgress"&&session.State==SessionState.Unknown){session.State=SessionState.Working;session.Activity="Turno en curso";session.StateAt=session.StartedAt;}
    else if(status=="interrupted"){session.State=SessionState.Idle;session.Activity="Turno interrumpido";}
   }
   catch(DllNotFoundException){unavailable=true;}
   catch(EntryPointNotFoundException){unavailable=true;}
   catch(Exception error){Diagnostics.Log("history",error);}
   finally{if(statement!=IntPtr.Zero)sqlite3_finalize(statement);if(db!=IntPtr.Zero)sqlite3_close(db);}
  }
 }

 /// <summary>
 /// One stored event. ProcessId together with ProcessStart identifies the owning process even if
 /// the id is later reused.
 /// </summary>
 public sealed class HookEvent{
  public DateTime Stamp;public int ProcessId;public long ProcessStart;
  public string SessionId="",Event="",Cwd="",TurnId="";
 }

 public static class HookBridge{
  /// <summary>
  /// Accepted event names. The list is also used to build the hook template and to filter stored
  /// records.
  /// </summary>
  static readonly string[] Events={"SessionStart","UserPromptSubmit","PermissionRequest","PreToolUse","PostToolUse","Stop","Interrupt","SessionEnd"};
  /// <summary>
  /// Always returns 0, and errors are swallowed. A file named after the session is written only for
  /// a valid id, a listed event and a found ancestor.
  /// </summary>
  public static int Receive(string directory){
   try{
    using(var stream=Console.OpenStandardInput())
    using(var reader=new StreamReader(stream,Encoding.UTF8)){
     // At most 1,048,576 characters are read; longer input is cut off before parsing.
     char[] body=new char[1024*1024];int count=0,read;
     while(count<body.Length&&(read=reader.Read(body,count,body.Length-count))>0)count+=read;
     var data=Json.Parse(new string(body,0,count));
     string session=Json.String(data,"session_id"),name=Json.String(data,"hook_event_name");
     // The id pattern allows 1 to 100 letters, digits, underscores or hyphens, so the id can be
     // used as a file name without separators.
     if(!Regex.IsMatch(session,"^[a-zA-Z0-9_-]{1,100}$")||!Events.Contains(name))return 0;
     // A SessionStart whose source is compact writes nothing.
     if(name=="SessionStart"&&Json.String(data,"source")=="compact")return 0;
     int owner=Native.FindCodexAncestor();if(owner==0)return 0;
     var hook=new HookEvent{SessionId=session,Event=name,Cwd=Json.String(data,"cwd"),TurnId=Json.String(data,"turn_id"),Stamp=DateTime.UtcNow,ProcessId=owner,ProcessStart=Native.ProcessStart(owner)};
     // The temp name includes this process id, so parallel hooks never share a temp file. The move
     // then replaces the target in one step, and the finally block removes the temp if the move
     // failed.
     Directory.CreateDirectory(directory);string file=Path.Combine(directory,session+".json"),temp=file+"."+Process.GetCurrentProcess().Id+".tmp";File.WriteAllText(temp,Json.Serialize(hook),new UTF8Encoding(false));
     try{Native.CommitFile(temp,file);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
   }catch{}
   return 0;
  }
  /// <summary>
  /// Returns records keyed by session id, ignoring case; a later file with the same id replaces an
  /// earlier one.
  /// </summary>
  public static Dictionary<string,HookEvent> ReadLive(string directory){
   var result=new Dictionary<string,HookEvent>(StringComparer.OrdinalIgnoreCase);
   if(!Directory.Exists(directory))return result;
   // Looks at no more than 512 files and skips any over 16384 bytes. Unreadable or malformed files
   // are ignored.
   foreach(var file in Directory.EnumerateFiles(directory,"*.json").Take(512)){
    try{
     if(new FileInfo(file).Length>16384)continue;
     var hook=Json.Serializer().Deserialize<HookEvent>(File.ReadAllText(file,Encoding.UTF8));
     // Keeps a record only if its event is listed, its id matches the pattern, and its process
     // still reports the stored creation time.
     if(hook!=null&&Events.Contains(hook.Event)&&Regex.IsMatch(hook.SessionId,"^[a-zA-Z0-9_-]{1,100}$")&&Native.IsSameProcess(hook.ProcessId,hook.ProcessStart))result[hook.SessionId]=hook;
    }catch{}
   }
   return result;
  }
  /// <summary>
  /// Maps one event onto the session. Events without a case, such as SessionEnd, keep the state and
  /// activity but still move StateAt and LastEvent.
  /// </summary>
  public static void Apply(HookEvent hook,Session session){
   // Cwd and Project are set only once, from the first record that has a cwd. Project is the last
   // path part after trailing slashes are trimmed, so C:\work\app\ gives app.
   if(session.Cwd==""&&hook.Cwd!=""){session.Cwd=hook.Cwd;session.Project=Path.GetFileName(hook.Cwd.TrimEnd('\\','/'));}
   switch(hook.Event){
    case "SessionStart": session.State=SessionState.Idle;session.Activity="Sesión abierta";break;
    // Only a submitted prompt resets StartedAt, so tool events keep the turn's start.
    case "UserPromptSubmit": session.StartedAt=hook.Stamp;session.State=SessionState.Working;session.Activity="Trabajando";break;
    case "PreToolUse": case "PostToolUse": session.State=SessionState.Working;session.Activity="Trabajando";break;
    case "PermissionRequest": session.State=SessionState.Attention;session.Activity="Esperando tu aprobación";break;
    case "Stop": session.State=SessionState.Done;session.Activity="Turno completado";break;
    case "Interrupt": session.State=SessionState.Idle;session.Activity="Turno interrumpido";break;
   }
   // Runs for every event, including the ones the switch ignores.
   session.StateAt=hook.Stamp;session.LastEvent=hook.Stamp;
  }
  /// <summary>
  /// Writes a hook configuration in which every listed event runs the executable with --hook and
  /// --data-dir, both paths quoted, with timeout 3; backslashes that end the data directory are
  /// doubled so they do not escape its closing quote. An existing destination file is overwritten.
  /// </summary>
  public static void WriteTemplate(string executable,string dataDirectory,string destination){
   string command="\""+executable+"\" --hook --data-dir \""+Regex.Replace(dataDirectory,@"(\\+)$","$1$1")+"\"";
   var events=new Dictionary<string,object>();
   foreach(var name in Events)events[name]=new[]{new{hooks=new[]{new{type="command",command=command,timeout=3}}}};
   File.WriteAllText(destination,Json.Serialize(new{description="Codex Tab: avisos locales de estado. No modifica ni aprueba acciones.",hooks=events}),new UTF8Encoding(false));
  }
 }

 /// <summary>
 /// Nothing is written while DirectoryPath is empty, and any IO failure is swallowed.
 /// </summary>
 public static class Diagnostics {
  static readonly object Sync=new object();
  public static string DirectoryPath="";
  public static void Log(string context,Exception error){
   if(DirectoryPath=="")return;
   try{
    lock(Sync){
     Directory.CreateDirectory(DirectoryPath);string file=Path.Combine(DirectoryPath,"diagnostics.log");
     // Once the log passes 131072 bytes it is emptied before appending. Only the time, the context
     // and the exception type name are written, never the message.
     if(File.Exists(file)&&new FileInfo(file).Length>128*1024)File.WriteAllText(file,"");
     File.AppendAllText(file,DateTime.UtcNow.ToString("O")+" "+context+" "+error.GetType().Name+Environment.NewLine);
    }
   }catch{}
  }
 }

 /// <summary>
 /// Entry point. It applies the same checks as Receive but writes one file per session and event
 /// name, guarded by a named mutex and a stamp check so that an older launch never overwrites a
 /// newer record.
 /// </summary>
 public static class LedHookClient {
  /// <summary>
  /// Overwrites client-health.json with the latest stage, detail and UTC time; failures are
  /// ignored.
  /// </summary>
  static void Health(string directory,string stage,string detail){
   try{Directory.CreateDirectory(directory);File.WriteAllText(Path.Combine(directory,"client-health.json"),Json.Serialize(new{Stage=stage,Detail=detail,At=DateTime.UtcNow.ToString("O")}),new UTF8Encoding(false));}catch{}
  }
  [STAThread] public static int Main(string[] args){
   string codexHome=Environment.GetEnvironmentVariable("CODEX_HOME");
   // CODEX_HOME is used when it is set and not blank; otherwise the folder is .codex under the
   // user profile.
   if(string.IsNullOrWhiteSpace(codexHome))codexHome=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   string directory=Path.Combine(codexHome,"led-events");
   try{
    bool test=args.Contains("--test");
    // Each --events-dir followed by a value replaces the directory, so the last one wins; a
    // trailing flag with no value is ignored.
    for(int i=0;i+1<args.Length;i++)if(args[i]=="--events-dir")directory=Path.GetFullPath(args[i+1]);
    // The started stage is written only when no health file exists yet, so it never overwrites a
    // later stage.
    if(!File.Exists(Path.Combine(directory,"client-health.json")))Health(directory,"started","");
    string body;
    using(var reader=new StreamReader(Console.OpenStandardInput(),Encoding.UTF8)){
     char[] buffer=new char[1024*1024];int count=0,read;
     while(count<buffer.Length&&(read=reader.Read(buffer,count,buffer.Length-count))>0)count+=read;
     body=new string(buffer,0,count);
    }
    var data=Json.Parse(body);
    string session=Json.String(data,"session_id"),name=Json.String(data,"hook_event_name");
    string[] events={"SessionStart","UserPromptSubmit","PermissionRequest","PreToolUse","PostToolUse","Stop","Interrupt","SessionEnd"};
    // Rejected input records the top-level keys seen, or null when nothing parsed.
    if(!Regex.IsMatch(session,"^[a-zA-Z0-9_-]{1,100}$")||!events.Contains(name)){Health(directory,"schema",data==null?"null":string.Join(",",data.Keys));return 0;}
    if(name=="SessionStart"&&Json.String(data,"source")=="compact")return 0;
    int owner=Native.FindCodexAncestor();if(owner<=0){Health(directory,"owner","No live Codex ancestor");return 0;}
    // The stamp is this helper's own creation time, not the time of writing, so concurrent hooks
    // are ordered by when they were launched. A value of 0 means failure, and nothing is written.
    long ownerStart=Native.ProcessStart((int)Native.GetCurrentProcessId());if(ownerStart<=0)return 0;
    var observed=new DateTime(ownerStart,DateTimeKind.Utc);
    // Synthetic marks records made with --test.
    var hook=new{SessionId=session,Event=name,Cwd=Json.String(data,"cwd"),TurnId=Json.String(data,"turn_id"),Tool=Json.String(data,"tool_name"),Stamp=observed.ToString("O"),ProcessId=owner,ProcessStart=Native.ProcessStart(owner),Synthetic=test};
    Directory.CreateDirectory(directory);string file=Path.Combine(directory,session+"-"+name+".json");
    // The mutex is named per session and event, so it serialises writers of the same file. It
    // waits 100 ms and then gives up, returning 0.
    using(var sameLifecycle=new System.Threading.Mutex(false,@"Local\CodexLedHook."+session+"."+name)){
     bool held=false;
     try{
      // An abandoned mutex is still owned after the exception, so it counts as held and is
      // released below.
      try{held=sameLifecycle.WaitOne(100);}catch(System.Threading.AbandonedMutexException){held=true;}
      if(!held)return 0;
      // An existing record stamped at or after this launch wins, and nothing is written. An
      // unreadable old file is ignored and replaced.
      if(File.Exists(file)){try{var old=Json.Parse(File.ReadAllText(file,Encoding.UTF8));if(Json.Time(Json.String(old,"Stamp"))>=observed)return 0;}catch{}}
      string temp=file+"."+Native.GetCurrentProcessId()+".tmp";
      try{File.WriteAllText(temp,Json.Serialize(hook),new UTF8Encoding(false));Native.CommitFile(temp,file);}finally{if(File.Exists(temp))File.Delete(temp);}
     } finally {if(held)sameLifecycle.ReleaseMutex();}
    }
   }
   catch(Exception error){Health(directory,"exception",error.GetType().Name);}
   // Always returns 0; failures show only in the health file.
   return 0;
  }
 }
}
