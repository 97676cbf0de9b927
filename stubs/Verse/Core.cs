// Stand-in for the game (RimWorld's Verse core): logging, defs and their XML loading, [DefOf]
// binding, mods and their settings, the game with its components and ticks. It is not the game;
// it does the plain work the mod's code calls, so the mod can run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    /// <summary>
    /// Defs are built by reflection from each XML element and filed under their own class and every
    /// base class up to Def. Def-typed fields are only queued while files are read, and are filled
    /// when ResolveAll runs. LoadedModManager.LoadMod runs these steps before it makes the Mod
    /// subclasses, so their constructors see defs that are already resolved. A Game becomes
    /// Current.Game when it is constructed. TickManager ticks spawned pawns before game components,
    /// and Find reaches them through Current.Game.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Quiet;
        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);
        private static void Write(string text)
        {
            lock (Lines) Lines.Add(text);
            // Output goes to the console and to Lines here, not to the game's log window.
            if (!Quiet) Console.WriteLine(text);
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => RawText;
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
        public static string CapitalizeFirst(this string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        public static string ToStringTicksToPeriod(this int ticks) =>
            ticks >= 2500 ? (ticks / 2500f).ToString("0.#", CultureInfo.InvariantCulture) + " 小时"
                : (ticks / 60f).ToString("0.#", CultureInfo.InvariantCulture) + " 秒";
    }

    public static class Rand
    {
        private static Random random = new Random(1);
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static int Range(int min, int maxExclusive) => random.Next(min, maxExclusive);
        public static bool Chance(float chance) => Value < chance;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartup : Attribute { }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public TaggedString LabelCap => (label ?? defName).CapitalizeFirst();
        public virtual void ResolveReferences() { }
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static List<T> AllDefsListForReading => defs;
        public static IEnumerable<T> AllDefs => defs;
        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out var old)) defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }
        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out var def) ? def : null;
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>Loads Defs/*.xml the way the game reads defs: element name is the def class,
    /// child elements are fields, &lt;li&gt; are list items, Class="" picks a subclass, and a def
    /// named in a field is looked up after every file is read.</summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadDefsFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node is not XmlElement element) continue;
                    // Abstract and ParentName attributes are not read here, so an abstract def is
                    // added like any other and nothing is inherited from a parent; the game merges
                    // parent defs into children and does not add abstract ones.
                    var type = GenTypes.GetTypeInAnyAssembly(element.GetAttribute("Class").NullOrEmpty() ? element.Name : element.GetAttribute("Class"));
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        Log.Error($"Unknown def type {element.Name} in {file}.");
                        continue;
                    }
                    AddDef((Def)ReadObject(element, type));
                }
            }
        }

        public static void AddDef(Def def)
        {
            for (var type = def.GetType(); type != typeof(object); type = type.BaseType)
            {
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                if (type == typeof(Def)) break;
            }
        }

        public static void ResolveAll()
        {
            foreach (var action in crossRefs) action();
            crossRefs.Clear();
        }

        public static Def FindDef(Type type, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        private static object ReadObject(XmlElement element, Type type)
        {
            var className = element.GetAttribute("Class");
            if (!className.NullOrEmpty()) type = GenTypes.GetTypeInAnyAssembly(className) ?? type;
            var obj = Activator.CreateInstance(type);
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is not XmlElement field) continue;
                var info = type.GetField(field.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (info == null)
                {
                    Log.Error($"{type.Name} has no field {field.Name}.");
                    continue;
                }
                ReadValue(field, info.FieldType, value => info.SetValue(obj, value));
            }
            return obj;
        }

        private static void ReadValue(XmlElement node, Type type, Action<object> set)
        {
            var text = node.InnerText.Trim();
            if (typeof(Def).IsAssignableFrom(type))
            {
                // A name that matches no def leaves the field null here with no message, while the
                // game logs an error for a cross-reference it cannot resolve.
                crossRefs.Add(() => set(FindDef(type, text)));
            }
            else if (type == typeof(Type))
            {
                set(GenTypes.GetTypeInAnyAssembly(text));
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                set(list);
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child is not XmlElement item) continue;
                    if (itemType == typeof(StatModifier))
                    {
                        var modifier = new StatModifier { value = ParseHelper.FromString<float>(item.InnerText.Trim()) };
                        var statName = item.Name;
                        crossRefs.Add(() => modifier.stat = DefDatabase<StatDef>.GetNamed(statName));
                        list.Add(modifier);
                        continue;
                    }
                    var index = list.Count;
                    list.Add(itemType.IsValueType ? Activator.CreateInstance(itemType) : null);
                    ReadValue(item, itemType, value => list[index] = value);
                }
            }
            else if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(IntVec3) || type == typeof(UnityEngine.Vector2))
            {
                set(ParseHelper.FromString(text, type));
            }
            else
            {
                set(ReadObject(node, type));
            }
        }
    }

    public static class ParseHelper
    {
        public static T FromString<T>(string text) => (T)FromString(text, typeof(T));

        public static object FromString(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (type == typeof(UnityEngine.Vector2))
            {
                var parts = text.Trim('(', ')').Split(',');
                return new UnityEngine.Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) return text.NullOrEmpty() ? null : FromString(text, underlying);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string ToSaveString(object value) => value switch
        {
            null => "",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            });

        public static Type GetTypeInAnyAssembly(string name)
        {
            if (name.NullOrEmpty()) return null;
            return AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);
        }

        public static IEnumerable<Type> AllSubclassesNonAbstract(this Type type) =>
            AllTypes.Where(t => type.IsAssignableFrom(t) && !t.IsAbstract && t != type);
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public string PackageIdPlayerFacing => PackageId;
        public ModContentPack(string rootDir, string packageId, string name)
        {
            RootDir = rootDir;
            PackageId = packageId;
            Name = name;
        }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.PackageId, Mod.GetType().Name, this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.PackageId, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }
    }

    /// <summary>The host's part of loading a mod folder: About.xml, the game's own defs, the
    /// folder's Defs, [DefOf] binding, the Mod subclass and the [StaticConstructorOnStartup]
    /// classes, in the order the game runs them.</summary>
    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningModsListForReading = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "RidingHostConfig");

        public static T GetMod<T>() where T : Mod => ModHandles.OfType<T>().FirstOrDefault();

        public static Mod LoadMod(string folder, Assembly modAssembly)
        {
            var about = new XmlDocument();
            about.Load(Path.Combine(folder, "About", "About.xml"));
            var meta = about.DocumentElement;
            var content = new ModContentPack(folder, meta["packageId"].InnerText, meta["name"].InnerText);
            RunningModsListForReading.Add(content);
            CoreDefs.Create();
            DirectXmlLoader.LoadDefsFolder(Path.Combine(folder, "Defs"));
            DirectXmlLoader.ResolveAll();
            DefOfHelper.RebindAllDefOfs();
            ContentFinder<UnityEngine.Texture2D>.Folders.Add(Path.Combine(folder, "Textures"));
            Mod handle = null;
            foreach (var type in modAssembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
            {
                handle = (Mod)Activator.CreateInstance(type, content);
                ModHandles.Add(handle);
            }
            foreach (var type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
            return handle;
        }

        private static string SettingsPath(string packageId, string modClass) =>
            Path.Combine(ConfigFolder, $"Mod_{packageId}_{modClass}.xml");

        public static T ReadModSettings<T>(string packageId, string modClass) where T : ModSettings, new()
        {
            var settings = new T();
            var path = SettingsPath(packageId, modClass);
            if (File.Exists(path)) Scribe.LoadFromFile(path, settings.ExposeData);
            return settings;
        }

        public static void WriteModSettings(string packageId, string modClass, ModSettings settings)
        {
            Directory.CreateDirectory(ConfigFolder);
            Scribe.SaveToFile(SettingsPath(packageId, modClass), "SettingsBlock", settings.ExposeData);
        }
    }

    public static class ContentFinder<T> where T : class
    {
        public static readonly List<string> Folders = new List<string>();

        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (var folder in Folders)
            {
                var file = Path.Combine(folder, itemPath + ".png");
                if (File.Exists(file)) return (T)(object)new UnityEngine.Texture2D(file);
            }
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {itemPath}.");
            return null;
        }
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    public class Game
    {
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly List<Map> Maps = new List<Map>();
        public readonly TickManager tickManager = new TickManager();
        public readonly FactionManager factionManager = new FactionManager();
        public Map CurrentMap => Maps.FirstOrDefault();

        /// <summary>Starts a new game as the game does: current game set, one component of every
        /// GameComponent class made from (Game), then FinalizeInit once the map exists.</summary>
        public Game()
        {
            Current.Game = this;
            Current.ProgramState = ProgramState.MapInitializing;
            FillComponents();
        }

        public void FillComponents()
        {
            components.Clear();
            foreach (var type in typeof(GameComponent).AllSubclassesNonAbstract())
            {
                var ctor = type.GetConstructor(new[] { typeof(Game) });
                if (ctor != null) components.Add((GameComponent)ctor.Invoke(new object[] { this }));
            }
        }

        public Map AddMap(int size)
        {
            var map = new Map(size) { Tile = Maps.Count };
            Maps.Add(map);
            return map;
        }

        public void FinalizeInit()
        {
            foreach (var component in components) component.FinalizeInit();
            Current.ProgramState = ProgramState.Playing;
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    /// <summary>Saves and loads the game's components through Scribe. Maps and pawns stay in
    /// memory here; references to them are found by their load ids.</summary>
    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            var game = Current.Game;
            Scribe.SaveToFile(path, "savegame", () =>
            {
                var components = game.components;
                Scribe_Collections.Look(ref components, "components", LookMode.Deep);
            });
        }

        public static void LoadGame(string path)
        {
            var game = Current.Game;
            Current.ProgramState = ProgramState.MapInitializing;
            game.FillComponents();
            var loaded = new List<GameComponent>(game.components);
            Scribe.LoadFromFile(path, () =>
            {
                foreach (var li in Scribe.Current["components"].ChildNodes.OfType<XmlElement>())
                {
                    var component = loaded.FirstOrDefault(c => c.GetType().FullName == li.GetAttribute("Class"));
                    if (component == null) continue;
                    Scribe.Enter(li);
                    try { component.ExposeData(); }
                    finally { Scribe.ExitNode(); }
                }
            });
            foreach (var component in game.components) component.LoadedGame();
            game.FinalizeInit();
        }
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>One game tick: every spawned pawn ticks (pather, job driver, health), then
        /// every game component.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            var game = Current.Game;
            foreach (var map in game.Maps)
            {
                foreach (var pawn in map.mapPawns.AllPawnsSpawned.ToList())
                {
                    if (pawn.Spawned) pawn.Tick();
                }
            }
            foreach (var component in game.components.ToList()) component.GameComponentTick();
        }

        public void DoTicks(int count)
        {
            for (var i = 0; i < count; i++) DoSingleTick();
        }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game.Maps;
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static readonly Targeter Targeter = new Targeter();
    }
}
