/*
 * Entry point of CodexLedMonitor.exe, the helper that the LED app starts with --controlled. It
 * polls CodexMonitor over the Codex folder once per interval and writes each snapshot as one JSON
 * line. Intervals in milliseconds arrive as lines on standard input and take effect at once; the
 * helper ends when its standard input closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CodexTab {
 public static class LedMonitorHelper {
  static readonly object Sync=new object();
  static int interval=400;
  static bool open=true;
  public static int Main(string[] args){
   if(!args.Contains("--controlled")){Console.Error.WriteLine("Uso: CodexLedMonitor.exe --controlled");return 1;}
   // The Codex folder as LedHookClient finds it.
   string home=Environment.GetEnvironmentVariable("CODEX_HOME");
   if(string.IsNullOrWhiteSpace(home))home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   Diagnostics.DirectoryPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CodexLed");
   new Thread(ReadIntervals){IsBackground=true}.Start();
   var output=new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true};
   using(var monitor=new CodexMonitor(home,Path.Combine(home,"led-events"))){
    while(true){
     output.WriteLine(Line(monitor.Poll(false)));
     lock(Sync){if(open)Monitor.Wait(Sync,interval);if(!open)return 0;}
    }
   }
  }
  static void ReadIntervals(){
   string line;int value;
   while((line=Console.In.ReadLine())!=null)if(int.TryParse(line.Trim(),out value)&&value>0)lock(Sync){interval=value;Monitor.PulseAll(Sync);}
   lock(Sync){open=false;Monitor.PulseAll(Sync);}
  }
  static string Stamp(DateTime value){return value==DateTime.MinValue?"":value.ToUniversalTime().ToString("O");}
  /// <summary>
  /// One snapshot in the form the LED app reads into its MonitorSnapshot.
  /// </summary>
  public static string Line(MonitorSnapshot snapshot){
   return Json.Serialize(new{unsupported=snapshot.UnsupportedFiles,at=Stamp(snapshot.At),status=snapshot.Status,sessions=snapshot.Sessions.Select(s=>new{id=s.Id,project=s.Project,state=s.State.ToString().ToLowerInvariant(),state_at=Stamp(s.StateAt),started_at=Stamp(s.StartedAt),activity=s.Activity,turn_id=s.TurnId,source="monitor"}).ToArray()});
  }
 }
}
