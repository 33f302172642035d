/*
 * Tracks open assistant sessions by tailing their JSON-lines rollout files and turning each record
 * into a per-session state. CodexMonitor.Poll drives everything. It finds sessions whose lock
 * files are held by matching processes, or that HookBridge reports live, and lets one
 * RolloutReader per session read only the bytes appended since its Offset. It then copies each
 * reader's Session, overlays history and newer hook events, and returns a sorted MonitorSnapshot.
 * The file watcher and the periodic rescan share the id-to-path index and the changed-id set under
 * indexLock, while Preferences persists settings and which session states the user has already
 * acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexTab
{
    public static class Json
    {
        public static JavaScriptSerializer Serializer()
        {
            // A new serializer is built on every call, with limits large enough that a line up to
            // RolloutReader.MaxLine can be parsed.
            return new JavaScriptSerializer { MaxJsonLength = RolloutReader.MaxLine, RecursionLimit = 80 };
        }

        public static Dictionary<string, object> Parse(string text)
        {
            // Valid JSON that is not an object, such as an array or a number, gives null rather
            // than an exception; malformed text still throws, and Feed catches that.
            return Serializer().DeserializeObject(text) as Dictionary<string, object>;
        }
        public static string String(Dictionary<string, object> obj, string key)
        {
            // A missing object, a missing key or a non-string value all give an empty string, so
            // callers compare and call string methods without null checks; a numeric "id" gives
            // "".
            object value; return obj != null && obj.TryGetValue(key, out value) && value is string ? (string)value : "";
        }
        public static Dictionary<string, object> Object(Dictionary<string, object> obj, string key)
        {
            // Gives null when the key is absent or its value is not a JSON object; String and
            // Number both accept that null.
            object value; return obj != null && obj.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }
        public static long Number(Dictionary<string, object> obj, string key)
        {
            long result; object value;
            // The value goes through invariant text, so the integer 42 and the string "42" both
            // give 42, while fractions, booleans, absent keys and out-of-range numbers give 0.
            return obj != null && obj.TryGetValue(key, out value) && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result) ? result : 0;
        }
        public static DateTime Time(string text)
        {
            DateTime result;
            // RoundtripKind keeps an explicit offset or Z before the conversion to UTC, and a
            // stamp without a zone is read as local time; empty or unparseable text gives
            // DateTime.MinValue, which callers treat as no timestamp.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result.ToUniversalTime() : DateTime.MinValue;
        }
        public static string Serialize(object obj)
        {
            return Serializer().Serialize(obj);
        }

    }

    /// <summary>
    /// One session's display state. RolloutReader mutates a single instance, while CodexMonitor
    /// hands out Copy results, so returned snapshots do not change under later polls; the copy is
    /// shallow, and Poll replaces Owners on it.
    /// </summary>
    public sealed class Session
    {
        public string Id = "", Project = "Codex", Cwd = "", Origin = "Codex local", Activity = "Estado todavía no disponible", TurnId = "", Path = "";
        public SessionState State = SessionState.Unknown;
        /// <summary>
        /// MinValue in these stamps means not seen yet. StateAt moves only when State changes, or
        /// when a completion or compaction forces it, and together with TurnId it forms the review
        /// key in Preferences.
        /// </summary>
        public DateTime LastEvent = DateTime.MinValue, StateAt = DateTime.MinValue, StartedAt = DateTime.MinValue;
        public int[] Owners = new int[0];
        /// <summary>
        /// IsLive is set only on copies made by CodexMonitor.Poll; IsSubagent comes from the
        /// session_meta source.
        /// </summary>
        public bool IsSubagent, IsLive;
        public Session Copy() { return (Session)MemberwiseClone(); }
        /// <summary>
        /// Unknown, and any state not listed, falls to the default text.
        /// </summary>
        public string Label { get { switch (State) { case SessionState.Idle: return "En reposo"; case SessionState.Working: return "Trabajando"; case SessionState.Attention: return "Necesita tu atención"; case SessionState.Done: return "Respuesta lista"; case SessionState.Error: return "El turno ha fallado"; default: return "Estado no disponible"; } } }
    }

    /// <summary>
    /// Parses one rollout file incrementally. Offset is the byte position consumed so far; bytes
    /// after the last newline wait in partial until their line ends, so a record split across two
    /// polls is parsed once and whole. Value is updated in place and never replaced.
    /// </summary>
    public sealed class RolloutReader
    {
        /// <summary>
        /// Caps the bytes read in one Poll, so a large backlog is worked off over several polls; it
        /// is also the size of the tail taken from a big file on its first read.
        /// </summary>
        const int ReadBudget = 2 * 1024 * 1024;
        /// <summary>
        /// Lines longer than this are dropped whole and counted as malformed instead of being
        /// buffered.
        /// </summary>
        internal const int MaxLine = 16 * 1024 * 1024;
        public long Offset;
        public int MalformedLines { get; private set; }
        public readonly Session Value = new Session();
        byte[] partial = new byte[0];
        /// <summary>
        /// Holds the call_id of an outstanding request_user_input call; asyncQuestion marks the
        /// async variant, whose Attention state survives tool calls and outputs.
        /// </summary>
        string pendingQuestion = "";
        bool asyncQuestion;
        /// <summary>
        /// Set once an unfinished line has passed MaxLine; every byte up to its newline is then
        /// skipped.
        /// </summary>
        bool discardLongLine;
        /// <summary>
        /// Length and write time seen at the end of the last Poll; -1 and MinValue mean no poll has
        /// finished yet.
        /// </summary>
        long knownLength = -1;
        DateTime writeTime;
        public RolloutReader(string path) { Value.Path = path; }

        /// <summary>
        /// Reads newly appended bytes and can be called often: a file that is fully consumed and
        /// unchanged in length and write time returns before it is opened. When the file shrinks,
        /// or keeps its length with a new write time, Reset starts again from byte zero.
        /// </summary>
        public void Poll()
        {
            FileInfo info = new FileInfo(Value.Path);
            if (!info.Exists) return;
            if (info.Length == knownLength && Offset == info.Length && info.LastWriteTimeUtc == writeTime) return;
            // Same-size writes are possible when entries with equal lengths replace an active tool log.
            if (info.Length < Offset || (info.Length == Offset && writeTime != DateTime.MinValue && info.LastWriteTimeUtc != writeTime)) Reset();
            // FileShare.ReadWrite and Delete let the writing process keep appending, and even
            // rename or delete the file, while it is open here.
            using (FileStream stream = new FileStream(Value.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // On the first read of a file larger than ReadBudget, only the metadata line and
                // the last ReadBudget bytes are parsed. For a 5 MiB file, line one yields
                // session_meta, the position jumps to 3 MiB and then moves past the next newline,
                // so parsing starts on a whole record.
                if (Offset == 0 && stream.Length > ReadBudget)
                {
                    string metadata = ReadFirstLine(stream, 128 * 1024);
                    if (metadata != null) Feed(metadata);
                    stream.Position = Math.Max(0, stream.Length - ReadBudget);
                    // Skips the rest of the line cut by the jump; if no newline follows, the
                    // position ends at the file end and nothing from the tail is parsed.
                    for (int value; (value = stream.ReadByte()) != -1 && value != '\n';) {}
                    Offset = stream.Position;
                }
                stream.Position = Offset;
                byte[] buffer = new byte[65536];
                int total = 0, read;
                // Stops after ReadBudget bytes even if more remain. The next Poll continues from
                // Offset, and because Offset then differs from the stored length, the early return
                // does not fire.
                while (total < ReadBudget && (read = stream.Read(buffer, 0, Math.Min(buffer.Length, ReadBudget - total))) > 0)
                {
                    Consume(buffer, read);
                    Offset += read;
                    total += read;
                }
            }
            // Taken from the FileInfo captured before reading, so growth during the read shows up
            // as a different length next time.
            knownLength = info.Length;
            writeTime = info.LastWriteTimeUtc;
        }

        /// <summary>
        /// Returns the first line without its newline and BOM, or null when no newline comes within
        /// limit bytes or before the stream ends. Reading byte by byte leaves the stream just past
        /// the newline.
        /// </summary>
        static string ReadFirstLine(Stream stream, int limit)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                int value;
                while (buffer.Length < limit && (value = stream.ReadByte()) >= 0)
                {
                    if (value == '\n') return Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF');
                    buffer.WriteByte((byte)value);
                }
            }
            return null;
        }

        /// <summary>
        /// Splits a chunk on newline bytes and joins each line with bytes left from earlier chunks.
        /// If partial holds "ab" and the chunk is "c\nde", then "abc" is fed and partial becomes
        /// "de". Splitting on the byte 0x0A keeps multi-byte UTF-8 sequences intact across chunk
        /// edges.
        /// </summary>
        void Consume(byte[] data, int length)
        {
            int start = 0;
            for (int i = 0; i < length; i++)
            {
                if (data[i] != '\n') continue;
                int count = i - start;
                // A line is fed only if none of it was discarded and its joined size fits MaxLine;
                // otherwise it counts as malformed. Either way its newline ends the discard.
                if (!discardLongLine && partial.Length + count <= MaxLine)
                {
                    byte[] line = new byte[partial.Length + count];
                    Buffer.BlockCopy(partial, 0, line, 0, partial.Length);
                    Buffer.BlockCopy(data, start, line, partial.Length, count);
                    Feed(Encoding.UTF8.GetString(line).TrimStart('\uFEFF'));
                }
                else MalformedLines++;
                partial = new byte[0]; discardLongLine = false; start = i + 1;
            }
            if (start >= length) return;
            if (discardLongLine) return;
            // The unfinished remainder would exceed MaxLine, so it is dropped now, and discarding
            // continues up to the next newline.
            if (partial.Length + length - start > MaxLine) { discardLongLine = true; partial = new byte[0]; return; }
            byte[] next = new byte[partial.Length + length - start];
            Buffer.BlockCopy(partial, 0, next, 0, partial.Length);
            Buffer.BlockCopy(data, start, next, partial.Length, length - start);
            partial = next;
        }

        /// <summary>
        /// Returns to the state before any read but keeps Id, Cwd, Project, Origin and IsSubagent,
        /// which change again only if the metadata line is parsed once more.
        /// </summary>
        void Reset()
        {
            Offset = 0; partial = new byte[0]; pendingQuestion = ""; asyncQuestion = false; discardLongLine = false;
            Value.State = SessionState.Unknown; Value.TurnId = ""; Value.LastEvent = Value.StateAt = Value.StartedAt = DateTime.MinValue;
            Value.Activity = "Estado todavía no disponible";
        }

        /// <summary>
        /// StateAt records when the current state was entered, so activity-text updates within one
        /// state leave it alone.
        /// </summary>
        void Set(SessionState state, string activity, DateTime stamp)
        {
            if (Value.State != state) Value.StateAt = stamp;
            Value.State = state; Value.Activity = activity;
        }

        /// <summary>
        /// Compaction shows as Working only for sessions that were working, waiting or unknown,
        /// while Done, Error and Idle stay. It drops any pending question and sets StateAt even
        /// when the state was already Working.
        /// </summary>
        void Compact(DateTime stamp)
        {
            if (Value.State != SessionState.Working && Value.State != SessionState.Attention && Value.State != SessionState.Unknown) return;
            pendingQuestion = ""; asyncQuestion = false; Set(SessionState.Working, "Reorganizando el contexto", stamp);
            Value.StateAt = stamp;
        }

        /// <summary>
        /// Applies one JSON record. Records without an object payload are ignored, and parse
        /// failures are counted as malformed. A missing timestamp falls back to the last event
        /// time, or to the current time for the very first record.
        /// </summary>
        public void Feed(string line)
        {
            Dictionary<string, object> obj;
            try { obj = Json.Parse(line); }
            catch (ArgumentException) { MalformedLines++; return; }
            catch (InvalidOperationException) { MalformedLines++; return; }
            if (obj == null) return;
            string type = Json.String(obj, "type");
            Dictionary<string, object> payload = Json.Object(obj, "payload");
            if (payload == null) return;
            DateTime stamp = Json.Time(Json.String(obj, "timestamp"));
            if (stamp == DateTime.MinValue) stamp = Value.LastEvent == DateTime.MinValue ? DateTime.UtcNow : Value.LastEvent;
            string subtype = Json.String(payload, "type");

            // token_count and thread_settings_applied events are not activity, so they cannot
            // advance LastEvent; LastEvent never moves backwards, even when records arrive out of
            // time order.
            bool significant = type == "session_meta" || type == "response_item" || type == "compacted" || (type == "event_msg" && subtype != "token_count" && subtype != "thread_settings_applied");
            if (significant) Value.LastEvent = stamp > Value.LastEvent ? stamp : Value.LastEvent;

            if (type == "compacted") { Compact(stamp); return; }
            if (type == "session_meta")
            {
                Value.Id = Json.String(payload, "id");
                Value.Cwd = Json.String(payload, "cwd");
                // Strips the extended-length prefix, then takes the last path segment: a cwd
                // ending in "\repo\" gives the project "repo", and an empty or blank name falls
                // back to the default.
                if (Value.Cwd.StartsWith(@"\\?\")) Value.Cwd = Value.Cwd.Substring(4);
                Value.Project = Path.GetFileName(Value.Cwd.TrimEnd('\\', '/'));
                if (string.IsNullOrWhiteSpace(Value.Project)) Value.Project = "Codex";
                object source; payload.TryGetValue("source", out source);
                // source is either an object, which marks a subagent when it has a "subagent" key,
                // or a plain string naming the client. Unknown strings give the generic origin,
                // and the subagent origin overrides both.
                Value.IsSubagent = source is Dictionary<string, object> && ((Dictionary<string, object>)source).ContainsKey("subagent");
                string sourceName = source as string ?? "";
                Value.Origin = sourceName == "cli" ? "Codex CLI" : sourceName == "vscode" ? "Codex local" : "Codex";
                if (Value.IsSubagent) Value.Origin = "Subagente";
                return;
            }
            if (type == "event_msg")
            {
                switch (subtype)
                {
                    case "task_started": case "turn_started":
                        // A new turn resets TurnId and StartedAt and drops any pending question.
                        Value.TurnId = Json.String(payload, "turn_id"); Value.StartedAt = stamp;
                        pendingQuestion = ""; asyncQuestion = false;
                        Set(SessionState.Working, "Preparando el siguiente paso", stamp); break;
                    case "user_message":
                        // A user message inside a running or waiting turn keeps that turn's id and
                        // start time; otherwise it begins a new turn with the payload's turn_id,
                        // which is empty if absent.
                        if (Value.State != SessionState.Working && Value.State != SessionState.Attention) { Value.TurnId = Json.String(payload, "turn_id"); Value.StartedAt = stamp; }
                        pendingQuestion = ""; asyncQuestion = false; Set(SessionState.Working, "Preparando el siguiente paso", stamp); break;
                    case "task_complete": case "turn_complete": case "turn_finished":
                        pendingQuestion = ""; asyncQuestion = false;
                        // StateAt is forced even when the state was already Done, so a second
                        // completion produces a new review key and the session shows as unreviewed
                        // again. A status of "failed" maps to Error.
                        Set(Json.String(payload, "status") == "failed" ? SessionState.Error : SessionState.Done, "Turno completado", stamp); Value.StateAt = stamp; break;
                    case "turn_aborted": case "task_aborted": case "turn_cancelled":
                        pendingQuestion = ""; asyncQuestion = false;
                        Set(SessionState.Idle, "Turno interrumpido", stamp); break;
                    case "error": case "turn_error": case "task_error": case "fatal_error":
                        // Errors leave any pending question in place.
                        Set(SessionState.Error, "Codex ha comunicado un error", stamp); break;
                    case "exec_approval_request": case "apply_patch_approval_request": case "approval_request":
                        Set(SessionState.Attention, "Esperando tu aprobación", stamp); break;
                    case "request_user_input": case "input_required": case "user_input_required":
                        Set(SessionState.Attention, "Esperando tu respuesta", stamp); break;
                    case "context_compacted":
                        Compact(stamp); break;
                    case "item_started": case "item_completed":
                        Dictionary<string, object> item = Json.Object(payload, "item");
                        // item may be absent; String then gives "" and nothing changes. Types are
                        // lower-cased, so both camel and snake spellings of compaction match.
                        string itemType = Json.String(item, "type").ToLowerInvariant();
                        if (itemType == "contextcompaction" || itemType == "context_compaction") Compact(stamp);
                        else if (Value.State == SessionState.Working)
                        {
                            // Item progress only refines the activity text of a Working session
                            // and never changes the state.
                            if (itemType == "reasoning") Value.Activity = "Pensando en el siguiente paso";
                            else if (itemType == "agentmessage") Value.Activity = "Preparando la respuesta";
                            else if (itemType.Contains("tool") || itemType.Contains("command")) Value.Activity = "Ejecutando herramientas";
                        }
                        break;
                }
            }
            else if (type == "response_item")
            {
                // Any tool call other than a question switches to Working, except while an async
                // question is pending, which keeps the session in Attention.
                if (subtype == "function_call" || subtype == "custom_tool_call")
                {
                    string name = Json.String(payload, "name");
                    // Only the part after the last dot is compared, so namespaced tool names also
                    // match.
                    string shortName = name.Split('.').Last();
                    if (shortName == "request_user_input" || shortName == "request_user_input_async")
                    {
                        pendingQuestion = Json.String(payload, "call_id"); asyncQuestion = shortName.EndsWith("_async");
                        Set(SessionState.Attention, "Esperando tu respuesta", stamp);
                    }
                    else if (Value.State != SessionState.Attention || !asyncQuestion) Set(SessionState.Working, "Ejecutando herramientas", stamp);
                }
                else if (subtype == "function_call_output" || subtype == "custom_tool_call_output")
                {
                    // Only a synchronous question is answered by its matching output; an async
                    // question stays until a turn event or a user message clears it.
                    if (!asyncQuestion && pendingQuestion != "" && Json.String(payload, "call_id") == pendingQuestion)
                    {
                        pendingQuestion = ""; Set(SessionState.Working, "Continuando el trabajo", stamp);
                    }
                }
                else if (subtype == "reasoning" && Value.State == SessionState.Working) Value.Activity = "Pensando en el siguiente paso";
                else if (subtype == "message" && Json.String(payload, "role") == "user")
                {
                    pendingQuestion = ""; asyncQuestion = false;
                    // StartedAt moves only when no turn is running, so a follow-up message in
                    // mid-turn keeps the original start.
                    if (Value.StartedAt == DateTime.MinValue || Value.State != SessionState.Working) Value.StartedAt = stamp;
                    Set(SessionState.Working, "Preparando el siguiente paso", stamp);
                }
            }
        }
    }

    public sealed class Preferences
    {
        public string Edge = "right", Monitor = "", CodexHome = "";
        public double Position = 0.4;
        public bool Pinned, Notifications = true, Sound, Topmost = true, ShowSubagents;
        /// <summary>
        /// Maps a session id to the review key of the state the user last acknowledged.
        /// </summary>
        public Dictionary<string, string> Reviewed = new Dictionary<string, string>();

        public static Preferences Load(string path)
        {
            try
            {
                // Any read or parse failure, including a missing file, gives defaults. An
                // unrecognized Edge becomes right, and Position is clamped to 0..1, so 1.7 becomes
                // 1 and NaN becomes 0.4.
                Preferences result = Json.Serializer().Deserialize<Preferences>(File.ReadAllText(path, Encoding.UTF8));
                if (result == null) return new Preferences();
                if (!new[] { "right", "left", "top", "bottom" }.Contains(result.Edge)) result.Edge = "right";
                if (double.IsNaN(result.Position) || double.IsInfinity(result.Position)) result.Position = 0.4;
                result.Position = Math.Max(0, Math.Min(1, result.Position));
                if (result.Reviewed == null) result.Reviewed = new Dictionary<string, string>();
                return result;
            }
            catch { return new Preferences(); }
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            // Writes a sibling .tmp file without a BOM, then hands both paths to
            // Native.CommitFile.
            File.WriteAllText(temporary, Json.Serialize(this), new UTF8Encoding(false));
            Native.CommitFile(temporary, path);
        }

        /// <summary>
        /// A session counts as reviewed only while its TurnId and StateAt match what Review stored;
        /// entering a new state changes StateAt and clears it.
        /// </summary>
        public bool IsReviewed(Session session) { string value; return Reviewed.TryGetValue(session.Id, out value) && value == ReviewKey(session); }
        public void Review(Session session)
        {
            Reviewed[session.Id] = ReviewKey(session);
            // Past 300 entries, keeps the last 250 of the key enumeration, so 301 entries lose the
            // 51 oldest. The kept ones go into a new dictionary, which leaves no freed slots for
            // later keys to fill, so new keys stay at the end of the enumeration.
            if (Reviewed.Count > 300) Reviewed = Reviewed.Skip(Reviewed.Count - 250).ToDictionary(p => p.Key, p => p.Value);
        }
        /// <summary>
        /// The round-trip format keeps full tick precision, so two states entered within the same
        /// second still give different keys.
        /// </summary>
        static string ReviewKey(Session s) { return s.TurnId + ":" + s.StateAt.ToString("O"); }
    }

    public sealed class MonitorSnapshot
    {
        public Session[] Sessions = new Session[0];
        public string Status = "Conectando con Codex…";
        public DateTime At = DateTime.UtcNow;
        public int UnsupportedFiles;
    }

    /// <summary>
    /// Builds snapshots of live sessions. readers and ownership are read and written only by Poll,
    /// while watcher callbacks touch only paths and changed, under indexLock.
    /// </summary>
    public sealed class CodexMonitor : IDisposable
    {
        /// <summary>
        /// Takes the trailing GUID of a rollout file name as the session id; files without one are
        /// never indexed.
        /// </summary>
        static readonly Regex IdPattern = new Regex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\.jsonl$", RegexOptions.Compiled);
        readonly string home;
        readonly string bridgeDirectory;
        /// <summary>
        /// Session id to rollout path, written by watcher callbacks and by the rescan, so every
        /// access holds indexLock.
        /// </summary>
        readonly Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, RolloutReader> readers = new Dictionary<string, RolloutReader>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Ownership> ownership = new Dictionary<string, Ownership>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids whose rollout was written since Poll last consumed them.
        /// </summary>
        readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached owning PIDs of one lock, each with its Native.ProcessStart value for
        /// Native.IsSameProcess checks, and the time a recheck becomes due.
        /// </summary>
        sealed class Ownership { public int[] Pids; public long[] Starts; public DateTime NextCheck; }
        readonly object indexLock = new object();
        DateTime nextIndex;
        FileSystemWatcher watcher;
        public bool MeasureTimings;
        /// <summary>
        /// When true, once a cached entry has been rebuilt in a poll, later entries that are due
        /// but still alive keep their cache until a following poll.
        /// </summary>
        public bool SpreadOwnershipChecks = true;
        public readonly Dictionary<string, double> Timings = new Dictionary<string, double>();

        /// <summary>
        /// Watching starts only if the sessions folder exists now; otherwise, or when the watcher
        /// cannot be created, the 30-second rescan in UpdateIndex is the only source of paths.
        /// </summary>
        public CodexMonitor(string home, string bridgeDirectory)
        {
            this.home = home; this.bridgeDirectory = bridgeDirectory;
            string sessions = Path.Combine(home, "sessions");
            if (Directory.Exists(sessions))
            {
                try
                {
                    watcher = new FileSystemWatcher(sessions, "*.jsonl") { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    watcher.Created += (s, e) => IndexPath(e.FullPath);
                    watcher.Renamed += (s, e) => IndexPath(e.FullPath);
                    // A write only marks the id as changed and does not update its path, which
                    // Created, Renamed and the rescan handle.
                    watcher.Changed += (s, e) => {
                        Match match = IdPattern.Match(Path.GetFileName(e.FullPath));
                        if (match.Success) lock (indexLock) changed.Add(match.Groups[1].Value);
                    };
                    watcher.EnableRaisingEvents = true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        void IndexPath(string path)
        {
            Match match = IdPattern.Match(Path.GetFileName(path));
            // The latest path wins for an id, so a renamed or moved rollout replaces the earlier
            // entry.
            if (match.Success) lock (indexLock) paths[match.Groups[1].Value] = path;
        }

        void UpdateIndex()
        {
            // Full rescans run at most every 30 seconds; the next time is set before scanning, so
            // a missing folder also waits the full interval.
            if (DateTime.UtcNow < nextIndex) return;
            nextIndex = DateTime.UtcNow.AddSeconds(30);
            string sessions = Path.Combine(home, "sessions");
            if (!Directory.Exists(sessions)) return;
            foreach (string path in Directory.EnumerateFiles(sessions, "*.jsonl", SearchOption.AllDirectories)) IndexPath(path);
        }

        public MonitorSnapshot Poll(bool showSubagents)
        {
            Stopwatch total = MeasureTimings ? Stopwatch.StartNew() : null;
            if (total != null) Timings.Clear();
            MonitorSnapshot snapshot = new MonitorSnapshot();
            if (!Directory.Exists(home)) { snapshot.Status = "No se encuentra la carpeta de Codex"; return snapshot; }
            // Any failure inside returns a snapshot with no sessions and an error status; IO and
            // access errors are expected and not logged.
            try
            {
                UpdateIndex();
                if (total != null) Timings["index_ms"] = total.Elapsed.TotalMilliseconds;
                Dictionary<string, int[]> owners = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
                double nativeMs = 0, namesMs = 0;
                string locks = Path.Combine(home, "thread-writer-locks");
                HashSet<string> seenLocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool ownerChangedInPoll = false;
                if (Directory.Exists(locks))
                {
                    foreach (string file in Directory.EnumerateFiles(locks, "*.lock"))
                    {
                        // Lock files are named by session GUID; any other name is skipped.
                        string id = Path.GetFileNameWithoutExtension(file); Guid parsed; if (!Guid.TryParse(id, out parsed)) continue;
                        seenLocks.Add(id);
                        Ownership cached; bool hasCachedOwner = ownership.TryGetValue(id, out cached);
                        // Removing the id consumes the changed flag, so each burst of writes
                        // forces at most one recheck.
                        bool rolloutChanged; lock (indexLock) rolloutChanged = changed.Remove(id);
                        // Every cached PID must still be the same process for the cache to count
                        // as alive.
                        bool cachedOwnerAlive = hasCachedOwner && cached.Pids.Select((pid, i) => Native.IsSameProcess(pid, cached.Starts[i])).All(v => v);
                        // A Windows owner can exit while its on-disk lock remains. Rebuilding these candidates catches respawned owners quickly.
                        bool deadCachedOwner = !hasCachedOwner || !cachedOwnerAlive || (rolloutChanged && cached.Pids.Length == 0);
                        bool ownerDue = !hasCachedOwner || DateTime.UtcNow >= cached.NextCheck;
                        // A rollout write can prove a session is alive. Due rechecks of known owners are spread over several polls.
                        if (!deadCachedOwner && (!ownerDue || (SpreadOwnershipChecks && ownerChangedInPoll))) { if (cached.Pids.Length > 0) owners[id] = cached.Pids; continue; }
                        double nativeStart = total == null ? 0 : total.Elapsed.TotalMilliseconds;
                        // Null means owners could not be determined for this lock; it counts as
                        // unsupported, the id gets no owner in this poll, and its earlier cache
                        // entry is kept.
                        int[] locking = Native.FileOwners(file);
                        if (total != null) nativeMs += total.Elapsed.TotalMilliseconds - nativeStart;
                        if (locking == null) { snapshot.UnsupportedFiles++; continue; }
                        double namesStart = total == null ? 0 : total.Elapsed.TotalMilliseconds;
                        // Only processes accepted by Native.IsCodexProcess count as owners; a lock
                        // held by nothing that matches is cached with an empty list.
                        int[] current = locking.Where(Native.IsCodexProcess).ToArray();
                        // The next recheck comes after 2 seconds when owned and 5 when not; a
                        // rollout write can force an earlier recheck of an empty entry.
                        ownership[id] = new Ownership { Pids = current, Starts = current.Select(Native.ProcessStart).ToArray(), NextCheck = DateTime.UtcNow.AddSeconds(current.Length > 0 ? 2 : 5) };
                        // Only rebuilding an entry that was already cached defers others; first
                        // sightings never do.
                        if (hasCachedOwner) ownerChangedInPoll = true;
                        if (total != null) namesMs += total.Elapsed.TotalMilliseconds - namesStart;
                        if (current.Length > 0) owners[id] = current;
                    }
                }
                // Forget ownership for rollouts whose lock disappeared so closed threads cannot resurrect.
                foreach (string id in ownership.Keys.Where(key => !seenLocks.Contains(key)).ToArray()) ownership.Remove(id);
                Dictionary<string, HookEvent> bridge = HookBridge.ReadLive(bridgeDirectory);
                // A hook whose reporting process is still alive also makes its session live,
                // replacing any owner list found from the lock.
                foreach (HookEvent hook in bridge.Values)
                    if (hook.ProcessId > 0 && Native.IsSameProcess(hook.ProcessId, hook.ProcessStart)) owners[hook.SessionId] = new[] { hook.ProcessId };
                List<Session> live = new List<Session>();
                if (total != null) { Timings["owners_ms"] = total.Elapsed.TotalMilliseconds - Timings["index_ms"]; Timings["native_owners_ms"] = nativeMs; Timings["process_names_ms"] = namesMs; }
                double rolloutMs = 0, historyMs = 0;
                foreach (KeyValuePair<string, int[]> owner in owners)
                {
                    // A reader is recreated when the indexed path for its id changes, which
                    // restarts parsing from the start.
                    string path; lock (indexLock) paths.TryGetValue(owner.Key, out path);
                    // Live hook clients can resume quietly at any time; do not let startup path indexing hide them
                    if (path == null && !bridge.ContainsKey(owner.Key)) continue;
                    RolloutReader reader;
                    if (path != null)
                    {
                        if (!readers.TryGetValue(owner.Key, out reader) || reader.Value.Path != path) readers[owner.Key] = reader = new RolloutReader(path);
                        double rolloutStart = total == null ? 0 : total.Elapsed.TotalMilliseconds;
                        try { reader.Poll(); }
                        catch (IOException) { snapshot.UnsupportedFiles++; }
                        catch (UnauthorizedAccessException) { snapshot.UnsupportedFiles++; }
                        if (total != null) rolloutMs += total.Elapsed.TotalMilliseconds - rolloutStart;
                    }
                    else { reader = new RolloutReader(""); reader.Value.Id = owner.Key; }
                    // The snapshot gets a copy so the reader's next Poll cannot change what the
                    // caller holds; Owners is then replaced on the copy.
                    Session value = reader.Value.Copy(); value.Owners = owner.Value; value.IsLive = true;
                    double historyStart = total == null ? 0 : total.Elapsed.TotalMilliseconds;
                    HistoryStore.Apply(home, value);
                    if (total != null) historyMs += total.Elapsed.TotalMilliseconds - historyStart;
                    HookEvent hookState;
                    // Hook state overrides the file-derived state only when it is at least as new
                    // as LastEvent, the turn ids agree or one is empty, and the reporting process
                    // is still alive. A SessionEnd hook then drops the session from this snapshot.
                    if (bridge.TryGetValue(owner.Key, out hookState) && hookState.Stamp >= value.LastEvent
                        && (hookState.TurnId == "" || value.TurnId == "" || hookState.TurnId == value.TurnId)
                        && Native.IsSameProcess(hookState.ProcessId, hookState.ProcessStart))
                    {
                        if (hookState.Event == "SessionEnd") continue;
                        HookBridge.Apply(hookState, value);
                    }
                    // Subagent sessions are still read and tracked when hidden, so showing them
                    // later needs no re-read.
                    if (!value.IsSubagent || showSubagents) live.Add(value);
                }
                // Readers of sessions without an owner in this poll are dropped, so a session that
                // returns is read afresh.
                foreach (string key in readers.Keys.Where(id => !owners.ContainsKey(id)).ToArray()) readers.Remove(key);
                // Main sessions come before subagents, since false sorts first, then come in
                // ordinal id order, which keeps the list order stable between polls.
                snapshot.Sessions = live.OrderBy(s => s.IsSubagent).ThenBy(s => s.Id, StringComparer.Ordinal).ToArray();
                if (total != null) { Timings["rollout_ms"] = rolloutMs; Timings["history_ms"] = historyMs; Timings["total_ms"] = total.Elapsed.TotalMilliseconds; }
                // Read failures take priority, then the absence of both the lock folder and hook
                // events, then an empty session list.
                snapshot.Status = snapshot.UnsupportedFiles > 0 ? "Algunas sesiones no se han podido leer" : !Directory.Exists(locks) && bridge.Count == 0 ? "Esta versión de Codex necesita la integración de eventos" : snapshot.Sessions.Length == 0 ? "Sin sesiones abiertas" : "Conectado · lectura local";
            }
            catch (Exception error) { if (!(error is IOException || error is UnauthorizedAccessException)) Diagnostics.Log("monitor", error); snapshot.Status = "No se puede leer Codex · revisa la carpeta en Opciones"; }
            return snapshot;
        }

        public void Dispose() { if (watcher != null) watcher.Dispose(); }
    }
}
