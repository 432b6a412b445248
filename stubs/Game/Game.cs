/*
 * Stand-in for the game (RimWorld), a host program that no registry serves. It holds only the
 * types and members that src/RecorderCore.cs and the host in stubs/Host use, in the namespaces
 * where the mod resolves them, and does plain but real work on its caller's input.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Verse.AI;

namespace Verse
{
    public abstract class Mod
    {
        public Mod(ModContentPack content) { }
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir, string packageId)
        {
            RootDir = rootDir;
            PackageId = packageId;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class ModLister
    {
        internal static readonly List<ModContentPack> ActiveMods = new List<ModContentPack>();

        /// <summary>
        /// Makes the folder an active mod under the packageId of its About/About.xml.
        /// </summary>
        public static ModContentPack AddActiveMod(string rootDir)
        {
            rootDir = Path.GetFullPath(rootDir);
            XElement about = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root;
            var mod = new ModContentPack(rootDir, (string)about.Element("packageId"));
            ActiveMods.Add(mod);
            return mod;
        }

        public static ModContentPack GetActiveModWithIdentifier(string packageId, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return ActiveMods.FirstOrDefault(m => string.Equals(m.PackageId, packageId, comparison));
        }
    }

    public static class Log
    {
        public static void Message(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine("Warning: " + text); }
        public static void Error(string text) { Console.WriteLine("Error: " + text); }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public enum TimeSpeed { Paused, Normal }

    public class TickManager
    {
        public int TicksGame;
        public TimeSpeed CurTimeSpeed = TimeSpeed.Normal;
    }

    public static class Find
    {
        public static TickManager TickManager;
        public static Map CurrentMap;
    }

    public class Map
    {
        public readonly int Size;
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly PathFinder pathFinder;

        public Map(int size)
        {
            Size = size;
            pathFinder = new PathFinder(this);
        }

        public bool InBounds(IntVec3 c)
        {
            return c.x >= 0 && c.z >= 0 && c.x < Size && c.z < Size;
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawns = new List<Pawn>();
        public int AllPawnsCount { get { return AllPawns.Count; } }
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;

        public LocalTargetInfo(IntVec3 cell) { Cell = cell; }

        public override string ToString() { return Cell.ToString(); }
    }

    public enum TraverseMode { ByPawn }

    public struct TraverseParms
    {
        public Pawn pawn;
        public TraverseMode mode;
    }

    public class ThingDef
    {
        public string defName;
    }

    public class Pawn
    {
        public string LabelShort;
        public ThingDef def;
        public Faction Faction;
    }

    public static class DefDatabase<T>
    {
        public static readonly List<T> AllDefs = new List<T>();
        public static int DefCount { get { return AllDefs.Count; } }
    }

    public class PathFinder
    {
        private readonly Map map;

        public PathFinder(Map map) { this.map = map; }

        /// <summary>
        /// Breadth-first search over the map's cells from start; a target that is never reached
        /// (one outside the map) gives a path that is not found.
        /// </summary>
        public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo target, TraverseParms traverseParms, PathEndMode peMode)
        {
            int size = map.Size;
            // 1 + the index of the cell each cell was reached from; 0 while unvisited.
            int[] cameFrom = new int[size * size];
            var open = new Queue<int>();
            if (map.InBounds(start))
            {
                int first = start.x * size + start.z;
                cameFrom[first] = first + 1;
                open.Enqueue(first);
            }
            int goal = map.InBounds(target.Cell) ? target.Cell.x * size + target.Cell.z : -1;
            var nodes = new List<IntVec3>();
            while (open.Count > 0)
            {
                int cell = open.Dequeue();
                if (cell == goal)
                {
                    for (int c = cell; ; c = cameFrom[c] - 1)
                    {
                        nodes.Add(new IntVec3(c / size, 0, c % size));
                        if (cameFrom[c] - 1 == c) break;
                    }
                    nodes.Reverse();
                    break;
                }
                int x = cell / size, z = cell % size;
                int[] next = { x > 0 ? cell - size : -1, x < size - 1 ? cell + size : -1, z > 0 ? cell - 1 : -1, z < size - 1 ? cell + 1 : -1 };
                foreach (int n in next)
                {
                    if (n >= 0 && cameFrom[n] == 0)
                    {
                        cameFrom[n] = cell + 1;
                        open.Enqueue(n);
                    }
                }
            }
            return new PawnPath(nodes);
        }
    }

    /// <summary>
    /// The game's save writer: the caller writes the game's elements into writer between
    /// InitSaving and FinalizeSaving. The patched methods are kept from being inlined, as the
    /// game's large ones are, so that Harmony's patches always run.
    /// </summary>
    public class ScribeSaver
    {
        public XmlWriter writer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitSaving(string filePath)
        {
            writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true });
            writer.WriteStartElement("savegame");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeSaving()
        {
            if (writer == null) return;
            writer.WriteEndElement();
            writer.Close();
            writer = null;
        }
    }

    /// <summary>
    /// The game's save reader: root holds the save file's root element between InitLoading and
    /// FinalizeLoading.
    /// </summary>
    public class ScribeLoader
    {
        public XElement root;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitLoading(string filePath)
        {
            root = XDocument.Load(filePath).Root;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeLoading()
        {
            root = null;
        }
    }

    public static class PlayDataLoader
    {
        /// <summary>
        /// Loads every ThingDef in the active mods' Defs/ XML files into DefDatabase.
        /// </summary>
        public static void DoPlayDataLoading()
        {
            foreach (ModContentPack mod in ModLister.ActiveMods)
            {
                string defs = Path.Combine(mod.RootDir, "Defs");
                if (!Directory.Exists(defs)) continue;
                foreach (string file in Directory.GetFiles(defs, "*.xml", SearchOption.AllDirectories))
                {
                    foreach (XElement def in XDocument.Load(file).Root.Elements("ThingDef"))
                    {
                        DefDatabase<ThingDef>.AllDefs.Add(new ThingDef { defName = (string)def.Element("defName") });
                    }
                }
            }
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { OnCell }

    public class PawnPath
    {
        public readonly List<IntVec3> Nodes;

        public PawnPath(List<IntVec3> nodes) { Nodes = nodes; }

        public bool Found { get { return Nodes.Count > 0; } }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public string Name;
    }
}
