/*
 * Records slow or failed pathfinding, save and load durations, and startup data-loading time as
 * one JSON object per line in three log files. The add-on's entry class calls
 * RecorderCore.Initialize with the mod folder; the static constructor tries the same call through
 * the mod list, and a flag makes only the first call take effect. Initialize creates one
 * RobustLogger per log file and attaches Harmony prefix/postfix pairs. Each prefix starts a shared
 * static Stopwatch, and the matching postfix reads it and logs. Each RobustLogger builds lines on
 * the calling thread, queues them under a lock, and lets its own background thread append them to
 * disk, rotating the file by size.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Verse;

namespace EngineBreakRecorder
{
    /// <summary>
    /// Serialises log entries on the caller's thread and writes them from one dedicated thread, so
    /// game code never waits on file I/O; only the queue is shared between the two, always under
    /// _lock.
    /// </summary>
    public class RobustLogger
    {
        private readonly string _logPath;
        private System.Threading.Thread _writerThread;
        /// <summary>
        /// Finished JSON lines waiting for the writer thread; guarded by _lock, and _lock is also
        /// the monitor that Log pulses to wake the writer.
        /// </summary>
        private readonly Queue<string> _logQueue = new Queue<string>();
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile because the writer thread reads it after Stop clears it on another thread.
        /// </summary>
        private volatile bool _running = true;
        private readonly long MaxFileSize = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// With 3, a full rotation leaves at most the live file plus .1, .2 and .3.
        /// </summary>
        private readonly int MaxBackups = 3;

        public RobustLogger(string logFilePath)
        {
            _logPath = logFilePath;
            string folder = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            // Rotating once before the thread starts means a file left over-size by a previous
            // session is moved aside before any new line is appended.
            RotateIfNeeded();
            // A background thread does not keep the process alive, so the game can exit even if
            // Stop is never reached.
            _writerThread = new System.Threading.Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.BelowNormal,
                Name = "RobustLogger-" + Path.GetFileNameWithoutExtension(logFilePath)
            };
            _writerThread.Start();
        }

        /// <summary>
        /// Builds a flat JSON object with keys t (UTC round-trip timestamp), s (type), m (message),
        /// tick, state, speed, pawns and an optional meta object, then queues it; the string is
        /// complete before the lock is taken, so the lock covers only the enqueue.
        /// </summary>
        public void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));

            // These defaults stay in the line whenever the game is not in the Playing state or
            // reading game state throws, e.g.
            // "tick":-1,"state":"MainMenu","speed":"None","pawns":0.
            int currentTick = -1;
            string gameState = "MainMenu";
            string speed = "None";
            int pawnCount = 0;

            // The empty catch keeps a failure while reading game state from losing the entry; the
            // defaults or any values already read are written instead.
            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    gameState = "Playing";
                    currentTick = Find.TickManager != null ? Find.TickManager.TicksGame : -1;
                    speed = Find.TickManager != null ? Find.TickManager.CurTimeSpeed.ToString() : "Unknown";
                    if (Find.CurrentMap != null && Find.CurrentMap.mapPawns != null)
                    {
                        // The count comes from AllPawnsCount on the current map, and it stays 0
                        // when no map is current.
                        pawnCount = Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            }
            catch { }

            // tick and pawns are written as bare JSON numbers, while state and speed are quoted;
            // these values are not passed through EscapeJson.
            sb.AppendFormat(",\"tick\":{0}", currentTick);
            sb.AppendFormat(",\"state\":\"{0}\"", gameState);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            // Each metadata key and value is escaped and written as a string, so numbers such as
            // elapsed times appear quoted inside meta.
            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int i = 0;
                foreach (var pair in customMetadata)
                {
                    if (i > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(pair.Key), EscapeJson(pair.Value));
                    i++;
                }
                sb.Append("}");
            }

            // The trailing newline makes every queued entry one line of JSON Lines, so the writer
            // can join entries with an empty separator.
            sb.Append("}\n");

            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                // Pulse wakes the writer early; without it the writer would still find the entry
                // after its 1-second wait times out.
                System.Threading.Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// Backslash is replaced first so the backslashes added for quotes and control characters
        /// are not doubled again; null and empty both become an empty JSON string.
        /// </summary>
        private string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        /// <summary>
        /// Runs only when the live file is at least MaxFileSize bytes, and any error is logged as a
        /// warning without stopping the caller.
        /// </summary>
        private void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logPath)) return;
                FileInfo info = new FileInfo(_logPath);
                if (info.Length < MaxFileSize) return;

                // Shifts backups from the oldest down so no file is overwritten before it has
                // moved; with MaxBackups 3, .2 becomes .3 (replacing it), then .1 becomes .2, and
                // the live file then becomes .1.
                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    string oldBackup = string.Format("{0}.{1}", _logPath, i);
                    string newBackup = string.Format("{0}.{1}", _logPath, i + 1);
                    if (File.Exists(oldBackup))
                    {
                        if (File.Exists(newBackup)) File.Delete(newBackup);
                        File.Move(oldBackup, newBackup);
                    }
                }
                string firstBackup = _logPath + ".1";
                if (File.Exists(firstBackup)) File.Delete(firstBackup);
                File.Move(_logPath, firstBackup);
            }
            catch (Exception ex)
            {
                Verse.Log.Warning("RobustLogger rotation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits for entries, takes the whole queue in one locked step, then writes the batch with
        /// a single append outside the lock so Log callers are never held up by disk writes.
        /// </summary>
        private void ProcessQueue()
        {
            List<string> pending = new List<string>();

            // Runs until the return below, so lines queued while a batch is written at Stop are
            // still drained.
            while (true)
            {
                lock (_lock)
                {
                    while (_logQueue.Count == 0 && _running)
                    {
                        // The 1000 ms timeout lets the loop re-check _running even if a Pulse
                        // arrives while the writer is busy outside the lock.
                        System.Threading.Monitor.Wait(_lock, 1000);
                    }
                    // Returns only once stopped with nothing queued; entries already queued at
                    // Stop are drained and written first.
                    if (!_running && _logQueue.Count == 0) return;

                    while (_logQueue.Count > 0)
                    {
                        pending.Add(_logQueue.Dequeue());
                    }
                }

                if (pending.Count > 0)
                {
                    try
                    {
                        // Size is checked before each batch, so a file can grow past MaxFileSize
                        // by up to one batch before it is rotated.
                        RotateIfNeeded();
                        File.AppendAllText(_logPath, string.Join("", pending));
                    }
                    catch { }
                    // The batch is cleared whether or not the write succeeded, so a batch that
                    // fails to write is dropped and not retried.
                    pending.Clear();
                }
            }
        }

        /// <summary>
        /// Clearing _running and pulsing wakes a waiting writer so it can drain and exit; Join
        /// waits at most 500 ms, after which Stop returns even if the writer is still writing.
        /// </summary>
        public void Stop()
        {
            _running = false;
            lock (_lock)
            {
                System.Threading.Monitor.Pulse(_lock);
            }
            if (_writerThread != null && _writerThread.IsAlive)
            {
                _writerThread.Join(500);
            }
        }
    }

    // The Mod class
    public class RecorderMod : Mod
    {
        public RecorderMod(ModContentPack content) : base(content)
        {
            // Touching RecorderCore here first runs its static constructor, so whichever of the
            // two Initialize calls comes first does the setup.
            RecorderCore.Initialize(content.RootDir);
        }
    }

    // Core Patching & Loggers
    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        /// <summary>
        /// Set before setup is attempted, so a failed initialization is not retried by the second
        /// caller.
        /// </summary>
        private static bool _initialized = false;
        private static RobustLogger _pathLogger = null;
        private static RobustLogger _saveLogger = null;
        private static RobustLogger _bootLogger = null;

        /// <summary>
        /// Each timer is one static instance shared by every call of its patched method; a prefix
        /// replaces it and the matching postfix reads it.
        /// </summary>
        private static Stopwatch _saveTimer = null;
        private static Stopwatch _loadTimer = null;
        private static Stopwatch _pathTimer = null;
        private static Stopwatch _bootTimer = null;

        static RecorderCore()
        {
            if (!_initialized)
            {
                // Looks up this add-on among the active mods by its identifier; if it is not
                // found, setup is left to the RecorderMod constructor.
                var activeMod = ModLister.GetActiveModWithIdentifier("breakrecorder.engine", false);
                if (activeMod != null)
                {
                    Initialize(activeMod.RootDir);
                }
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;

            _initialized = true;

            try
            {
                // Write logs to a subdirectory inside the mod folder itself
                _pathLogger = new RobustLogger(Path.Combine(rootDir, "Logs", "engine_path.jsonl"));
                _saveLogger = new RobustLogger(Path.Combine(rootDir, "Logs", "engine_save.jsonl"));
                _bootLogger = new RobustLogger(Path.Combine(rootDir, "Logs", "engine_boot.jsonl"));

                _pathLogger.Log("foundation", "Engine Pathfinding Sentry Active");
                _saveLogger.Log("foundation", "Engine Serialization & Scribe Sentry Active");
                _bootLogger.Log("foundation", "Engine Startup & Def Registry Sentry Active");

                // The writer threads are background threads, so the lines still queued when the
                // game exits are written by Stop before the process ends.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                {
                    _pathLogger.Stop();
                    _saveLogger.Stop();
                    _bootLogger.Stop();
                };

                // The same identifier as the mod lookup; Harmony uses it as the owner id of every
                // patch applied below.
                var harmony = new Harmony("breakrecorder.engine");

                // Patch PathFinder.FindPathNow (TraverseParms version)
                MethodInfo targetMethod = null;
                foreach (var m in typeof(PathFinder).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "FindPathNow")
                    {
                        var pars = m.GetParameters();
                        // Chooses the first public instance FindPathNow whose third parameter is
                        // TraverseParms; if none matches, pathfinding is not patched and the other
                        // patches still go ahead.
                        if (pars.Length > 2 && pars[2].ParameterType == typeof(TraverseParms))
                        {
                            targetMethod = m;
                            break;
                        }
                    }
                }

                if (targetMethod != null)
                {
                    harmony.Patch(targetMethod,
                        prefix: new HarmonyMethod(typeof(RecorderCore), "Prefix_FindPath"),
                        postfix: new HarmonyMethod(typeof(RecorderCore), "Postfix_FindPath")
                    );
                }

                // Patch ScribeSaver.InitSaving / FinalizeSaving
                var initSave = AccessTools.Method(typeof(ScribeSaver), "InitSaving");
                // Each AccessTools lookup may return null, and that patch is then skipped on its
                // own.
                if (initSave != null)
                {
                    harmony.Patch(initSave,
                        prefix: new HarmonyMethod(typeof(RecorderCore), "Prefix_InitSaving")
                    );
                }

                var finalizeSave = AccessTools.Method(typeof(ScribeSaver), "FinalizeSaving");
                if (finalizeSave != null)
                {
                    harmony.Patch(finalizeSave,
                        postfix: new HarmonyMethod(typeof(RecorderCore), "Postfix_FinalizeSaving")
                    );
                }

                // Patch ScribeLoader.InitLoading / FinalizeLoading
                var initLoad = AccessTools.Method(typeof(ScribeLoader), "InitLoading");
                if (initLoad != null)
                {
                    harmony.Patch(initLoad,
                        prefix: new HarmonyMethod(typeof(RecorderCore), "Prefix_InitLoading")
                    );
                }

                var finalizeLoad = AccessTools.Method(typeof(ScribeLoader), "FinalizeLoading");
                if (finalizeLoad != null)
                {
                    harmony.Patch(finalizeLoad,
                        postfix: new HarmonyMethod(typeof(RecorderCore), "Postfix_FinalizeLoading")
                    );
                }

                // Patch Def compilation / startup lifecycle
                var doPlayDataLoad = AccessTools.Method(typeof(PlayDataLoader), "DoPlayDataLoading");
                if (doPlayDataLoad != null)
                {
                    harmony.Patch(doPlayDataLoad,
                        prefix: new HarmonyMethod(typeof(RecorderCore), "Prefix_DoPlayDataLoading"),
                        postfix: new HarmonyMethod(typeof(RecorderCore), "Postfix_DoPlayDataLoading")
                    );
                }

                // Reached only if every logger was created and every Harmony.Patch call returned
                // without throwing.
                Log.Message("[Engine Break] Deep Mechanical Telemetry Monitor — ONLINE.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; loggers created before the failure stay in
                // place.
                Log.Error("[Engine Break] Initialization failed: " + ex.Message);
            }
        }

        // --- PATHFINDING PATCHES ---
        public static void Prefix_FindPath(IntVec3 start, LocalTargetInfo target, TraverseParms traverseParms)
        {
            // A new Stopwatch is created for every FindPathNow call, so overlapping searches on
            // different threads would share and overwrite this one timer.
            _pathTimer = Stopwatch.StartNew();
        }

        /// <summary>
        /// Harmony matches these parameters by name to the patched method's arguments, and __result
        /// receives the path it returned.
        /// </summary>
        public static void Postfix_FindPath(IntVec3 start, LocalTargetInfo target, TraverseParms traverseParms, Verse.AI.PathEndMode peMode, ref Verse.AI.PawnPath __result)
        {
            if (_pathTimer == null) return;
            _pathTimer.Stop();
            double elapsedMs = _pathTimer.Elapsed.TotalMilliseconds;

            Pawn pawn = traverseParms.pawn;
            // A null path or one with Found false both count as failures.
            bool failed = __result == null || !__result.Found;
            // Example: a search taking 7.314 ms that finds a path is logged as path_spike with
            // path_elapsed_ms "7.31"; a failed search is logged whatever its duration.
            bool isSpike = elapsedMs > 5.0; // Log spikes > 5ms or failures

            if (isSpike || failed)
            {
                Dictionary<string, string> meta = new Dictionary<string, string>
                {
                    { "start", start.ToString() },
                    { "dest", target.ToString() },
                    { "pawn", pawn != null ? pawn.LabelShort : "None" },
                    { "pawn_def", pawn != null ? pawn.def.defName : "None" },
                    { "faction", (pawn?.Faction != null ? pawn.Faction.Name : "None") },
                    { "traverse_mode", traverseParms.mode.ToString() },
                    { "path_elapsed_ms", elapsedMs.ToString("F2") },
                    { "path_found", (!failed).ToString() }
                };

                // When a search is both slow and failed, the failure message and the path_failed
                // type are used.
                string msg = failed
                    ? string.Format("Pathfinding FAILED for pawn {0} to {1}", pawn?.LabelShort ?? "Unknown", target)
                    : string.Format("Pathfinding SPIKE ({0:F2}ms) for pawn {1} to {2}", elapsedMs, pawn?.LabelShort ?? "Unknown", target);

                _pathLogger.Log(failed ? "path_failed" : "path_spike", msg, meta);
            }
        }

        // --- SCRIBE SAVER PATCHES ---
        public static void Prefix_InitSaving(string filePath)
        {
            // Both save and load events go to engine_save.jsonl; the full path goes into meta and
            // the message holds only the file name.
            _saveTimer = Stopwatch.StartNew();
            _saveLogger.Log("save_started", "Started writing save file to: " + Path.GetFileName(filePath), new Dictionary<string, string>
            {
                { "path", filePath }
            });
        }

        public static void Postfix_FinalizeSaving()
        {
            if (_saveTimer == null) return;
            _saveTimer.Stop();
            double seconds = _saveTimer.Elapsed.TotalSeconds;

            _saveLogger.Log("save_finished", string.Format("Completed writing save game in {0:F2} seconds", seconds), new Dictionary<string, string>
            {
                { "save_elapsed_seconds", seconds.ToString("F2") }
            });
            // Clearing the timer makes a FinalizeSaving with no preceding InitSaving return early
            // without logging.
            _saveTimer = null;
        }

        // --- SCRIBE LOADER PATCHES ---
        public static void Prefix_InitLoading(string filePath)
        {
            // Restarting the timer here means a load that starts before the previous one finished
            // is timed from the newer start.
            _loadTimer = Stopwatch.StartNew();
            _saveLogger.Log("load_started", "Started reading save file: " + Path.GetFileName(filePath), new Dictionary<string, string>
            {
                { "path", filePath }
            });
        }

        public static void Postfix_FinalizeLoading()
        {
            if (_loadTimer == null) return;
            _loadTimer.Stop();
            double seconds = _loadTimer.Elapsed.TotalSeconds;

            _saveLogger.Log("load_finished", string.Format("Completed reading save game in {0:F2} seconds", seconds), new Dictionary<string, string>
            {
                { "load_elapsed_seconds", seconds.ToString("F2") }
            });
            // Same reset as for saving, so each load_finished pairs with the latest load_started.
            _loadTimer = null;
        }

        // --- STARTUP / DEF COMPILATION PATCHES ---
        public static void Prefix_DoPlayDataLoading()
        {
            // Times the whole PlayDataLoader.DoPlayDataLoading call, from its start to its return.
            _bootTimer = Stopwatch.StartNew();
            _bootLogger.Log("boot_started", "RimWorld PlayDataLoader initialized. Starting Def compilation and patching.");
        }

        public static void Postfix_DoPlayDataLoading()
        {
            if (_bootTimer == null) return;
            _bootTimer.Stop();
            double seconds = _bootTimer.Elapsed.TotalSeconds;

            // total_defs_compiled is read from the ThingDef database only, so other def types are
            // not included in the number.
            _bootLogger.Log("boot_finished", string.Format("RimWorld Def compilation and startup loading finished in {0:F2} seconds", seconds), new Dictionary<string, string>
            {
                { "boot_elapsed_seconds", seconds.ToString("F2") },
                { "total_defs_compiled", DefDatabase<ThingDef>.DefCount.ToString() }
            });
            // With the timer cleared, a later DoPlayDataLoading that reaches the postfix without
            // first passing this prefix logs nothing.
            _bootTimer = null;
        }
    }
}
