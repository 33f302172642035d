/*
 * Runs a self-test of the LED tray app's core logic. It builds real session stores, hook ledgers,
 * notice queues, paint caches, preferences and activity holds, then asserts on what they produce
 * for a 20-slot strip. Every check goes through Assert, which adds to the shared static counter
 * and throws on the first failure, so Run stops at the first broken rule. Run works through its
 * scenarios in order and then calls the minimum-activity, working-contrast and launch helpers. It
 * writes native-checks.json under Paths.Data only once all of these have passed. All timestamps
 * derive from one captured UTC instant, so only the file-sharing check depends on real elapsed
 * time.
 */
using System.Text.Json;
namespace CodexLed;
/// <summary>
/// The counter is static and is never reset here, so a second Run in the same process reports the
/// total of both runs. It is incremented before the condition is tested, so it counts every
/// assertion executed.
/// </summary>
public static class NativeChecks { private static int checks; private static void Assert(bool condition, string message) { checks++; if (!condition) throw new Exception(message); }
 /// <summary>
 /// now is captured once, and every scenario offsets from it, so comparisons between stamps are
 /// exact. The default profile drives all chat layouts in Run.
 /// </summary>
 public static void Run(){var now=DateTimeOffset.UtcNow;var profile=new Profile();
 for(var n=1;n<=20;n++){var partitionStore=new SessionStore();partitionStore.Update(new MonitorSnapshot{sessions=Enumerable.Range(0,n).Select(i=>new SessionInfo{id=i.ToString(),state="working",started_at=now.ToString("O"),state_at=now.ToString("O")}).ToList()},now);var layout=partitionStore.Layout(profile,now,20);Assert(layout.SelectMany(s=>s.Segments).SequenceEqual(Enumerable.Range(1,20)),"Partition must cover every slot exactly once");Assert(layout.Max(s=>s.Segments.Length)-layout.Min(s=>s.Segments.Length)<=1,"Balanced ranges");}
 // Chat a has been done for three minutes and is released. Chat b has been in attention for an
 // hour and stays. Dismiss hides b, and a later update with a different started_at and no turn_id
 // is expected to count as a new turn and show b again. The started_at values here are arbitrary
 // strings, not timestamps.
 var store=new SessionStore(); store.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="a",state="done",state_at=now.AddMinutes(-3).ToString("O"),started_at="one"},new SessionInfo{id="b",state="attention",state_at=now.AddHours(-1).ToString("O"),started_at="two"}}},now);Assert(store.Layout(profile,now,20).Single().id=="b","Idle releases; attention retained");store.Dismiss("b");Assert(store.Layout(profile,now,20).Count==0,"Manual exclusion");store.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="b",state="working",started_at="three"}}},now);Assert(store.Layout(profile,now,20).Single().id=="b","New turn reactivates");
 // The store is serialized and read back through Paths.Json, and chat b's Order must survive, so
 // chats keep their positions after a reload.
 var loaded=JsonSerializer.Deserialize<SessionStore>(JsonSerializer.Serialize(store),Paths.Json)!;Assert(loaded.Entries.Single(s=>s.id=="b").Order==store.Entries.Single(s=>s.id=="b").Order,"Persist order");
 // The ledger checks run in sequence, and each step depends on the state the previous Accept or
 // Merge left behind.
 var hooks=new HookLedger();
 // The fallback entry was stamped ten seconds before now, so a hook stamped at now is newer and
 // should win the merge.
 var fallback=new MonitorSnapshot{sessions=new(){new SessionInfo{id="chat-a",project="Test",state="working",started_at=now.AddSeconds(-20).ToString("O"),state_at=now.AddSeconds(-10).ToString("O"),turn_id="turn-a"}}};
 // The test expects a PermissionRequest hook to put the session into attention at once, although
 // the fallback still says working.
 Assert(hooks.Accept(new LifecycleEvent{SessionId="chat-a",Event="PermissionRequest",Stamp=now,TurnId="turn-a"},now,false),"Accept lifecycle event");Assert(hooks.Merge(fallback,false).sessions.Single().state=="attention","Hook immediately overrides older fallback");
 // Repeating the same session, event and stamp makes Accept return false.
 Assert(!hooks.Accept(new LifecycleEvent{SessionId="chat-a",Event="PermissionRequest",Stamp=now},now,false),"Duplicate hook ignored");
 // An event stamped one second before the accepted state is refused, so an out-of-order delivery
 // cannot roll the state back.
 Assert(!hooks.Accept(new LifecycleEvent{SessionId="chat-a",Event="UserPromptSubmit",Stamp=now.AddSeconds(-1)},now,false),"Older async completion cannot replace latest state");
 // The same snapshot object is changed in place. Its state_at of one second after now beats the
 // hook's stamp of now, so the merge takes done from the fallback.
 fallback.sessions[0].state="done";fallback.sessions[0].state_at=now.AddSeconds(1).ToString("O");Assert(hooks.Merge(fallback,false).sessions.Single().state=="done","Newer fallback corrects stale hook");
 // SessionEnd is stamped at +2 s, later than the fallback's +1 s, so the merge drops the session
 // even though the fallback still lists it.
 Assert(hooks.Accept(new LifecycleEvent{SessionId="chat-a",Event="SessionEnd",Stamp=now.AddSeconds(2)},now.AddSeconds(2),false),"Session end accepted");Assert(hooks.Merge(fallback,false).sessions.Count==0,"Ended session not resurrected by stale fallback");
 // A synthetic event makes Accept return false yet is still counted. The expected count of 1 holds
 // only because this is the first synthetic event this ledger sees.
 Assert(!hooks.Accept(new LifecycleEvent{SessionId="fixture",Event="UserPromptSubmit",Stamp=now,Synthetic=true},now,false) && hooks.SyntheticReceived==1, "Synthetic transport does not control real sessions");
 // An identifier containing a dot-dot path segment is refused.
 Assert(!hooks.Accept(new LifecycleEvent{SessionId="../bad",Event="Stop",Stamp=now},now,false),"Reject invalid hook identifier");
 // This is the only call in this group that passes true as the last argument. With it, a negative
 // ProcessId makes Accept return false.
 Assert(!hooks.Accept(new LifecycleEvent{SessionId="test",Event="Stop",Stamp=now,ProcessId=-1},now,true),"Reject dead or invalid process owner");
 // Dismissal is tied to turn_id rather than to started_at. Hook and fallback sources can format
 // the start time differently for the same turn.
 var dismissalStore=new SessionStore();
 dismissalStore.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="stable",state="working",started_at="first-format",turn_id="same-turn"}}},now);
 dismissalStore.Dismiss("stable");
 dismissalStore.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="stable",state="working",started_at="different-format",turn_id="same-turn"}}},now);
 // turn_id is unchanged, so the differing started_at must not reactivate the dismissed chat.
 Assert(dismissalStore.Layout(profile,now,20).Count==0,"Hook/fallback timestamp differences do not undo dismissal");
 dismissalStore.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="stable",state="working",started_at="different-format",turn_id="new-turn"}}},now);
 // A new turn_id on the same id lifts the dismissal.
 Assert(dismissalStore.Layout(profile,now,20).Count==1,"New hook turn reactivates dismissed chat");
 // The prompt is stamped at now. A snapshot one second older does not list the chat, yet the hook
 // still shows it. A snapshot one second newer that omits it closes it. A second prompt at +2 s is
 // newer than that +1 s snapshot, so the chat reappears with turn t2.
 var freshHooks=new HookLedger();freshHooks.Accept(new LifecycleEvent{SessionId="new-chat",Event="UserPromptSubmit",TurnId="t1",Stamp=now},now,false);Assert(freshHooks.Merge(new MonitorSnapshot{at=now.AddSeconds(-1)},false).sessions.Count==1,"New prompt appears before slow discovery");Assert(freshHooks.Merge(new MonitorSnapshot{at=now.AddSeconds(1)},false).sessions.Count==0,"Fallback closure is not undone by cached prompt");freshHooks.Accept(new LifecycleEvent{SessionId="new-chat",Event="UserPromptSubmit",TurnId="t2",Stamp=now.AddSeconds(2)},now.AddSeconds(2),false);Assert(freshHooks.Merge(new MonitorSnapshot{at=now.AddSeconds(1)},false).sessions.Single().turn_id=="t2","Resuming a closed ID appears immediately");
 // StartFresh(now) drops earlier hook sessions and refuses events stamped before now. A synthetic
 // event after the start leaves Received unchanged. A real prompt after the start creates a
 // session whose source is "hook". A later Stop marks it done with no snapshot sessions at all.
 var isolation=new HookLedger();isolation.Accept(new LifecycleEvent{SessionId="old",Event="UserPromptSubmit",Stamp=now.AddSeconds(-10)},now,false);isolation.StartFresh(now);Assert(isolation.Merge(new MonitorSnapshot(),false).sessions.Count==0,"Hook isolation discards old hook sessions without using fallback");Assert(!isolation.Accept(new LifecycleEvent{SessionId="cached",Event="UserPromptSubmit",Stamp=now.AddSeconds(-1)},now,false),"Cached events cannot pass as new test callbacks");var baseline=isolation.Received;Assert(!isolation.Accept(new LifecycleEvent{SessionId="fixture",Event="UserPromptSubmit",Stamp=now.AddSeconds(1),Synthetic=true},now.AddSeconds(1),false)&&isolation.Received==baseline,"Synthetic callbacks do not confirm an isolated test");Assert(isolation.Accept(new LifecycleEvent{SessionId="fresh",Event="UserPromptSubmit",Stamp=now.AddSeconds(1),TurnId="fresh-turn"},now.AddSeconds(1),false),"Fresh real metadata can start an isolated chat");Assert(isolation.Merge(new MonitorSnapshot(),false).sessions.Single().source=="hook","Isolation derives its session entirely from hooks");isolation.Accept(new LifecycleEvent{SessionId="fresh",Event="Stop",Stamp=now.AddSeconds(2)},now.AddSeconds(2),false);Assert(isolation.Merge(new MonitorSnapshot(),false).sessions.Single().state=="done","Hook-only lifecycle finishes without monitor snapshots");
 // The first Add argument groups notifications, so the two "wa" entries become one item holding
 // two Ids. The third argument is the numeric notification id that Sync later matches.
 var queue=new NoticeQueue(); var whatsapp=new AppRule{App="WhatsApp",Priority=1}; queue.Add("wa","WhatsApp",1,whatsapp,now,false); queue.Add("wa","WhatsApp",2,whatsapp,now.AddSeconds(1),false); queue.Add("tg","Telegram",3,new AppRule{App="Telegram",Color="#31ABFF"},now.AddSeconds(2),false);Assert(queue.Items.Count==2 && queue.Items[0].Ids.Count==2,"Group by app");
 // Newest notices sit to the left of older ones. Sync keeps only ids still in the given set, so
 // WhatsApp's ids 1 and 2 go and Telegram's id 3 stays. Straight after removal, the Telegram block
 // is still drawn at slot 18, where it stood before.
 var prefs=new Preferences(); var overlay=Enumerable.Repeat(Pixel.Black,20).ToArray(); queue.Overlay(overlay,prefs,now.AddSeconds(5));Assert(overlay[19].Hue==Pixel.FromHex(whatsapp.Color).Hue,"Oldest at right");Assert(overlay[18].Hue==Pixel.FromHex("#31ABFF").Hue,"Next behind oldest");queue.Sync(new HashSet<uint>{3},now.AddSeconds(6));Assert(queue.Items.Count==1,"Windows removal removes only matching source");overlay=Enumerable.Repeat(Pixel.Black,20).ToArray();queue.Overlay(overlay,prefs,now.AddSeconds(7));Assert(overlay[18].Hue==Pixel.FromHex("#31ABFF").Hue,"Removal starts smooth compaction at previous position");
 // One second later the compaction has finished, and the remaining block sits in the rightmost
 // slot.
 overlay=Enumerable.Repeat(Pixel.Black,20).ToArray();queue.Overlay(overlay,prefs,now.AddSeconds(8));Assert(overlay[19].Hue==Pixel.FromHex("#31ABFF").Hue,"Remaining block compacts right");
 queue.Dismiss("tg");Assert(queue.Items.Count==0,"Manual indicator removal");
 // This simulated notice uses the "Después de un tiempo" removal with ExpireSeconds=3. An empty
 // Sync at +2 s keeps it, and one at +4 s, past its three seconds, removes it.
 queue.Add("test","Test",5,new AppRule{Removal="Después de un tiempo",ExpireSeconds=3},now,true);queue.Sync(new HashSet<uint>(),now.AddSeconds(2));Assert(queue.Items.Count==1,"Timed indicator remains before expiry");queue.Sync(new HashSet<uint>(),now.AddSeconds(4));Assert(queue.Items.Count==0,"Timed indicator expires");
 var left=new Preferences{BlockSize=3,NotificationPosition="Izquierda"};
 var leftGroups=new NoticeQueue();leftGroups.Add("a","A",1,new AppRule{Color="#FF0000"},now,false);leftGroups.Add("b","B",2,new AppRule{Color="#00FF00"},now,false);
 // With "Izquierda" and a block size of 3, the first group fills slots 0–2 and the second fills
 // 3–5. Each is scaled by the 0.35 brightness factor the overlay applies with these preferences.
 var leftOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();leftGroups.Overlay(leftOverlay,left,now.AddSeconds(2));Assert(leftOverlay.Take(3).All(c=>c==Pixel.FromHex("#FF0000").Scale(0.35))&&leftOverlay.Skip(3).Take(3).All(c=>c==Pixel.FromHex("#00FF00").Scale(0.35)),"Left notices grow right in three-slot blocks");
 left.NotificationPosition="Centro";
 // Two blocks of 3 slots make 6 lit slots. Centred on 20, they start at (20−6)/2 = 7, which gives
 // indices 7..12.
 var centeredOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();leftGroups.Overlay(centeredOverlay,left,now.AddSeconds(3));Assert(centeredOverlay.Select((c,i)=>(c,i)).Where(x=>x.c.Value>0).Select(x=>x.i).SequenceEqual(Enumerable.Range(7,6)),"Centered notices share a centered six-slot group");
 // The overlay at +4 s starts the move and the one at +5 s shows where it settles. The three
 // remaining slots centre at (20−3)/2 = 8.5, rounded down to 8, which gives indices 8..10.
 leftGroups.Dismiss("a");var closingOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();leftGroups.Overlay(closingOverlay,left,now.AddSeconds(4));closingOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();leftGroups.Overlay(closingOverlay,left,now.AddSeconds(5));Assert(closingOverlay.Select((c,i)=>(c,i)).Where(x=>x.c.Value>0).Select(x=>x.i).SequenceEqual(Enumerable.Range(8,3)),"Removing centered notice recenters the remaining block");
 // With a block size of 20, one notice fills the whole strip. After the last notice is dismissed,
 // the overlay must leave a non-black background untouched, so it writes only where notices are.
 left.BlockSize=20;left.NotificationPosition="Derecha";var maximumOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();leftGroups.Overlay(maximumOverlay,left,now.AddSeconds(6));Assert(maximumOverlay.All(c=>c.Value>0),"One notification can occupy the entire strip");leftGroups.Dismiss("b");var background=Pixel.FromHex("#2385FF");var restored=Enumerable.Repeat(background,20).ToArray();leftGroups.Overlay(restored,left,now.AddSeconds(7));Assert(restored.All(c=>c==background),"Removing notices restores the underlying colors");
 var notificationExtents=new[]{"Izquierda","Centro","Derecha"};
 for(int extentIndex=0;extentIndex<notificationExtents.Length;extentIndex++){var extent=notificationExtents[extentIndex];for(int block=1;block<=20;block++)for(int reserve=0;reserve<=20;reserve++)if(reserve<=0||reserve>=block){var settings=new Preferences{NotificationPosition=extent,BlockSize=block,NotificationReserve=reserve};settings.Validate();var zone=NotificationLayout.Zone(settings,20);int capacity=NotificationLayout.Capacity(settings,20);var targets=Enumerable.Range(0,capacity).SelectMany(i=>Enumerable.Range(NotificationLayout.Target(settings,i,capacity,20),block)).ToArray();Assert(targets.Length==targets.Distinct().Count()&&targets.All(i=>i>=zone.Offset&&i<zone.Offset+zone.Length),"Every placement is disjoint and stays inside its zone");var segments=NotificationLayout.ChatSegments(settings,20);Assert(segments.Length==20-reserve&&segments.All(i=>reserve==0||i-1<zone.Offset||i-1>=zone.Offset+zone.Length),"Reserved notification zones are excluded from Codex on every side");}}
 var centeredReservation=new Preferences{NotificationPosition="Centro",NotificationReserve=4};
 var centerStore=new SessionStore();centerStore.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="center-chat",state="working"}}},now);
 // A centred reserve of 4 takes 0-based indices 8..11, since (20−4)/2 = 8. The chat therefore gets
 // 1-based slots 1–8 and 13–20, and Range prints the two spans with an en dash and a comma.
 var centered=centerStore.Layout(profile,now,NotificationLayout.ChatSegments(centeredReservation,20)).Single().Segments;Assert(centered.SequenceEqual(Enumerable.Range(1,8).Concat(Enumerable.Range(13,8))),"A chat spans both sides of a centered reservation");Assert(NotificationLayout.Range(centered)=="1–8, 13–20","Displayed chat ranges do not include the reserved gap");
 // A reserve of 20 leaves no chat segments. Layout must then return an empty list instead of
 // throwing.
 centeredReservation.NotificationReserve=20;Assert(centerStore.Layout(profile,now,NotificationLayout.ChatSegments(centeredReservation,20)).Count==0,"Full reservation does not crash active chats");
 // A reserve of 19 leaves a single slot, so only the first chat in store order is placed.
 centeredReservation.NotificationReserve=19;var limitedStore=new SessionStore();limitedStore.Update(new MonitorSnapshot{sessions=new(){new SessionInfo{id="first",state="working"},new SessionInfo{id="second",state="working"}}},now);Assert(limitedStore.Layout(profile,now,NotificationLayout.ChatSegments(centeredReservation,20)).Single().id=="first","Limited free space retains a stable chat order without halting the strip");
 var notificationPositions=new[]{"Izquierda","Centro","Derecha"};
 // A 2-slot notice is sampled from 0 to 2 s after arrival for each anchor. Every lit pixel,
 // including those drawn mid-travel, must fall inside the 6-slot reserved zone.
 for(int position=0;position<notificationPositions.Length;position++){var settings=new Preferences{NotificationPosition=notificationPositions[position],BlockSize=2,NotificationReserve=6};var movingQueue=new NoticeQueue();movingQueue.Add("move","Move",1,new AppRule(),now,false);var zone=NotificationLayout.Zone(settings,20);foreach(var moment in new[]{0.0,0.25,0.5,0.75,1.0,2.0}){var travelOverlay=Enumerable.Repeat(Pixel.Black,20).ToArray();movingQueue.Overlay(travelOverlay,settings,now.AddSeconds(moment));Assert(travelOverlay.Select((c,i)=>(c,i)).All(x=>x.c.Value==0||(x.i>=zone.Offset&&x.i<zone.Offset+zone.Length)),"Notification travel stays inside its reserved zone");}}
 // Files without NotificationPosition load as "Derecha".
 Assert(JsonSerializer.Deserialize<Preferences>("{}",Paths.Json)!.NotificationPosition=="Derecha","Existing preference files keep the right anchor");
 // A block of 4 cannot fit a reserve of 2, so Validate must throw ArgumentException.
 var oversizedZone=false;try{new Preferences{BlockSize=4,NotificationReserve=2}.Validate();}catch(ArgumentException){oversizedZone=true;}Assert(oversizedZone,"A reserved zone cannot silently hide an oversized block");
 // Reconfigure swaps the rule of a pending item for the same App. The next overlay must contain
 // blue (hue 240) and no red (hue 0).
 var settingsQueue=new NoticeQueue();settingsQueue.Add("app-id","Example",700,new AppRule{App="Example",Color="#FF0000",Arrival="Fijo"},now,false);settingsQueue.Reconfigure(new[]{new AppRule{App="Example",Color="#0000FF",Arrival="Fijo"}},true);var reconfigured=Enumerable.Repeat(Pixel.Black,20).ToArray();settingsQueue.Overlay(reconfigured,new Preferences(),now.AddSeconds(2));Assert(reconfigured.Any(c=>c.Hue==240&&c.Value>0)&&!reconfigured.Any(c=>c.Hue==0&&c.Value>0),"Editing a pending notification immediately changes its actual composed color");
 // A rule with Enabled=false retires the app's items. An empty rule list retires even simulated
 // items.
 settingsQueue.Reconfigure(new[]{new AppRule{App="Example",Enabled=false}},true);Assert(settingsQueue.Items.Count==0,"Disabling an app retires its existing indicators");settingsQueue.Add("app-id","Example",701,new AppRule{App="Example"},now,true);settingsQueue.Reconfigure(Array.Empty<AppRule>(),true);Assert(settingsQueue.Items.Count==0,"Removing an app also retires its simulated indicators");
 // Passing false as the second argument removes the real item and keeps the simulated one.
 settingsQueue.Add("real","Example",702,new AppRule{App="Example"},now,false);settingsQueue.Add("test","Example",703,new AppRule{App="Example"},now,true);settingsQueue.Reconfigure(new[]{new AppRule{App="Example"}},false);Assert(settingsQueue.Items.Count==1&&settingsQueue.Items[0].Simulated,"Turning Windows notifications off immediately hides real indicators while local tests remain usable");
 // Phase with period 5 returns the same value at 0 and at 5, and a higher value at 2.5.
 Assert(Engine.Phase(0,5)<Engine.Phase(2.5,5)&&Engine.Phase(0,5)==Engine.Phase(5,5),"Breath cycle");Assert(Pixel.FromHex("#FF0000").Hue==0 && Pixel.FromHex("#0000FF").Hue==240,"RGB to HSV");
 // The original colour is put back at once so that later checks read valid preferences. With quiet
 // hours enabled, the default schedule must treat a late-evening time as quiet and noon as not
 // quiet.
 var original=prefs.Current.Working.Color; prefs.Current.Working.Color="bad"; bool rejected=false; try { prefs.Validate(); } catch(ArgumentException){ rejected=true; }Assert(rejected,"Invalid colour rejected");prefs.Current.Working.Color=original;prefs.QuietEnabled=true;Assert(prefs.QuietNow(new DateTime(2026,10,30,23,30,0))&&!prefs.QuietNow(new DateTime(2026,10,30,12,0,0)),"Overnight schedule");
 // A frame of a single colour plans as one batch of 20 slots. The plan repeats until it is
 // confirmed, and it is empty once confirmed. A new partition string forces a full repaint. A plan
 // 28 s after the previous confirmation repaints everything, and so does any plan after
 // Invalidate.
 var cache=new PaintCache(); var frame=Enumerable.Repeat(Pixel.FromHex("#2385FF"),20).ToArray(); var plan=cache.Plan(frame,now); Assert(plan.Single().Slots.Length==20,"Initial paint covers all slots");Assert(cache.Plan(frame,now.AddSeconds(1)).Length==1,"Unconfirmed writes remain pending");cache.Confirm(plan.Single());Assert(cache.Plan(frame,now.AddSeconds(2)).Length==0,"Confirmed frame cached");cache.Partition("a:1-10;b:11-20");Assert(cache.Plan(frame,now.AddSeconds(3)).Single().Slots.Length==20,"Partition change repaints full frame");cache.Confirm(cache.Plan(frame,now.AddSeconds(3)).Single());Assert(cache.Plan(frame,now.AddSeconds(31)).Single().Slots.Length==20,"Refresh after idle repairs desynchronization");cache.Confirm(cache.Plan(frame,now.AddSeconds(31)).Single());cache.Invalidate();Assert(cache.Plan(frame,now.AddSeconds(32)).Single().Slots.Length==20,"Reconnect repaints every slot");
 // The GUID keeps the file name unique. A read handle shared for ReadWrite is held while Save runs
 // and is closed after 70 ms on another task, so Save succeeds only by retrying past that
 // conflict. The finally block deletes the file whatever the outcome.
 var saveName="native-save-check-"+Guid.NewGuid().ToString("N")+".json";Paths.Save(saveName,new{value=1});var savePath=Path.Combine(Paths.Data,saveName);try{using(var held=new FileStream(savePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){var release=Task.Run(async()=>{await Task.Delay(70);held.Dispose();});try{Paths.Save(saveName,new{value=2});}finally{release.GetAwaiter().GetResult();held.Dispose();}using var document=JsonDocument.Parse(File.ReadAllText(savePath));Assert(document.RootElement.GetProperty("value").GetInt32()==2,"Save retries a temporary Windows sharing conflict");}}finally{File.Delete(savePath);}
 // Each helper throws through Assert, so a failure there also stops the result file from being
 // written.
 CheckMinimumActivity(now);CheckWorkingContrast(now);CheckLaunchBehavior();
 // Any earlier failure throws before this point, so the file only ever records passed=true,
 // together with the total number of checks.
 Directory.CreateDirectory(Paths.Data); File.WriteAllText(Path.Combine(Paths.Data,"native-checks.json"),JsonSerializer.Serialize(new{passed=true,checks,at=now},Paths.Json));}

 /// <summary>
 /// The expected results of ShowWindow are as follows. With no arguments and false, the window
 /// always shows. With no arguments and true, or with "--windows-startup", it shows only when tray
 /// start is off. With "--background" it never shows. With "--show" it shows even when passed true.
 /// StartInTray defaults to true, stays true when loading a file that has StartWithWindows, and
 /// survives a save-and-load round trip.
 /// </summary>
 private static void CheckLaunchBehavior(){Assert(new Preferences().StartInTray,"New settings default to a quiet Windows startup");Assert(JsonSerializer.Deserialize<Preferences>("{\"StartWithWindows\":true}",Paths.Json)!.StartInTray,"Existing settings keep startup in the tray");foreach(var trayStart in new[]{false,true}){Assert(LaunchBehavior.ShowWindow([],false,trayStart),"Manual opening always shows the window");Assert(LaunchBehavior.ShowWindow([],true,trayStart)==!trayStart,"Packaged startup respects the tray choice");Assert(LaunchBehavior.ShowWindow(["--windows-startup"],false,trayStart)==!trayStart,"Portable startup respects the tray choice");Assert(!LaunchBehavior.ShowWindow(["--background"],false,trayStart),"Explicit background remains hidden");Assert(LaunchBehavior.ShowWindow(["--show"],true,trayStart),"Explicit opening overrides startup hiding");var settings=new Preferences{StartInTray=trayStart};Assert(JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(settings,Paths.Json),Paths.Json)!.StartInTray==trayStart,"The startup window choice survives saving and importing");}}

 /// <summary>
 /// At a brightness of 35, a full-brightness pixel has a Value of 350. The alternate percentage
 /// scales the dimmer chats: 60% gives 210, 40% gives 140 and 70% gives 245.
 /// </summary>
 private static void CheckWorkingContrast(DateTimeOffset now){var profile=new Profile{Brightness=35,WorkingAlternatePercent=60};
  // Colors builds a fresh store from the given states, with ids "0", "1" and so on, lays it out on
  // 20 slots, and paints each chat's range the way the app does.
  Pixel[] Colors(params string[] states)
  {
   var store=new SessionStore();
   store.Update(new MonitorSnapshot{sessions=states.Select((state,i)=>new SessionInfo{id=i.ToString(),state=state,state_at=now.ToString("O")}).ToList()},now);
   var layout=store.Layout(profile,now,20);
   var result=Enumerable.Repeat(Pixel.Black,20).ToArray();
   // The number of working chats is passed on, so a lone worker keeps full brightness even when
   // chats in other states share the strip.
   int workingCount=layout.Count(s=>s.EffectiveState=="working");
   int workingIndex=0;
   foreach(var session in layout)
   {
    var color=SessionColors.ForState(profile,session.EffectiveState,workingIndex,workingCount,0,profile.Brightness/100.0,false);
    // Only working chats advance the index, so non-working chats never shift the full/dim
    // alternation.
    if(session.EffectiveState=="working")workingIndex++;
    // Segments are 1-based, while the frame array is 0-based.
    foreach(var index in session.Segments)result[index-1]=color;
   }
   return result;
  }
  var single=Colors("working");
  Assert(single.All(p=>p.Value==350),"A single working chat retains the configured brightness without animation quantization");
  var pair=Colors("working","working");
  Assert(pair.Take(10).All(p=>p.Value==350)&&pair.Skip(10).All(p=>p.Value==210),"Two actual chat ranges alternate full and 60 percent brightness");
  // The preview for two and three workers must match the colours the real layout produces, pixel
  // for pixel.
  Assert(SessionColors.WorkingPreview(profile,2,0.35).SequenceEqual(pair)&&SessionColors.WorkingPreview(profile,3,0.35).SequenceEqual(Colors("working","working","working")),"The user preview uses the same shades and ranges as real two/three working chats");
  var three=Colors("working","working","working");
  // Three chats on 20 slots get ranges of 7, 7 and 6, with working indices 0, 1 and 2 shown full,
  // dim and full.
  Assert(three.Take(7).All(p=>p.Value==350)&&three.Skip(7).Take(7).All(p=>p.Value==210)&&three.Skip(14).All(p=>p.Value==350),"Three working chats form full, dim, full with balanced ranges");
  Assert(pair.All(p=>p.Hue==single[0].Hue&&p.Saturation==single[0].Saturation),"Contrast changes brightness while preserving the configured working color");
  var mixed=Colors("attention","working","done");
  Assert(mixed.Skip(7).Take(7).All(p=>p.Value==350),"A lone worker remains full brightness even when other non-working chats occupy ranges");
  // Attention and done pixels must equal Effect evaluated with phase 0 at a factor of 0.35.
  Assert(mixed[0]==SessionColors.Effect(profile.Attention,0,0.35)&&mixed[^1]==SessionColors.Effect(profile.Done,0,0.35),"Attention and done retain their original colors, effects and brightness");
  // Four chats get five slots each. Index 17 falls in the fourth range, working index 3, which is
  // odd and therefore dim at 210.
  Assert(Colors("working","working","working","working")[17].Value==210,"Alternation continues beyond the first two chats");
  Assert(Colors("working","working","working").All(p=>p.Value>0),"Contrast reserves no black separator and uses all twenty slots");
  profile.WorkingAlternatePercent=100;Assert(Colors("working","working").All(p=>p.Value==350),"100 percent disables the difference without changing layout");
  profile.WorkingAlternatePercent=40;Assert(Colors("working","working")[19].Value==140,"Changing the contrast scales the secondary chat relative to overall brightness");
  var contrastAfterCopy=JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(profile),Paths.Json)!;Assert(contrastAfterCopy.WorkingAlternatePercent==40&&contrastAfterCopy.Working.Effect=="Fijo","Export and import preserve both contrast and the user's fixed effect");
  var contrastOldPreferences=JsonSerializer.Deserialize<Profile>("{\"Brightness\":10,\"Working\":{\"Color\":\"#2385FF\",\"Effect\":\"Fijo\"}}",Paths.Json)!;Assert(contrastOldPreferences.WorkingAlternatePercent==60&&contrastOldPreferences.Brightness==10&&contrastOldPreferences.Working.Effect=="Fijo","Existing preferences get contrast without resetting saved brightness or effect");
  // Restores 60% because the copy checks above changed it, and the pair frame used below was
  // captured at 60%.
  profile.WorkingAlternatePercent=60;
  // Even with the final flag set to true, working index 1 of 2 is still dimmed to 210.
  Assert(SessionColors.ForState(profile,"working",1,2,0,0.35,true).Value==210,"The 500 ms solid activity phase uses the same contrast as the working state");
  // The two-chat frame plans as two batches, one per colour. Once they are confirmed, recomputing
  // the frame 10 s later plans nothing, so fixed contrast causes no repaint traffic.
  var painted=new PaintCache();var pairPlan=painted.Plan(pair,now);foreach(var batch in pairPlan)painted.Confirm(batch);Assert(pairPlan.Length==2&&painted.Plan(Colors("working","working"),now.AddSeconds(10)).Length==0,"Fixed two-chat contrast needs two initial colors and no continuous animation frames");
  var contrastQueue=new NoticeQueue();contrastQueue.Add("notice","Example",999,new AppRule{App="Example",Color="#FF0000",Arrival="Fijo"},now,false);
  var offsetPrefs=new Preferences{Profiles=new(){profile},NotificationPosition="Derecha"};var overlaid=Colors("working","working");contrastQueue.Overlay(overlaid,offsetPrefs,now.AddSeconds(2));
  // The notice pixel must carry red scaled by 0.35, not the dimmed 60% of the working range
  // beneath it.
  Assert(overlaid[^1].Hue==0&&overlaid[^1].Value==Pixel.FromHex("#FF0000").Scale(0.35).Value,"Notifications overlay their own normal brightness over dim working ranges");

  // The optional tone variation is relative alternation, not a separate gradient.
  profile.WorkingHueShift=-30;profile.WorkingAlternatePercent=70;var varied=Colors("working","working","working");
  // Three workers span indices 0–6, 7–13 and 14–19. Index 8 is in the second range, whose hue is
  // the base hue shifted by −30, computed as (h+330) mod 360. The outer ranges keep the base
  // colour.
  Assert(varied[0].Hue==single[0].Hue&&varied[8].Hue==(single[0].Hue+330)%360&&varied[^1]==varied[0],"Three workers alternate base color and its relative hue variant while preserving the outer colors");
  // The shifted range is also dimmed independently: 70% of 350 is 245.
  Assert(varied[8].Value==245&&varied[0].Value==350,"The hue variant keeps its independently selected relative brightness");
  // With a working count of 1, working index 1 still gets the base hue.
  Assert(SessionColors.ForState(profile,"working",1,1,0,0.35,false).Hue==single[0].Hue,"A single worker never acquires the alternate tint");
  // mixed was captured before the hue shift, so any leak into attention or done would show up as a
  // difference.
  Assert(Colors("attention","done")[0]==mixed[0] && Colors("attention","done")[^1]==mixed[^1],"Hue variation cannot leak into attention or completion states");
  var variedAfterCopy=JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(profile),Paths.Json)!;Assert(variedAfterCopy.WorkingHueShift==-30&&variedAfterCopy.WorkingAlternatePercent==70&&variedAfterCopy.Working.Color==profile.Working.Color,"Export and import preserve the user's base color plus independent tone and brightness variation");
  // Red has hue 0, so the −30 shift wraps around to 330 instead of going negative.
  profile.Working.Color="#FF0000";Assert(Colors("working","working")[19].Hue==330&&Colors("working")[0].Hue==0,"Tone variation follows a changed base color and wraps safely around red");
 }

 /// <summary>
 /// Checks the activity hold. Every newly seen turn shows solid working colour until ConfirmBlue is
 /// recorded. From that confirmation it holds for 500 ms, then shows done for DoneSeconds, then
 /// idle. For example, a confirmation at +2 s gives done from +2.5 s and, with DoneSeconds at 1,
 /// idle from +3.5 s.
 /// </summary>
 private static void CheckMinimumActivity(DateTimeOffset now)
 {
  // Active sets state and EffectiveState to the same value and gives every entry the id "chat",
  // with turn "fast" unless another is given.
  SessionInfo Active(string state,string turn="fast",DateTimeOffset? at=null)=>new(){id="chat",turn_id=turn,state=state,EffectiveState=state,state_at=(at??now).ToString("O")};
  // Present feeds the hold's state into Layout, using the profile's DoneSeconds as the done
  // duration.
  string Present(MinimumActivity held,Profile settings,SessionInfo entry,DateTimeOffset when)=>held.Resolve(entry,when,settings.DoneSeconds).State;
  var activity=new MinimumActivity();
  var session=Active("done");
  // ActivityFrame is compared by value here, so both the state and the solid flag must match.
  Assert(activity.Resolve(session,now,1)==new ActivityFrame("working",true),"A turn missed between monitor reads still starts with solid working color");
  // Without a confirmation the hold never runs down, however much time passes.
  Assert(activity.Resolve(session,now.AddSeconds(2),1).State=="working","Waiting for a LAN confirmation must not consume the minimum");
  // The confirmation is tied to the chat id and its TurnKey, so it counts only for this turn.
  activity.ConfirmBlue(session.id,session.TurnKey,now.AddSeconds(2));
  Assert(activity.Resolve(session,now.AddMilliseconds(2499),1).SolidWorking,"499 ms of confirmed working color is insufficient");
  Assert(activity.Resolve(session,now.AddMilliseconds(2500),1).State=="done","Green follows at 500 ms from confirmation");
  Assert(activity.Resolve(session,now.AddMilliseconds(3499),1).State=="done","Green retains its full configured duration after the hold");
  Assert(activity.Resolve(session,now.AddMilliseconds(3500),1).State=="idle","Green ends normally after its own duration");
  var longHold=new MinimumActivity();
  // Confirming at now means that by +600 ms the 500 ms minimum has passed, and the configured
  // effect resumes.
  var longWork=Active("working");longHold.Resolve(longWork,now,5);longHold.ConfirmBlue(longWork.id,longWork.TurnKey,now);Assert(!longHold.Resolve(longWork,now.AddMilliseconds(600),5).SolidWorking,"Long work resumes its configured effect after the initial minimum");
  Assert(longHold.Resolve(Active("done",at:now.AddMilliseconds(700)),now.AddMilliseconds(700),5).State=="done","A long turn finishes without an additional blue delay");
  // A new turn id makes the previous confirmation useless, so solid working starts again.
  Assert(longHold.Resolve(Active("done","next",now.AddMilliseconds(800)),now.AddMilliseconds(800),5).SolidWorking,"The next turn cannot reuse the previous turn's confirmed minimum");
  var bypassHold=new MinimumActivity();bypassHold.Resolve(longWork,now,5);
  // Attention and error show at once, although this turn was never confirmed.
  Assert(bypassHold.Resolve(Active("attention"),now.AddMilliseconds(50),5).State=="attention","Attention bypasses the blue hold immediately");
  Assert(bypassHold.Resolve(Active("error"),now.AddMilliseconds(60),5).State=="error","Errors bypass the blue hold immediately");
  var restarted=new MinimumActivity();
  // Reset with the current sessions marks their turns as already seen, so a done turn stays done
  // after a restart.
  restarted.Reset(new[]{session});
  Assert(restarted.Resolve(session,now,5).State=="done","Restarting must not replay blue for an already completed turn");
  var previous=Active("done",at:now.AddSeconds(-10));
  previous.EffectiveState="idle";
  // An entry whose EffectiveState is already idle gets no hold, even in a fresh instance.
  Assert(new MinimumActivity().Resolve(previous,now,5).State=="idle","Old completion history cannot synthesize activity");
  var afterStart=new MinimumActivity();
  afterStart.Reset(new[]{session});
  // A working entry seen after Reset must still get the solid minimum.
  Assert(afterStart.Resolve(Active("working"),now,5).SolidWorking,"Actual new work after enabling Codex still gets the minimum");
  var independent=new MinimumActivity();var other=Active("done");other.id="other";independent.Resolve(session,now,5);independent.Resolve(other,now,5);
  // Only "chat" is confirmed. At +500 ms it turns done, while "other", which shares the time but
  // was never confirmed, still shows working.
  independent.ConfirmBlue(session.id,session.TurnKey,now);var first=independent.Resolve(session,now.AddMilliseconds(500),5);Assert(first.State=="done"&&independent.Resolve(other,now.AddMilliseconds(500),5).State=="working","Each chat has an independent confirmed minimum");

  // If polling has already closed a very short turn, the measured decision state continues through the deferred green.
  var quickSettings=new Profile{DoneSeconds=.1,IdleSeconds=.1};var quickStore=new SessionStore();var quickHold=new MinimumActivity();
  quickStore.Update(new MonitorSnapshot{sessions=new(){Active("done")}},now);
  // The callback's state overrides the stored done, so the chat is laid out as working.
  Assert(quickStore.Layout(quickSettings,now,Enumerable.Range(1,20).ToArray(),s=>Present(quickHold,quickSettings,s,now)).Single().EffectiveState=="working","Presentation participates in layout before idle expiry");
  // At +1 s, which is well past the 0.1 s idle threshold, the unconfirmed hold keeps the chat in
  // the layout.
  Assert(quickStore.Layout(quickSettings,now.AddSeconds(1),Enumerable.Range(1,20).ToArray(),s=>Present(quickHold,quickSettings,s,now.AddSeconds(1))).Count==1,"Short inactivity thresholds cannot release a turn waiting for blue confirmation");
  quickHold.ConfirmBlue("chat","fast",now.AddSeconds(1));
  // Confirming at +1 s gives done from +1.5 s.
  Assert(quickStore.Layout(quickSettings,now.AddSeconds(1.5),Enumerable.Range(1,20).ToArray(),s=>Present(quickHold,quickSettings,s,now.AddSeconds(1.5))).Single().EffectiveState=="done","Held short turns still receive their green phase");
  // Done lasts 0.1 s from +1.5 s, so by +1.6 s the chat has been released.
  Assert(quickStore.Layout(quickSettings,now.AddSeconds(1.6),Enumerable.Range(1,20).ToArray(),s=>Present(quickHold,quickSettings,s,now.AddSeconds(1.6))).Count==0,"Inactivity releases the chat after its deferred green phase");

  var painted=new PaintCache();var blue=Pixel.FromHex("#2385FF");
  // IsConfirmed is true only for a slot and colour that a confirmed batch covered.
  Assert(!painted.IsConfirmed(1,blue),"Unsent blue must not count as visible activity");
  // The batch holds one colour and the 1-based slots it paints.
  painted.Confirm(new PaintBatch(blue,[1]));
  Assert(painted.IsConfirmed(1,blue)&&!painted.IsConfirmed(2,blue),"Only acknowledged slots count towards minimum activity");
  // Invalidate clears every confirmation, so after a reconnect the activity minimum must wait for
  // fresh acknowledgements.
  painted.Invalidate();Assert(!painted.IsConfirmed(1,blue),"A failed connection invalidates confirmed visibility");
 }
}
