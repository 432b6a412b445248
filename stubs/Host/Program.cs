// Stand-in for the game (RimWorld): a small host that loads the mods in the folders given as
// arguments the way the game does, then plays a session from commands typed on standard input.
using RimWorld;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Verse;
using Verse.AI;

// 1. Each folder's About/About.xml gives the packageId that ModLister finds it by.
List<ModContentPack> mods = args.Select(ModLister.AddActiveMod).ToList();
// 2. Each Mod subclass is created with its folder's content, then the marked class constructors run.
foreach (ModContentPack mod in mods)
{
    string assemblies = Path.Combine(mod.RootDir, "Assemblies");
    if (!Directory.Exists(assemblies)) continue;
    foreach (string dll in Directory.GetFiles(assemblies, "*.dll"))
    {
        Type[] types = Assembly.LoadFrom(dll).GetTypes();
        foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
            Activator.CreateInstance(type, mod);
        // Here the marked class constructors run before any defs are loaded, whereas the game
        // calls them after def loading, at the end of PlayDataLoader.DoPlayDataLoading.
        foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }
}
// 3. The ThingDefs of the mods' Defs/ folders.
PlayDataLoader.DoPlayDataLoading();
Console.WriteLine("Loaded " + DefDatabase<ThingDef>.DefCount + " ThingDefs. Commands: new, pawn, tick, path, save, load, quit.");

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    try
    {
        Console.WriteLine(Run(a));
    }
    catch (Exception ex)
    {
        Log.Error(line + ": " + ex.Message);
    }
}

static string Run(string[] a)
{
    Map map = Find.CurrentMap;
    switch (a[0])
    {
        case "new":
            StartGame(new Map(int.Parse(a[1])), 0);
            return "new game on a " + a[1] + " by " + a[1] + " map";
        case "pawn":
            ThingDef def = DefDatabase<ThingDef>.AllDefs.FirstOrDefault(d => d.defName == a[2]);
            if (def == null) return "unknown def: " + a[2];
            Spawn(map, a[1], def, a[3]);
            return "spawned " + a[1];
        case "tick":
            Find.TickManager.TicksGame += int.Parse(a[1]);
            return "tick " + Find.TickManager.TicksGame;
        case "path":
            Pawn pawn = map.mapPawns.AllPawns.FirstOrDefault(p => p.LabelShort == a[1]);
            if (pawn == null) return "unknown pawn: " + a[1];
            var parms = new TraverseParms { pawn = pawn, mode = TraverseMode.ByPawn };
            var target = new LocalTargetInfo(new IntVec3(int.Parse(a[4]), 0, int.Parse(a[5])));
            PawnPath path = map.pathFinder.FindPathNow(new IntVec3(int.Parse(a[2]), 0, int.Parse(a[3])), target, parms, PathEndMode.OnCell);
            return path.Found ? "path found: " + path.Nodes.Count + " cells" : "no path to " + target;
        case "save":
            // A save here holds only the tick, the map size and each pawn's name, def and faction
            // as flat elements, far less than a game save, and load rebuilds a new map from just
            // these.
            Directory.CreateDirectory("Saves");
            var saver = new ScribeSaver();
            saver.InitSaving(SavePath(a[1]));
            saver.writer.WriteElementString("tick", Find.TickManager.TicksGame.ToString());
            saver.writer.WriteElementString("mapSize", map.Size.ToString());
            foreach (Pawn p in map.mapPawns.AllPawns)
                new XElement("pawn", new XAttribute("name", p.LabelShort), new XAttribute("def", p.def.defName), new XAttribute("faction", p.Faction.Name)).WriteTo(saver.writer);
            saver.FinalizeSaving();
            return "saved " + SavePath(a[1]);
        case "load":
            var loader = new ScribeLoader();
            loader.InitLoading(SavePath(a[1]));
            var loaded = new Map((int)loader.root.Element("mapSize"));
            foreach (XElement p in loader.root.Elements("pawn"))
                Spawn(loaded, (string)p.Attribute("name"), DefDatabase<ThingDef>.AllDefs.First(d => d.defName == (string)p.Attribute("def")), (string)p.Attribute("faction"));
            StartGame(loaded, (int)loader.root.Element("tick"));
            loader.FinalizeLoading();
            return "loaded " + SavePath(a[1]) + ": tick " + Find.TickManager.TicksGame + ", " + loaded.mapPawns.AllPawnsCount + " pawns";
        default:
            return "unknown command: " + a[0];
    }
}

static void StartGame(Map map, int tick)
{
    Find.CurrentMap = map;
    Find.TickManager = new TickManager { TicksGame = tick };
    Current.ProgramState = ProgramState.Playing;
}

static void Spawn(Map map, string name, ThingDef def, string faction)
{
    map.mapPawns.AllPawns.Add(new Pawn { LabelShort = name, def = def, Faction = new Faction { Name = faction } });
}

static string SavePath(string name)
{
    return Path.Combine("Saves", name + ".rws");
}
