/*
 * Tests a recorder mod that writes JSON-lines logs. The static fields load one mod folder through
 * RecorderMod and the stub ModLister once per process. Tests then drive the stub game
 * (pathfinding, saving, loading, def loading) and poll the path, save and boot logs. Since those
 * logs are shared across tests, each test finds its own lines by a unique pawn name or file path
 * rather than by position. RobustLogger is also tested directly on fresh temp files: field order
 * and escaping, defaults outside play, rotation at 10 MB, and writing everything on Stop.
 */
using RimWorld;
using System.Diagnostics;
using System.Text.Json;
using Verse;
using Verse.AI;
using Xunit;

namespace EngineBreakRecorder.Tests
{
    /// <summary>
    /// RecorderCore initializes once per process, so every test lives in this one class and none
    /// runs in parallel with another. The tests that go through it share one mod folder.
    /// </summary>
    public class RecorderTests
    {
        /// <summary>
        /// Static initializers run in textual order, so ModDir must come first: the three log paths
        /// below are built from it.
        /// </summary>
        private static readonly string ModDir = LoadMod();
        private static readonly string PathLog = Path.Combine(ModDir, "Logs", "engine_path.jsonl");
        private static readonly string SaveLog = Path.Combine(ModDir, "Logs", "engine_save.jsonl");
        private static readonly string BootLog = Path.Combine(ModDir, "Logs", "engine_boot.jsonl");

        /// <summary>
        /// Every test begins after the mod is loaded, as play does in the game.
        /// </summary>
        public RecorderTests()
        {
            // With no explicit static constructor the class is beforefieldinit, so the runtime may
            // defer the static initializers until a static field is read. Reading ModDir here
            // makes LoadMod run before tests that touch no static field.
            _ = ModDir;
        }

