// Stand-in for Unity's AssetBundle, Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement),
// RoR2's LegacyResourcesAPI and RoR2.ContentManagement, and R2API (PrefabAPI, LanguageAPI).
//
// Placeholder bundle format: UTF-8 text, one directive per line. Blank lines and lines starting with # are skipped.
// Tokens are split on spaces; "double quotes" keep spaces. Asset names are matched case-insensitively.
//   AssetBundle <bundleName>              first directive; a file without it is not a bundle (loading returns null)
//   asset <Kind> <name>                   starts an asset; the following lines belong to it until the next "asset"
// Kinds and their lines:
//   GameObject  node <path>               make a child; path "a/b/c" under the root, "." is the root, parents made as needed
//               add <path> <Type> [m=v ...]   add a component (type by short or full name) and set its members
//               set <path> <Type> [m=v ...]   set members of the first <Type> there (Type may be GameObject or Transform;
//                                             GameObject active=false deactivates)
//               pair <path> <key> <target>    append (key, transform at <target>) to the ChildLocator at <path>
//   AnimatorController  layer <name> | state <layer> <state> [clip] | param <name> <Float|Int|Bool|Trigger>
//               | clip <name> <lengthSeconds>
//   AnimationClip  length <seconds> | set [m=v ...]
//   Texture2D   size <w> <h>
//   Sprite      size <w> <h> (a texture of its own) | texture @<texture>; a Texture2D load of a sprite gives its texture
//   Material    shader <shaderName> | float <prop> <v> | color <prop> <r,g,b[,a]> | texture <prop> @<texture>
//               | keyword <KEYWORD>
//   Shader      property <name> [<name> ...]        (the asset name is the shader name)
//   Mesh        vertices <x,y,z;x,y,z;...> | triangles <i,j,k,...>
//   TextAsset   text <rest of the line, verbatim>  (one line each, joined with \n)
//   <ScriptableObject type>  set [m=v ...]
// Member values (m=v; m may be a dotted path into struct fields such as data.pivotVerticalOffset): numbers,
// true/false, enums (A|B for flags), vectors, quaternions (Euler angles) and colors as 1,2,3[,4], strings
// (quoted if they hold spaces), type names for Type or SerializableEntityStateType members, @name for another asset
// of the same bundle, %path[#n] for an object of this hierarchy (the GameObject, Transform or n-th component of the
// member's type there), null, and arrays or lists as [v;v;v].
// Assets are built on first load and cached; GameObjects live under an inactive holder, so nothing in them wakes
// until it is instantiated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using RoR2.ContentManagement;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        internal string bundleName;
        readonly List<AssetRecord> records = new List<AssetRecord>();
        GameObject holder;

        /// <summary>
        /// Unity parses binary bundle data here. This stub decodes the bytes as UTF-8 text in the
        /// placeholder format instead, so a real bundle's bytes are not read as a bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : Open(Encoding.UTF8.GetString(binary), true);
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? Open(File.ReadAllText(path), true) : Fail("file not found: " + path);

        static AssetBundle Fail(string why) { Console.Error.WriteLine("AssetBundle: " + why); return null; }

        internal static AssetBundle Open(string text, bool register)
        {
            var bundle = new AssetBundle();
            AssetRecord current = null;
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var tokens = AssetText.Split(line);
                if (bundle.bundleName == null)
                {
                    if (tokens[0] != "AssetBundle" || tokens.Length < 2) return Fail("not a bundle (no AssetBundle header)");
                    bundle.bundleName = tokens[1];
                    continue;
                }
                if (tokens[0] == "asset")
                {
                    if (tokens.Length < 3) return Fail("bad asset line: " + line);
                    current = new AssetRecord { kind = tokens[1], name = tokens[2] };
                    bundle.records.Add(current);
                }
                else if (current == null) return Fail("directive before the first asset: " + line);
                else current.lines.Add(tokens[0] == "text" ? new[] { "text", raw.TrimStart().Length > 4 ? raw.TrimStart().Substring(5) : "" } : tokens);
            }
            if (bundle.bundleName == null) return Fail("empty bundle");
            if (register)
            {
                if (loaded.Any(b => b.bundleName == bundle.bundleName)) return Fail("another AssetBundle with the same name is already loaded: " + bundle.bundleName);
                loaded.Add(bundle);
            }
            bundle.name = bundle.bundleName;
            return bundle;
        }

        AssetRecord Find(string name)
        {
            if (name == null) return null;
            string shortName = Path.GetFileNameWithoutExtension(name);
            return records.FirstOrDefault(r => string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase))
                ?? records.FirstOrDefault(r => string.Equals(r.name, shortName, StringComparison.OrdinalIgnoreCase));
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            var record = Find(name);
            return record == null ? null : AssetText.As(Build(record), type);
        }

        internal GameObject Holder()
        {
            if (holder == null) { holder = new GameObject("AssetBundle:" + bundleName); holder.SetActive(false); }
            return holder;
        }

        Object Build(AssetRecord record)
        {
            if (record.built != null) return record.built;
            if (record.building) throw new InvalidDataException($"Bundle {bundleName}: asset {record.name} refers to itself while being built");
            record.building = true;
            try { record.built = AssetText.Build(this, record); }
            catch (Exception e) when (!(e is InvalidDataException)) { throw new InvalidDataException($"Bundle {bundleName}: asset {record.name}: {e.Message}", e); }
            finally { record.building = false; }
            return record.built;
        }
    }

    internal sealed class AssetRecord
    {
        internal string kind, name;
        internal readonly List<string[]> lines = new List<string[]>();
        internal Object built;
        internal bool building;
    }

    // The loader of the placeholder format (see the top of this file); members of other stand-in types are reached by
    // reflection so that the format names them, not this code.
    internal static class AssetText
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string[] Split(string line)
        {
            var tokens = new List<string>(); var sb = new StringBuilder(); bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) tokens.Add(sb.ToString()); sb.Clear(); any = false; }
                else { sb.Append(c); any = true; }
            }
            if (any) tokens.Add(sb.ToString());
            return tokens.ToArray();
        }

        internal static Object As(Object o, Type type)
        {
            if (o == null || type.IsInstanceOfType(o)) return o;
            if (o is Sprite sprite && type.IsAssignableFrom(typeof(Texture2D))) return sprite.texture;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        internal static Object Build(AssetBundle bundle, AssetRecord r)
        {
            switch (r.kind)
            {
                case "GameObject": return BuildGameObject(bundle, r);
                case "Texture2D": return new Texture2D(Int(Arg(r, "size", 1) ?? "4"), Int(Arg(r, "size", 2) ?? "4")) { name = r.name };
                case "Sprite": return BuildSprite(bundle, r);
                case "Material": return BuildMaterial(bundle, r);
                case "Shader": return ShaderNamed(r.name, r.lines.Where(l => l[0] == "property").SelectMany(l => l.Skip(1)));
                case "TextAsset": return new TextAsset(string.Join("\n", r.lines.Where(l => l[0] == "text").Select(l => l[1]))) { name = r.name };
                case "Mesh": return BuildMesh(r);
                case "AnimationClip": { var c = Clip(r.name, Arg(r, "length", 1) is string s ? Float(s) : 1f); foreach (var l in r.lines.Where(l => l[0] == "set")) SetAll(c, l, 1, bundle, null); return c; }
                case "AnimatorController": return BuildController(r);
            }
            var type = FindType(r.kind);
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type)) throw new InvalidDataException("unknown asset kind " + r.kind);
            var so = ScriptableObject.CreateInstance(type);
            so.name = r.name;
            foreach (var l in r.lines.Where(l => l[0] == "set")) SetAll(so, l, 1, bundle, null);
            return so;
        }

        static string Arg(AssetRecord r, string directive, int index)
        {
            var line = r.lines.FirstOrDefault(l => l[0] == directive);
            return line != null && line.Length > index ? line[index] : null;
        }

        static Object BuildGameObject(AssetBundle bundle, AssetRecord r)
        {
            var root = new GameObject(r.name);
            root.transform.SetParent(bundle.Holder().transform, false);
            foreach (var l in r.lines) if (l.Length > 1) Node(root, l[1]);
            var added = new List<(Component, string[])>();
            foreach (var l in r.lines)
            {
                if (l[0] != "add") continue;
                var type = FindType(l[2]) ?? throw new InvalidDataException("unknown component type " + l[2]);
                added.Add((Node(root, l[1]).gameObject.AddComponent(type), l));
            }
            int next = 0;
            foreach (var l in r.lines)
            {
                switch (l[0])
                {
                    case "node": break;
                    case "add": SetAll(added[next++].Item1, l, 3, bundle, root); break;
                    case "set":
                        {
                            var node = Node(root, l[1]);
                            object target = l[2] == "GameObject" ? node.gameObject : l[2] == "Transform" ? (object)node : node.GetComponent(FindType(l[2]) ?? throw new InvalidDataException("unknown type " + l[2]));
                            if (target == null || (target is Object o && o == null)) throw new InvalidDataException($"no {l[2]} at {l[1]}");
                            SetAll(target, l, 3, bundle, root);
                            break;
                        }
                    case "pair": AddPair(Node(root, l[1]), l[2], Node(root, l[3])); break;
                    default: throw new InvalidDataException("unknown GameObject directive " + l[0]);
                }
            }
            return root;
        }

        static Transform Node(GameObject root, string path)
        {
            Transform t = root.transform;
            if (path == "." || path.Length == 0) return t;
            foreach (var part in path.Split('/'))
            {
                var child = t.Find(part);
                if (child == null) { var go = new GameObject(part); go.transform.SetParent(t, false); child = go.transform; }
                t = child;
            }
            return t;
        }

        static void AddPair(Transform at, string key, Transform target)
        {
            var locator = at.GetComponent(FindType("ChildLocator")) ?? throw new InvalidDataException("no ChildLocator at " + at.name);
            var field = locator.GetType().GetField("transformPairs", Any);
            var pairType = field.FieldType.GetElementType();
            var old = (Array)field.GetValue(locator) ?? Array.CreateInstance(pairType, 0);
            var pairs = Array.CreateInstance(pairType, old.Length + 1);
            Array.Copy(old, pairs, old.Length);
            object pair = Activator.CreateInstance(pairType);
            SetMember(pair, "name", key); SetMember(pair, "transform", target);
            pairs.SetValue(pair, old.Length);
            field.SetValue(locator, pairs);
        }

        static Object BuildSprite(AssetBundle bundle, AssetRecord r)
        {
            var texRef = Arg(r, "texture", 1);
            Texture2D tex;
            if (texRef != null) tex = bundle.LoadAsset<Texture2D>(texRef.TrimStart('@')) ?? throw new InvalidDataException("missing texture " + texRef);
            else tex = new Texture2D(Int(Arg(r, "size", 1) ?? "4"), Int(Arg(r, "size", 2) ?? "4")) { name = r.name };
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = r.name;
            return sprite;
        }

        static Object BuildMaterial(AssetBundle bundle, AssetRecord r)
        {
            var shader = ShaderNamed(Arg(r, "shader", 1) ?? "Standard", null);
            var material = new Material(shader) { name = r.name };
            foreach (var l in r.lines)
            {
                switch (l[0])
                {
                    case "shader": break;
                    case "float": material.SetFloat(l[1], Float(l[2])); break;
                    case "color": material.SetColor(l[1], (Color)Parse(l[2], typeof(Color), bundle, null)); break;
                    case "texture": material.SetTexture(l[1], (Texture)Parse(l[2], typeof(Texture), bundle, null)); break;
                    case "keyword": material.EnableKeyword(l[1]); break;
                    default: throw new InvalidDataException("unknown Material directive " + l[0]);
                }
            }
            return material;
        }

        // The game's shaders exist by name; a Shader asset declares the property names its materials answer to.
        internal static Shader ShaderNamed(string name, IEnumerable<string> properties)
        {
            var shader = Shader.Find(name);
            if (properties != null) foreach (var p in properties) shader.AddProperty(p);
            return shader;
        }

        static Object BuildMesh(AssetRecord r)
        {
            var mesh = new Mesh { name = r.name };
            var v = Arg(r, "vertices", 1);
            if (v != null) mesh.vertices = v.Split(';').Select(p => (Vector3)Parse(p, typeof(Vector3), null, null)).ToArray();
            var t = Arg(r, "triangles", 1);
            if (t != null) mesh.triangles = t.Split(',').Select(Int).ToArray();
            return mesh;
        }

        static AnimationClip Clip(string name, float length) => new AnimationClip { name = name, length = length };

        static Object BuildController(AssetRecord r)
        {
            var controller = new RuntimeAnimatorController { name = r.name };
            var clips = new List<AnimationClip>();
            foreach (var l in r.lines)
            {
                switch (l[0])
                {
                    case "layer": controller.AddLayer(l[1]); break;
                    case "state": controller.AddState(l[1], l[2], l.Length > 3 ? l[3] : null); break;
                    case "param": controller.AddParameter(l[1], (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), l[2])); break;
                    case "clip": clips.Add(Clip(l[1], Float(l[2]))); break;
                    default: throw new InvalidDataException("unknown AnimatorController directive " + l[0]);
                }
            }
            controller.animationClips = clips.ToArray();
            return controller;
        }

        // ---- reflection helpers -------------------------------------------------------------------------------
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        internal static Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out var cached)) return cached;
            var own = typeof(AssetText).Assembly;
            var assemblies = new[] { own }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != own));
            Type found = null;
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                found = types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name && t.IsPublic);
                if (found != null) break;
            }
            return typeCache[name] = found;
        }

        internal static object Get(object target, string member)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(member, Any | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) return p.GetValue(target);
                var f = t.GetField(member, Any | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            throw new InvalidDataException($"{target.GetType().Name} has no member {member}");
        }

        static Type MemberType(object target, string member, out Action<object> set)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(member, Any | BindingFlags.DeclaredOnly);
                if (f != null) { set = v => f.SetValue(target, v); return f.FieldType; }
                var p = t.GetProperty(member, Any | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    var setter = p.GetSetMethod(true);
                    var backing = t.GetField("<" + member + ">k__BackingField", Any | BindingFlags.DeclaredOnly);
                    if (setter != null) { set = v => setter.Invoke(target, new[] { v }); return p.PropertyType; }
                    if (backing != null) { set = v => backing.SetValue(target, v); return p.PropertyType; }
                }
            }
            throw new InvalidDataException($"{target.GetType().Name} has no settable member {member}");
        }

        internal static void SetMember(object target, string member, object value)
        {
            MemberType(target, member, out var set);
            set(value);
        }

        // Applies "m=v" tokens from index start; dotted paths go into struct or object members and write structs back.
        static void SetAll(object target, string[] tokens, int start, AssetBundle bundle, GameObject root)
        {
            for (int i = start; i < tokens.Length; i++)
            {
                int eq = tokens[i].IndexOf('=');
                if (eq <= 0) throw new InvalidDataException("expected member=value, got " + tokens[i]);
                SetPath(target, tokens[i].Substring(0, eq), tokens[i].Substring(eq + 1), bundle, root);
            }
        }

        static object SetPath(object target, string path, string value, AssetBundle bundle, GameObject root)
        {
            int dot = path.IndexOf('.');
            if (dot < 0)
            {
                if (target is GameObject go && path == "active") { go.SetActive(bool.Parse(value)); return target; }
                var type = MemberType(target, path, out var set);
                set(Parse(value, type, bundle, root));
                return target;
            }
            string head = path.Substring(0, dot);
            var inner = Get(target, head);
            if (inner == null) throw new InvalidDataException($"{target.GetType().Name}.{head} is null");
            inner = SetPath(inner, path.Substring(dot + 1), value, bundle, root);
            if (inner.GetType().IsValueType) SetMember(target, head, inner);
            return target;
        }

        internal static object Parse(string v, Type t, AssetBundle bundle, GameObject root)
        {
            if (v == "null") return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v;
            if (t == typeof(object)) return v;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                string body = v.StartsWith("[") && v.EndsWith("]") ? v.Substring(1, v.Length - 2) : v;
                var items = body.Length == 0 ? new object[0] : body.Split(';').Select(s => Parse(s, element, bundle, root)).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                if (t.IsArray) return array;
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in array) list.Add(item);
                return list;
            }
            if (t.IsEnum)
            {
                long bits = 0;
                foreach (var part in v.Split('|')) bits |= Convert.ToInt64(Enum.Parse(t, part.Trim()));
                return Enum.ToObject(t, bits);
            }
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(t == typeof(bool) ? (object)bool.Parse(v) : v, t, Inv);
            if (t == typeof(Type)) return FindType(v) ?? throw new InvalidDataException("unknown type " + v);
            if (typeof(Object).IsAssignableFrom(t))
            {
                if (v.StartsWith("@"))
                {
                    if (bundle == null) throw new InvalidDataException("@ reference outside a bundle: " + v);
                    return bundle.LoadAsset(v.Substring(1), t) ?? throw new InvalidDataException($"missing asset {v} of type {t.Name}");
                }
                if (v.StartsWith("%"))
                {
                    if (root == null) throw new InvalidDataException("% reference outside a GameObject: " + v);
                    string p = v.Substring(1); int index = 0; int hash = p.IndexOf('#');
                    if (hash >= 0) { index = Int(p.Substring(hash + 1)); p = p.Substring(0, hash); }
                    var node = Node(root, p);
                    if (t == typeof(GameObject)) return node.gameObject;
                    if (t.IsInstanceOfType(node) && index == 0) return node;
                    var all = node.GetComponents(t);
                    return index < all.Length ? all[index] : throw new InvalidDataException($"no {t.Name} #{index} at {p}");
                }
                throw new InvalidDataException($"expected @asset or %path for {t.Name}, got {v}");
            }
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Rect))
            {
                var f = v.Split(',').Select(Float).ToArray();
                float At(int i) => i < f.Length ? f[i] : (t == typeof(Color) ? 1f : 0f);
                if (t == typeof(Vector2)) return new Vector2(At(0), At(1));
                if (t == typeof(Vector3)) return new Vector3(At(0), At(1), At(2));
                if (t == typeof(Vector4)) return new Vector4(At(0), At(1), At(2), At(3));
                if (t == typeof(Quaternion)) return Quaternion.Euler(At(0), At(1), At(2));
                if (t == typeof(Color)) return new Color(At(0), At(1), At(2), At(3));
                return new Rect(At(0), At(1), At(2), At(3));
            }
            // Types with a constructor from a Type or a string (SerializableEntityStateType) or an implicit conversion.
            var fromType = t.GetConstructor(new[] { typeof(Type) });
            if (fromType != null) return fromType.Invoke(new object[] { FindType(v) ?? throw new InvalidDataException("unknown type " + v) });
            var fromString = t.GetConstructor(new[] { typeof(string) });
            if (fromString != null) return fromString.Invoke(new object[] { v });
            foreach (var op in t.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "op_Implicit" && m.ReturnType == t))
            {
                var from = op.GetParameters()[0].ParameterType;
                if (from == t) continue;
                try { return op.Invoke(null, new[] { Parse(v, from, bundle, root) }); } catch (FormatException) { }
            }
            throw new InvalidDataException($"cannot read '{v}' as {t.Name}");
        }

        static int Int(string s) => int.Parse(s, Inv);
        static float Float(string s) => float.Parse(s, Inv);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads finish at once; yielding a handle from a coroutine continues immediately.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        /// <summary>
        /// The error is stored but never exposed: this handle has no Status or OperationException,
        /// and a failed load just gives default from Result and WaitForCompletion. In Addressables
        /// the handle reports a failed status and carries the exception.
        /// </summary>
        readonly TObject result; readonly bool valid; readonly Exception error;
        internal AsyncOperationHandle(TObject result, Exception error) { this.result = result; this.error = error; valid = true; }
        public TObject Result => result;
        public TObject WaitForCompletion() => result;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key is AssetReference reference) key = reference.RuntimeKey;
            // Only the string keys listed in GameAssets' table resolve in this stub. Addressables
            // resolves keys through the game's content catalog. Any other key, a non-string key,
            // or an asset of the wrong type gives the failed handle.
            var asset = GameAssets.Load(key as string, typeof(TObject));
            if (asset is TObject typed) return new AsyncOperationHandle<TObject>(typed, null);
            return new AsyncOperationHandle<TObject>(default, new InvalidKeyException(key));
        }
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public InvalidKeyException(object key) : base("No Location found for Key=" + key) { Key = key; }
    }

    public class AssetReference
    {
        public string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    // The game's own assets the plug-in asks for, described in the placeholder bundle format and built on first use.
    // Keys are the Addressables keys and LegacyResourcesAPI paths the game answers; each maps to an asset below.
    internal static class GameAssets
    {
        static readonly Dictionary<string, string> keys = new Dictionary<string, string>
        {
            ["RoR2/Base/Commando/CommandoBody.prefab"] = "CommandoBody",
            ["Prefabs/CharacterBodies/CommandoBody"] = "CommandoBody",
            ["RoR2/Base/Mage/MageFireboltBasic.prefab"] = "MageFireboltBasic",
            ["Prefabs/Projectiles/MageFireboltBasic"] = "MageFireboltBasic",
            ["RoR2/Base/Commando/matCommandoDualies.mat"] = "matCommandoDualies",
            ["bbffe49749c91724d819563daf91445d"] = "Hopoo Games/FX/Cloud Remap",
            ["RoR2/Base/EliteIce/AffixWhiteDelayEffect.prefab"] = "AffixWhiteDelayEffect",
            ["Prefabs/Effects/AffixWhiteDelayEffect"] = "AffixWhiteDelayEffect",
            ["RoR2/Base/EliteIce/AffixWhiteExplosion.prefab"] = "AffixWhiteExplosion",
            ["Prefabs/Effects/ImpactEffects/AffixWhiteExplosion"] = "AffixWhiteExplosion",
            ["RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab"] = "HuntressArrowRainIndicator",
        };
        static AssetBundle bundle;

        // The game's own content pack, loaded before the plug-ins': the effects of its assets that the plug-in spawns.
        internal static ContentPack BaseContent()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            // This pack holds only these two effect definitions, whereas the game's own base pack
            // carries all of its bodies, skills, effects and other content.
            pack.effectDefs.Add(new[] { "AffixWhiteDelayEffect", "AffixWhiteExplosion" }.Select(n => new RoR2.EffectDef((GameObject)Load("Prefabs/Effects/" + (n == "AffixWhiteExplosion" ? "ImpactEffects/" : "") + n, typeof(GameObject)))).ToArray());
            return pack;
        }

        internal static Object Load(string key, Type type)
        {
            if (key == null || !keys.TryGetValue(key, out var name)) return null;
            if (bundle == null) bundle = AssetBundle.Open(Text, false);
            return bundle.LoadAsset(name, type);
        }

        /// <summary>
        /// Each game asset here has only the components and values listed. CommandoBody, for
        /// example, has no renderers or character model, unlike the game's prefab.
        /// </summary>
        const string Text = @"AssetBundle RoR2GameAssets
asset Shader ""Hopoo Games/FX/Cloud Remap""
property _TintColor _MainTex _Cloud1Tex _Cloud2Tex _RemapTex _SrcBlend _DstBlend _ZWrite _Cull _InvFade _Boost _AlphaBoost _AlphaBias _DisableRemapOn _VertexColorOn _VertexAlphaOn _Color
asset Shader ""Hopoo Games/Deferred/Standard""
property _Color _MainTex _NormalTex _NormalStrength _EmColor _EmTex _EmPower _Smoothness _SpecularStrength _Cull
asset Material matCommandoDualies
shader ""Hopoo Games/Deferred/Standard""
color _Color 1,1,1,1
float _EmPower 0
texture _MainTex @texCommandoDualies
asset Texture2D texCommandoDualies
size 256 256
asset Texture2D texCommandoIcon
size 128 128
asset Material matAffixWhite
shader ""Hopoo Games/FX/Cloud Remap""
color _TintColor 0.6,0.9,1,1
asset GameObject AffixWhiteDelayEffect
add . EffectComponent applyScale=true
add . VFXAttributes
add . DestroyOnTimer duration=1.2
add Sphere ParticleSystem
asset GameObject AffixWhiteExplosion
add . EffectComponent applyScale=true soundName=Play_item_proc_iceRingSpear
add . VFXAttributes
add . DestroyOnTimer duration=2
add Burst ParticleSystem
asset GameObject HuntressArrowRainIndicator
add Disc MeshFilter
add Disc MeshRenderer
asset GameObject MageFireboltBasic
set . GameObject layer=14
add . NetworkIdentity
add . TeamFilter
add . ProjectileController procCoefficient=1 ghostPrefab=@FireboltGhost
add . ProjectileNetworkTransform
add . ProjectileSimple desiredForwardSpeed=80 lifetime=4
add . ProjectileDamage
add . ProjectileImpactExplosion blastRadius=2.5 blastDamageCoefficient=1 blastProcCoefficient=1 lifetime=4 destroyOnEnemy=true destroyOnWorld=true impactOnWorld=true
add . Rigidbody useGravity=false
add . SphereCollider radius=0.3
asset GameObject FireboltGhost
add . ProjectileGhostController
add Flame ParticleSystem
asset CharacterCameraParams ccpStandard
set data.idealLocalCameraPos=0,0,-10 data.pivotVerticalOffset=1.6
asset GameObject CommandoBody
node ModelBase/mdlCommandoDualies/Hurtbox
node CameraPivot
node AimOrigin
set . GameObject layer=16
set ModelBase/mdlCommandoDualies/Hurtbox GameObject layer=12
add . NetworkIdentity localPlayerAuthority=true
add . CharacterDirection
add . Rigidbody mass=100 isKinematic=true useGravity=false
add . CapsuleCollider radius=0.5 height=1.82
add . KinematicCharacterMotor
add . CharacterMotor mass=100
add . InputBankTest
add . CharacterBody baseNameToken=COMMANDO_BODY_NAME subtitleNameToken=COMMANDO_BODY_SUBTITLE baseMaxHealth=110 levelMaxHealth=33 baseRegen=1 levelRegen=0.2 baseMoveSpeed=7 baseAcceleration=80 baseJumpPower=15 baseDamage=12 levelDamage=2.4 baseAttackSpeed=1 baseCrit=1 baseJumpCount=1 sprintingSpeedMultiplier=1.45 aimOriginTransform=%AimOrigin portraitIcon=@texCommandoIcon
add . CameraTargetParams cameraPivotTransform=%CameraPivot cameraParams=@ccpStandard
add . ModelLocator modelTransform=%ModelBase/mdlCommandoDualies modelBaseTransform=%ModelBase
add . EntityStateMachine customName=Body initialStateType=EntityStates.GenericCharacterMain mainStateType=EntityStates.GenericCharacterMain
add . EntityStateMachine customName=Weapon initialStateType=EntityStates.Idle mainStateType=EntityStates.Idle
add . NetworkStateMachine stateMachines=[%.#0;%.#1]
add . GenericSkill skillName=FirePistol
add . GenericSkill skillName=FireFMJ
add . GenericSkill skillName=Roll
add . GenericSkill skillName=FireBarrage
add . SkillLocator primary=%.#0 secondary=%.#1 utility=%.#2 special=%.#3
add . TeamComponent
add . HealthComponent
add . CharacterDeathBehavior deathStateMachine=%.#0 deathState=EntityStates.GenericCharacterDeath idleStateMachine=[%.#1]
add . SetStateOnHurt targetStateMachine=%.#0 idleStateMachine=[%.#1] canBeFrozen=true canBeStunned=true
add . SfxLocator landingSound=Play_char_land
add . InteractionDriver
add ModelBase/mdlCommandoDualies Animator
add ModelBase/mdlCommandoDualies ChildLocator
add ModelBase/mdlCommandoDualies FootstepHandler baseFootstepString=Play_player_footstep enableFootstepDust=false
add ModelBase/mdlCommandoDualies/Hurtbox CapsuleCollider radius=0.5 height=1.8
add ModelBase/mdlCommandoDualies/Hurtbox HurtBox healthComponent=%. hurtBoxGroup=%ModelBase/mdlCommandoDualies isBullseye=true
add ModelBase/mdlCommandoDualies HurtBoxGroup hurtBoxes=[%ModelBase/mdlCommandoDualies/Hurtbox] mainHurtBox=%ModelBase/mdlCommandoDualies/Hurtbox bullseyeCount=1
set . CharacterDirection targetTransform=%ModelBase modelAnimator=%ModelBase/mdlCommandoDualies
set . KinematicCharacterMotor Capsule=%.
";
    }
}

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the paths listed in GameAssets' table give an asset in this stub; any other path
        /// gives null, even one the game itself can load.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => UnityEngine.AddressableAssets.GameAssets.Load(path, typeof(T)) as T;
    }
}

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        static GameObject parent;

        // The copy is parked under an inactive holder: it keeps its own active flag but nothing in it wakes until it is
        // instantiated (or moved out). registerNetwork only matters for a real client/server pair.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (parent == null) { parent = new GameObject("PrefabAPI prefabs"); parent.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(g, parent.transform);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        const string Generic = "generic";
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        public static void Add(string key, string value) => Add(key, value, Generic);
        public static void Add(string key, string value, string language)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (!tables.TryGetValue(language ?? Generic, out var table)) tables[language ?? Generic] = table = new Dictionary<string, string>();
            table[key] = value;
        }

        // Stand-in only: the text for a token in a language, else the generic text, else null.
        public static string Lookup(string token, string language)
        {
            if (token != null && language != null && tables.TryGetValue(language, out var table) && table.TryGetValue(token, out var text)) return text;
            return token != null && tables.TryGetValue(Generic, out table) && table.TryGetValue(token, out text) ? text : null;
        }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly List<TAsset> assets = new List<TAsset>();

        public void Add(TAsset[] newAssets)
        {
            foreach (var asset in newAssets)
            {
                if (asset == null || (asset is UnityEngine.Object o && o == null)) throw new ArgumentException($"Cannot add a null asset to a {typeof(TAsset).Name} collection.");
                if (assets.Contains(asset)) throw new ArgumentException($"Asset {NameOf(asset)} is already in the collection.");
                assets.Add(asset);
            }
        }
        public void CopyFrom(NamedAssetCollection<TAsset> source) { assets.Clear(); assets.AddRange(source.assets); }
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();

        internal static string NameOf(object asset)
        {
            if (asset is Type type) return type.FullName;
            foreach (var member in new[] { "name", "cachedName", "prefab" })
            {
                try
                {
                    var value = AssetText.Get(asset, member);
                    if (value is string s) return s;
                    if (value is UnityEngine.Object o && o) return o.name;
                }
                catch (InvalidDataException) { }
            }
            return asset.ToString();
        }
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<RoR2.Skills.SkillDef> skillDefs = new NamedAssetCollection<RoR2.Skills.SkillDef>();
        public NamedAssetCollection<RoR2.Skills.SkillFamily> skillFamilies = new NamedAssetCollection<RoR2.Skills.SkillFamily>();
        public NamedAssetCollection<RoR2.BuffDef> buffDefs = new NamedAssetCollection<RoR2.BuffDef>();
        public NamedAssetCollection<RoR2.UnlockableDef> unlockableDefs = new NamedAssetCollection<RoR2.UnlockableDef>();
        public NamedAssetCollection<RoR2.SurvivorDef> survivorDefs = new NamedAssetCollection<RoR2.SurvivorDef>();
        public NamedAssetCollection<RoR2.EffectDef> effectDefs = new NamedAssetCollection<RoR2.EffectDef>();
        public NamedAssetCollection<RoR2.NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<RoR2.NetworkSoundEventDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        // Copies every collection of src into dest (dest keeps its identifier).
        public static void Copy(ContentPack src, ContentPack dest)
        {
            foreach (var field in typeof(ContentPack).GetFields())
            {
                var copy = field.FieldType.GetMethod("CopyFrom");
                if (copy != null) copy.Invoke(field.GetValue(dest), new[] { field.GetValue(src) });
            }
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output;
        public float progress { get; private set; }
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
        public void ReportProgress(float value) => progress = value;
    }

    public class FinalizeAsyncArgs
    {
        public readonly ContentPack finalContentPack;
        public float progress { get; private set; }
        public FinalizeAsyncArgs(ContentPack pack) { finalContentPack = pack; }
        public void ReportProgress(float value) => progress = value;
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();
        // Stand-in only: the packs of the last LoadAll (the game's own pack first, then the providers' in order); catalogs read them.
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;
        // Stand-in only: raised at the end of LoadAll with the loaded packs.
        public static event Action<IReadOnlyList<ContentPack>> onContentPacksAssigned;

        // Stand-in only, called by the host: collects the providers, then runs every provider's
        // LoadStaticContentAsync, then GenerateContentPackAsync, then FinalizeAsync, each coroutine to its end.
        public static void LoadAll()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => providers.Add(p ?? throw new ArgumentNullException(nameof(p))));
            packs.Clear();
            packs.Add(UnityEngine.AddressableAssets.GameAssets.BaseContent());
            foreach (var p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var pack = new ContentPack { identifier = p.identifier };
                Run(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                packs.Add(pack);
            }
            for (int i = 0; i < providers.Count; i++) Run(providers[i].FinalizeAsync(new FinalizeAsyncArgs(packs[i + 1])));
            // What the game's EntityStateConfiguration assets do for the states the plug-in reads.
            var indicator = typeof(EntityStates.Huntress.ArrowRain).GetField("areaIndicatorPrefab", BindingFlags.Public | BindingFlags.Static);
            if (indicator != null && indicator.GetValue(null) == null)
                indicator.SetValue(null, UnityEngine.AddressableAssets.GameAssets.Load("RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab", typeof(GameObject)));
            onContentPacksAssigned?.Invoke(packs);
        }

        // Runs a coroutine to its end; yielded enumerators (including load handles) run nested, other yields are skipped.
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}
