// Stand-in for the game's save system (Verse Scribe): saves IExposable data to an XML file and
// loads it back in the game's passes (LoadingVars, ResolvingCrossRefs, PostLoadInit), with deep
// objects, value and deep collections, dictionaries and references to things by load id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Verse
{
    /// <summary>
    /// Data is saved as an XML tree, with a stack of elements tracking the current node as values,
    /// deep objects, references and collections are written beneath it. Loading runs the caller's
    /// expose action three times, once for each pass. Deep objects made in the first pass are kept
    /// by their element, so the later passes expose those same objects again.
    /// </summary>
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XmlDocument doc;
        private static readonly Stack<XmlElement> nodes = new Stack<XmlElement>();

        internal static XmlElement Current => nodes.Peek();

        public static void SaveToFile(string path, string rootName, Action expose)
        {
            doc = new XmlDocument();
            var root = doc.CreateElement(rootName);
            doc.AppendChild(root);
            nodes.Clear();
            nodes.Push(root);
            mode = LoadSaveMode.Saving;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; nodes.Clear(); }
            doc.Save(path);
        }

        public static void LoadFromFile(string path, Action expose)
        {
            doc = new XmlDocument();
            doc.Load(path);
            deepObjects.Clear();
            try
            {
                foreach (var pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    nodes.Clear();
                    nodes.Push(doc.DocumentElement);
                    expose();
                }
            }
            finally { mode = LoadSaveMode.Inactive; nodes.Clear(); }
        }

        public static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                var element = doc.CreateElement(name);
                Current.AppendChild(element);
                nodes.Push(element);
                return true;
            }
            var child = Current[name];
            if (child == null) return false;
            nodes.Push(child);
            return true;
        }

        internal static void Enter(XmlElement element) => nodes.Push(element);

        public static void ExitNode() => nodes.Pop();

        internal static XmlElement AddElement(string name, string text)
        {
            var element = doc.CreateElement(name);
            element.InnerText = text;
            Current.AppendChild(element);
            return element;
        }

        /// <summary>Writes or reads one item of a collection in the given look mode. Deep objects
        /// made in LoadingVars are remembered by their node so the later passes reach them.</summary>
        internal static void SaveItem(object item, LookMode lookMode, string name = "li")
        {
            switch (lookMode)
            {
                case LookMode.Deep:
                    if (item == null) { AddElement(name, "").SetAttribute("IsNull", "True"); return; }
                    var element = AddElement(name, "");
                    element.SetAttribute("Class", item.GetType().FullName);
                    nodes.Push(element);
                    try { ((IExposable)item).ExposeData(); }
                    finally { nodes.Pop(); }
                    return;
                case LookMode.Reference:
                    AddElement(name, (item as ILoadReferenceable)?.GetUniqueLoadID() ?? "null");
                    return;
                case LookMode.Def:
                    AddElement(name, (item as Def)?.defName ?? "null");
                    return;
                default:
                    AddElement(name, ParseHelper.ToSaveString(item));
                    return;
            }
        }

        private static readonly Dictionary<XmlElement, object> deepObjects = new Dictionary<XmlElement, object>();

        internal static object LoadItem(XmlElement element, Type type, LookMode lookMode, object[] ctorArgs)
        {
            switch (lookMode)
            {
                case LookMode.Deep:
                    if (element.GetAttribute("IsNull") == "True") return null;
                    if (mode != LoadSaveMode.LoadingVars && deepObjects.TryGetValue(element, out var existing))
                    {
                        nodes.Push(element);
                        try { ((IExposable)existing).ExposeData(); }
                        finally { nodes.Pop(); }
                        return existing;
                    }
                    var className = element.GetAttribute("Class");
                    var objType = className.NullOrEmpty() ? type : GenTypes.GetTypeInAnyAssembly(className) ?? type;
                    var obj = ctorArgs != null && ctorArgs.Length > 0 ? Activator.CreateInstance(objType, ctorArgs) : Activator.CreateInstance(objType, true);
                    deepObjects[element] = obj;
                    nodes.Push(element);
                    try { ((IExposable)obj).ExposeData(); }
                    finally { nodes.Pop(); }
                    return obj;
                case LookMode.Reference:
                    return LoadedObjectDirectory.Find(element.InnerText);
                case LookMode.Def:
                    return DirectXmlLoader.FindDef(type, element.InnerText);
                default:
                    return ParseHelper.FromString(element.InnerText, type);
            }
        }
    }

    /// <summary>Finds a loaded object by its load id: the things on the game's maps.</summary>
    public static class LoadedObjectDirectory
    {
        public static ILoadReferenceable Find(string loadId)
        {
            // Only things and pawns on the current game's maps are searched; the game resolves
            // references to any registered ILoadReferenceable, such as factions, through its
            // cross-reference handling.
            if (loadId.NullOrEmpty() || loadId == "null" || Current.Game == null) return null;
            foreach (var map in Current.Game.Maps)
            {
                foreach (var thing in map.listerThings.AllThings.Concat(map.mapPawns.AllPawns))
                {
                    if (thing.GetUniqueLoadID() == loadId) return thing;
                }
            }
            return null;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    Scribe.AddElement(label, ParseHelper.ToSaveString(value));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var element = Scribe.Current[label];
                value = element == null ? defaultValue : (T)ParseHelper.FromString(element.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.SaveItem(target, LookMode.Deep, label);
            }
            else if (Scribe.mode != LoadSaveMode.Inactive)
            {
                var element = Scribe.Current[label];
                target = element == null ? (Scribe.mode == LoadSaveMode.LoadingVars ? default : target)
                    : (T)Scribe.LoadItem(element, typeof(T), LookMode.Deep, ctorArgs);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.SaveItem(refee, LookMode.Reference, label);
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var element = Scribe.Current[label];
                refee = element == null ? default : (T)Scribe.LoadItem(element, typeof(T), LookMode.Reference, null);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined) lookMode = DefaultMode(typeof(T));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.EnterNode(label);
                try { foreach (var item in list) Scribe.SaveItem(item, lookMode); }
                finally { Scribe.ExitNode(); }
                return;
            }
            if (Scribe.mode == LoadSaveMode.Inactive) return;
            var element = Scribe.Current[label];
            if (element == null)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) list = null;
                return;
            }
            var loadNow = Scribe.mode == LoadSaveMode.LoadingVars || lookMode == LookMode.Deep
                || (lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs);
            if (!loadNow) return;
            var items = new List<T>();
            foreach (var li in element.ChildNodes.OfType<XmlElement>())
            {
                items.Add((T)Scribe.LoadItem(li, typeof(T), lookMode, ctorArgs));
            }
            list = items;
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode = LookMode.Undefined)
        {
            var list = set?.ToList();
            Look(ref list, label, lookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars) set = list == null ? null : new HashSet<T>(list);
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode = LookMode.Undefined, LookMode valueLookMode = LookMode.Undefined)
        {
            if (keyLookMode == LookMode.Undefined) keyLookMode = DefaultMode(typeof(K));
            if (valueLookMode == LookMode.Undefined) valueLookMode = DefaultMode(typeof(V));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                Scribe.EnterNode(label);
                try
                {
                    Scribe.EnterNode("keys");
                    foreach (var key in dict.Keys) Scribe.SaveItem(key, keyLookMode);
                    Scribe.ExitNode();
                    Scribe.EnterNode("values");
                    foreach (var value in dict.Values) Scribe.SaveItem(value, valueLookMode);
                    Scribe.ExitNode();
                }
                finally { Scribe.ExitNode(); }
                return;
            }
            if (Scribe.mode == LoadSaveMode.Inactive) return;
            var element = Scribe.Current[label];
            if (element == null)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) dict = null;
                return;
            }
            if (Scribe.mode != LoadSaveMode.LoadingVars && valueLookMode != LookMode.Deep) return;
            var keys = element["keys"].ChildNodes.OfType<XmlElement>().Select(e => (K)Scribe.LoadItem(e, typeof(K), keyLookMode, null)).ToList();
            var values = element["values"].ChildNodes.OfType<XmlElement>().Select(e => (V)Scribe.LoadItem(e, typeof(V), valueLookMode, null)).ToList();
            var result = new Dictionary<K, V>();
            for (var i = 0; i < keys.Count && i < values.Count; i++) result[keys[i]] = values[i];
            // The later passes only re-expose the deep values; the dictionary stays as LoadingVars left it.
            if (Scribe.mode == LoadSaveMode.LoadingVars) dict = result;
        }

        private static LookMode DefaultMode(Type type) =>
            typeof(Def).IsAssignableFrom(type) ? LookMode.Def
            : typeof(ILoadReferenceable).IsAssignableFrom(type) ? LookMode.Reference
            : typeof(IExposable).IsAssignableFrom(type) ? LookMode.Deep
            : LookMode.Value;
    }
}