        /// <summary>
        /// A mod folder with About.xml and two ThingDefs, made active and loaded as the game does.
        /// </summary>
        private static string LoadMod()
        {
            string dir = NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "About"));
            Directory.CreateDirectory(Path.Combine(dir, "Defs"));
            // AddActiveMod loads this file and takes its packageId, so without it XDocument.Load
            // throws and no mod becomes active.
            File.WriteAllText(Path.Combine(dir, "About", "About.xml"), "<ModMetaData><packageId>breakrecorder.engine</packageId></ModMetaData>");
            // These two ThingDefs are the ones the boot test expects to be counted after
            // DoPlayDataLoading.
            File.WriteAllText(Path.Combine(dir, "Defs", "Things.xml"), "<Defs><ThingDef><defName>Human</defName></ThingDef><ThingDef><defName>Muffalo</defName></ThingDef></Defs>");
            // Constructing the mod with its content pack mirrors the host's
            // Activator.CreateInstance call; the tests then read the logs under this folder's
            // Logs.
            new RecorderMod(ModLister.AddActiveMod(dir));
            return dir;
        }

        private static string NewFolder()
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so every call gives a new
            // folder; only the rotation test deletes its folder.
            string dir = Path.Combine(Path.GetTempPath(), "breakrecorder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The complete lines of a log, each parsed as JSON.
        /// </summary>
        private static List<JsonElement> Lines(string file)
        {
            string text;
            // FileShare.ReadWrite and Delete let this read open a file the logger still holds open
            // for writing or may rotate; File.ReadAllText shares only for reading and would fail
            // then.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                text = reader.ReadToEnd();
            // Cutting at the last newline drops a line still being written; with no newline,
            // LastIndexOf gives -1 and the text is empty. Clone detaches each element from its
            // JsonDocument.
            return text.Substring(0, text.LastIndexOf('\n') + 1).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
        }

        /// <summary>
        /// Waits, at most 10 seconds, until the log holds a line matching first followed by enough
        /// lines to make count, and returns the lines from that one on.
        /// </summary>
        private static List<JsonElement> WaitFor(string file, Func<JsonElement, bool> first, int count)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // A missing file counts as no lines, and SkipWhile keeps the first matching line
                // and everything after it.
                List<JsonElement> lines = File.Exists(file) ? Lines(file).SkipWhile(l => !first(l)).ToList() : new List<JsonElement>();
                if (lines.Count >= count) return lines;
                // Fails the test once 10 seconds pass; until then the loop polls every 20 ms.
                Assert.True(watch.Elapsed.TotalSeconds < 10, "the lines waited for are not in " + file);
                Thread.Sleep(20);
            }
        }

        private static string Type(JsonElement line) => line.GetProperty("s").GetString();

        /// <summary>
        /// Gives null when either the meta object or the key is absent, so a null comparison simply
        /// does not match.
        /// </summary>
        private static string Meta(JsonElement line, string key) =>
            line.TryGetProperty("meta", out JsonElement meta) && meta.TryGetProperty(key, out JsonElement value) ? value.GetString() : null;

        /// <summary>
        /// Starts a game at the given tick on a new map with one pawn spawned on it.
        /// </summary>
        private static Pawn Play(int size, int tick, string name)
        {
            // These statics stay set after the test, so later tests in the process see this map,
            // tick and Playing state.
            Find.CurrentMap = new Map(size);
            Find.TickManager = new TickManager { TicksGame = tick };
            Current.ProgramState = ProgramState.Playing;
            var pawn = new Pawn { LabelShort = name, def = new ThingDef { defName = "Human" }, Faction = new Faction { Name = "Colony" } };
            Find.CurrentMap.mapPawns.AllPawns.Add(pawn);
            return pawn;
        }

        private static PawnPath FindPath(Map map, Pawn pawn, int x, int z)
        {
            var parms = new TraverseParms { pawn = pawn, mode = TraverseMode.ByPawn };
            // The search always starts at cell (0, 0, 0).
            return map.pathFinder.FindPathNow(new IntVec3(0, 0, 0), new LocalTargetInfo(new IntVec3(x, 0, z)), parms, PathEndMode.OnCell);
        }

        /// <summary>
        /// Saves to a new file through InitSaving and FinalizeSaving; returns its path.
        /// </summary>
        private static string Save()
        {
            // A new folder per save makes the path unique in the shared save log, and WaitFor
            // finds this call's lines by that path.
            string file = Path.Combine(NewFolder(), "game.rws");
            var saver = new ScribeSaver();
            saver.InitSaving(file);
            saver.FinalizeSaving();
            return file;
        }

        /// <summary>
        /// Loads a new save file through InitLoading and FinalizeLoading; returns its path.
        /// </summary>
        private static string LoadSave()
        {
            string file = Path.Combine(NewFolder(), "game.rws");
            // A bare root element is enough for XDocument.Load to succeed in InitLoading.
            File.WriteAllText(file, "<savegame/>");
            var loader = new ScribeLoader();
            loader.InitLoading(file);
            loader.FinalizeLoading();
            return file;
        }

        [Fact]
        public void Load_WritesTheFoundationLineOfEachLog()
        {
            foreach (string log in new[] { PathLog, SaveLog, BootLog })
                Assert.Equal("foundation", Type(WaitFor(log, l => Type(l) == "foundation", 1)[0]));
        }

        [Fact]
        public void Pathfinding_RecordsFailedAndSlowSearchesButNotFastFoundOnes()
        {
            Pawn pawn = Play(10, 500, "Ada");
            // (20, 20) is outside the 10 by 10 map, so the goal index is -1. The search visits all
            // 100 cells and returns an empty path, which is expected to be logged as path_failed.
            Assert.False(FindPath(Find.CurrentMap, pawn, 20, 20).Found);
            // A 2000 by 2000 map has four million cells, and reaching the far corner is expected
            // to take over 5 ms, giving a path_spike line. The pawn still names Ada although it is
            // on a different map.
            Assert.True(FindPath(new Map(2000), pawn, 1999, 1999).Found);
            // This quick found search is expected to write nothing, so the third line is the
            // second failure.
            Assert.True(FindPath(Find.CurrentMap, pawn, 1, 1).Found);
            Assert.False(FindPath(Find.CurrentMap, pawn, 30, 30).Found);

            // Ada is used by no other test, so the first line naming her starts this test's lines.
            List<JsonElement> lines = WaitFor(PathLog, l => Meta(l, "pawn") == "Ada", 3);
            Assert.Equal(new[] { "path_failed", "path_spike", "path_failed" }, lines.Take(3).Select(Type));
            JsonElement failed = lines[0];
            Assert.Equal(("Ada", "Human", "Colony", "ByPawn", "False"),
                (Meta(failed, "pawn"), Meta(failed, "pawn_def"), Meta(failed, "faction"), Meta(failed, "traverse_mode"), Meta(failed, "path_found")));
            // pawns is 1 because Play put one pawn on Find.CurrentMap, not on the 2000 map.
            Assert.Equal((500, "Playing", 1), (failed.GetProperty("tick").GetInt32(), failed.GetProperty("state").GetString(), failed.GetProperty("pawns").GetInt32()));
            Assert.Equal("(20, 0, 20)", Meta(failed, "dest"));
            Assert.Equal("True", Meta(lines[1], "path_found"));
            // Meta values are strings, so the elapsed time is parsed before being compared with
            // 5.0.
            Assert.True(double.Parse(Meta(lines[1], "path_elapsed_ms")) > 5.0);
            Assert.Equal("(30, 0, 30)", Meta(lines[2], "dest"));
        }

        [Fact]
        public void Saving_RecordsTheStartWithItsPathAndTheFinishWithItsTime()
        {
            string file = Save();

            List<JsonElement> lines = WaitFor(SaveLog, l => Meta(l, "path") == file, 2);
            Assert.Equal(new[] { "save_started", "save_finished" }, lines.Take(2).Select(Type));
            Assert.True(double.Parse(Meta(lines[1], "save_elapsed_seconds")) >= 0);
        }

        [Fact]
        public void Loading_RecordsTheStartWithItsPathAndTheFinishWithItsTime()
        {
            string file = LoadSave();

            List<JsonElement> lines = WaitFor(SaveLog, l => Meta(l, "path") == file, 2);
            Assert.Equal(new[] { "load_started", "load_finished" }, lines.Take(2).Select(Type));
            Assert.True(double.Parse(Meta(lines[1], "load_elapsed_seconds")) >= 0);
        }

        [Fact]
        public void Boot_RecordsTheThingDefsOfTheModsDefsFiles()
        {
            PlayDataLoader.DoPlayDataLoading();

            List<JsonElement> lines = WaitFor(BootLog, l => Type(l) == "boot_started", 2);
            Assert.Equal("boot_finished", Type(lines[1]));
            // This is the only DoPlayDataLoading call in the tests, and the active mod's Defs hold
            // two ThingDefs, so DefDatabase holds 2.
            Assert.Equal("2", Meta(lines[1], "total_defs_compiled"));
        }

        [Fact]
        public void Finalizing_WithNoInitBeforeItRecordsNothing()
        {
            Save();
            LoadSave();
            // A fresh saver has a null writer, so the stub's FinalizeSaving returns at once. The
            // test expects no finished line without a matching start.
            new ScribeSaver().FinalizeSaving();
            new ScribeLoader().FinalizeLoading();
            string file = LoadSave();

            // Waiting for the final load's pair means the earlier calls have had their lines
            // written before the whole log is counted.
            WaitFor(SaveLog, l => Meta(l, "path") == file, 2);
            List<string> types = Lines(SaveLog).Select(Type).ToList();
            Assert.Equal(types.Count(t => t == "save_started"), types.Count(t => t == "save_finished"));
            Assert.Equal(types.Count(t => t == "load_started"), types.Count(t => t == "load_finished"));
        }

        [Fact]
        public void Initialize_ASecondTimeWithAnotherFolderChangesNothing()
        {
            string other = NewFolder();
            // A second Initialize is expected to be ignored: lines still go to ModDir's save log
            // and no Logs folder appears under the other folder.
            RecorderCore.Initialize(other);
            string file = LoadSave();

            // Exactly two lines from the start line on shows that no second recorder added copies.
            Assert.Equal(2, WaitFor(SaveLog, l => Meta(l, "path") == file, 2).Count);
            Assert.False(Directory.Exists(Path.Combine(other, "Logs")));
        }

        [Fact]
        public void RobustLogger_WritesEachEntryAsOneJsonObjectWithItsTextEscaped()
        {
            string file = Path.Combine(NewFolder(), "Logs", "test.jsonl");
            var logger = new RobustLogger(file);
            // The text holds quotes, backslashes, a newline, a carriage return and a tab, all of
            // which need JSON escaping. An unescaped newline would split the entry across two
            // lines in Lines.
            string text = "say \"hi\" to C:\\mods\\\nnext line\r\tend";
            logger.Log("kind", text, new Dictionary<string, string> { { "key \"" + text, text } });
            logger.Stop();

            JsonElement line = Assert.Single(Lines(file));
            // Expects the fixed property order t, s, m, tick, state, speed, pawns, meta.
            Assert.Equal(new[] { "t", "s", "m", "tick", "state", "speed", "pawns", "meta" }, line.EnumerateObject().Select(p => p.Name));
            Assert.Equal(("kind", text), (Type(line), line.GetProperty("m").GetString()));
            Assert.Equal(text, Meta(line, "key \"" + text));
        }

        [Fact]
        public void RobustLogger_WritesDefaultsOutsidePlayingAndTheGameValuesWhilePlaying()
        {
            string file = Path.Combine(NewFolder(), "state.jsonl");
            var logger = new RobustLogger(file);
            // Outside Playing, the logger is expected to write tick -1, state MainMenu, speed None
            // and 0 pawns.
            Current.ProgramState = ProgramState.Entry;
            logger.Log("menu", "");
            Play(10, 1234, "Bea");
            logger.Log("game", "");
            logger.Stop();

            var values = Lines(file).Select(l => (l.GetProperty("tick").GetInt32(), l.GetProperty("state").GetString(), l.GetProperty("speed").GetString(), l.GetProperty("pawns").GetInt32()));
            Assert.Equal(new[] { (-1, "MainMenu", "None", 0), (1234, "Playing", "Normal", 1) }, values);
        }

        [Fact]
        public void RobustLogger_RotatesAFileOf10MBOrMoreAndShiftsTheOlderBackups()
        {
            string dir = NewFolder();
            string full = Path.Combine(dir, "full.jsonl");
            string under = Path.Combine(dir, "under.jsonl");
            // Exactly 10 MiB, 10485760 bytes; the second file is one byte short of it.
            File.WriteAllBytes(full, new byte[10 * 1024 * 1024]);
            File.WriteAllBytes(under, new byte[10 * 1024 * 1024 - 1]);
            File.WriteAllText(full + ".1", "one");
            File.WriteAllText(full + ".2", "two");
            File.WriteAllText(full + ".3", "three");

            // Rotation is expected when the logger is constructed, since nothing is logged before
            // Stop.
            new RobustLogger(full).Stop();
            new RobustLogger(under).Stop();

            Assert.False(File.Exists(full));
            // The full file becomes .1, old .1 becomes .2 and old .2 becomes .3; what happens to
            // the former .3 is not checked.
            Assert.Equal(10 * 1024 * 1024, new FileInfo(full + ".1").Length);
            Assert.Equal(("one", "two"), (File.ReadAllText(full + ".2"), File.ReadAllText(full + ".3")));
            // One byte under the limit gives no rotation.
            Assert.False(File.Exists(under + ".1"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RobustLogger_StopWritesEveryQueuedLine()
        {
            string file = Path.Combine(NewFolder(), "stop.jsonl");
            var logger = new RobustLogger(file);
            // Two thousand entries are queued back to back; Stop is expected to write all of them,
            // in order, before it returns.
            for (int i = 0; i < 2000; i++) logger.Log("line", i.ToString());
            logger.Stop();

            Assert.Equal(Enumerable.Range(0, 2000).Select(i => i.ToString()), Lines(file).Select(l => l.GetProperty("m").GetString()));
        }
    }
}
