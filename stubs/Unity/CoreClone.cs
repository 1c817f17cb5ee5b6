// Stand-in of the Unity engine (plain, no renderer): serialization rules and Object.Instantiate (deep copy, references remapped).
#pragma warning disable SYSLIB0050 // FieldInfo.IsNotSerialized: [NonSerialized] is what Unity honours
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializationRules
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_UserFields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> s_CloneFields = new Dictionary<Type, FieldInfo[]>();

        public static bool IsEngineType(Type t) => t.Assembly == s_Engine;

        static bool IsBaseObjectType(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);

        /// <summary>Whether Unity's serializer would store a value of this type in a field.</summary>
        public static bool IsSerializableType(Type t, int depth = 0)
        {
            if (depth > 8) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType(), depth);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return IsSerializableElement(t.GetGenericArguments()[0], depth);
            if (IsEngineType(t) && t.IsValueType) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // Interfaces, abstract types and object get false here, so UserFields and CloneFields
            // leave out a [SerializeReference] field declared with one of them, and it is not
            // copied; Unity serializes such a field using its value's own type.
            if (t.IsAbstract || t.IsInterface || t == typeof(object)) return false;
            if (t.IsGenericTypeDefinition) return false;
            // Engine classes (UnityEvent, AnimationCurve, Gradient...) are serialized by Unity.
            if (IsEngineType(t)) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace != null && t.Namespace.StartsWith("System"));
        }

        static bool IsSerializableElement(Type e, int depth)
        {
            if (e.IsArray) return false;
            if (e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return IsSerializableType(e, depth + 1);
        }

        /// <summary>Fields Unity would serialize for a user type (public or [SerializeField]; not static/const/readonly/[NonSerialized]).</summary>
        public static FieldInfo[] UserFields(Type t)
        {
            lock (s_UserFields)
            {
                if (s_UserFields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (var b = t; b != null && !IsBaseObjectType(b); b = b.BaseType) chain.Add(b);
                chain.Reverse();
                foreach (var b in chain)
                {
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsInitOnly || fi.IsLiteral || fi.IsNotSerialized) continue;
                        if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false) && !fi.IsDefined(typeof(SerializeReference), false)) continue;
                        if (!IsSerializableType(fi.FieldType)) continue;
                        list.Add(fi);
                    }
                }
                f = list.ToArray();
                s_UserFields[t] = f;
                return f;
            }
        }

        /// <summary>Fields copied by Instantiate: Unity's rules for user types; every non-[NonSerialized] field for engine types.</summary>
        public static FieldInfo[] CloneFields(Type t)
        {
            lock (s_CloneFields)
            {
                if (s_CloneFields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && !IsBaseObjectType(b); b = b.BaseType)
                {
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsLiteral || fi.IsNotSerialized) continue;
                        if (IsEngineType(b))
                        {
                            if (typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                            list.Add(fi);
                        }
                        else
                        {
                            if (fi.IsInitOnly) continue;
                            if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField), false) && !fi.IsDefined(typeof(SerializeReference), false)) continue;
                            if (!IsSerializableType(fi.FieldType)) continue;
                            list.Add(fi);
                        }
                    }
                }
                f = list.ToArray();
                s_CloneFields[t] = f;
                return f;
            }
        }
    }

    internal static class CloneUtility
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        sealed class Context
        {
            public readonly Dictionary<object, object> ObjectMap = new Dictionary<object, object>(RefEq.Instance);
            // Engine-internal plain objects keep their sharing inside one copy.
            public readonly Dictionary<object, object> PlainMap = new Dictionary<object, object>(RefEq.Instance);
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (Object.IsNativeNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (parent is object && parent.m_Destroyed) parent = null;

            if (original is GameObject go) return CloneGameObject(go, parent, worldPositionStays, hasPose, position, rotation);
            if (original is Component comp)
            {
                var cloneGo = CloneGameObject(comp.m_GameObject, parent, worldPositionStays, hasPose, position, rotation, comp, out var mapped);
                // If the component's copy could not be made (its constructor threw in step 1), the
                // clone's GameObject comes back instead; Unity returns the copied component.
                return mapped ?? (Object)cloneGo;
            }
            return CloneAsset(original);
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
            => CloneGameObject(src, parent, worldPositionStays, hasPose, position, rotation, null, out _);

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position,
            Quaternion rotation, Component want, out Component mapped)
        {
            var ctx = new Context();
            var sources = new List<GameObject>();
            src.CollectHierarchy(sources);

            // 1. The objects and their components, without any callbacks yet.
            var pairs = new List<(Component s, Component d)>();
            GameObject root = null;
            foreach (var s in sources)
            {
                var d = new GameObject(s.m_Name, s.m_Transform is RectTransform);
                if (root == null) root = d;
                d.m_ActiveSelf = s.m_ActiveSelf;
                d.m_Layer = s.m_Layer;
                d.m_Tag = s.m_Tag;
                d.isStatic = s.isStatic;
                d.hideFlags = s.hideFlags;
                ctx.ObjectMap[s] = d;
                ctx.ObjectMap[s.m_Transform] = d.m_Transform;
                pairs.Add((s.m_Transform, d.m_Transform));
                foreach (var sc in s.m_Components)
                {
                    if (sc.m_Destroyed || sc is Transform) continue;
                    Component dc;
                    try
                    {
                        dc = (Component)Activator.CreateInstance(sc.GetType(), true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
                        continue;
                    }
                    dc.m_GameObject = d;
                    d.m_Components.Add(dc);
                    ctx.ObjectMap[sc] = dc;
                    pairs.Add((sc, dc));
                }
            }
            root.m_Name = src.m_Name + "(Clone)";

            // 2. Hierarchy (the same child order).
            foreach (var s in sources)
            {
                var d = (GameObject)ctx.ObjectMap[s];
                var sp = s.m_Transform.m_Parent;
                if (s == src || sp == null) continue;
                var dp = (Transform)ctx.ObjectMap[sp];
                d.m_Transform.m_Parent = dp;
                dp.m_Children.Add(d.m_Transform);
            }

            // 3. Fields, references into the copy remapped.
            foreach (var (s, d) in pairs)
            {
                CopyFields(s, d, ctx);
                if (s is Behaviour sb) ((Behaviour)d).m_Enabled = sb.m_Enabled;
            }

            // 4. Placement of the root.
            var rt = root.m_Transform;
            var st = src.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                root.SetSceneRecursive(parent.m_GameObject.m_SceneHandle);
                if (hasPose)
                {
                    rt.position = position;
                    rt.rotation = rotation;
                }
                else if (worldPositionStays)
                {
                    rt.position = st.position;
                    rt.rotation = st.rotation;
                }
            }
            else
            {
                root.SetSceneRecursive(SceneManagement.SceneManager.ActiveHandle);
                if (hasPose)
                {
                    rt.position = position;
                    rt.rotation = rotation;
                }
                else
                {
                    rt.position = st.position;
                    rt.rotation = st.rotation;
                }
            }

            // 5. Registration, then the engine hooks, then Awake/OnEnable when active.
            foreach (var (s, d) in pairs)
            {
                if (d is Transform) EngineLoop.RegisterComponent(d);
            }
            foreach (var (s, d) in pairs)
            {
                if (!(d is Transform)) EngineLoop.RegisterComponent(d);
            }
            foreach (var (s, d) in pairs)
            {
                try { d.OnInternalCreate(); } catch (Exception e) { Debug.LogException(e, d); }
            }
            if (root.activeInHierarchy) root.OnHierarchyActiveChanged(true);

            mapped = want != null && ctx.ObjectMap.TryGetValue(want, out var m) ? (Component)m : null;
            return root;
        }

        static Object CloneAsset(Object original)
        {
            var ctx = new Context();
            Object copy;
            try
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
            }
            catch (MissingMethodException)
            {
                copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            }
            ctx.ObjectMap[original] = copy;
            CopyFields(original, copy, ctx);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) so.InternalAwake();
            return copy;
        }

        static void CopyFields(object src, object dst, Context ctx)
        {
            foreach (var fi in SerializationRules.CloneFields(src.GetType()))
            {
                object v = fi.GetValue(src);
                bool engine = SerializationRules.IsEngineType(fi.DeclaringType);
                object nv = CopyValue(v, fi.FieldType, engine, ctx, 0);
                // A [SerializeReference] field takes this path too. A null one can come back
                // holding a new instance of its declared type, when that type is a concrete class
                // with a public parameterless constructor. Unity keeps such a field null.
                if (nv == null && v == null && !engine)
                {
                    // Unity's serializer never leaves a serializable class, array or list null.
                    nv = DefaultNonNull(fi.FieldType);
                    if (nv == null) continue;
                }
                try { fi.SetValue(dst, nv); }
                catch (Exception) { }
            }
        }

        static object DefaultNonNull(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            {
                try { return Activator.CreateInstance(t); } catch (Exception) { return null; }
            }
            return null;
        }

        static object CopyValue(object v, Type declared, bool engine, Context ctx, int depth)
        {
            if (v == null) return null;
            if (v is Object uo)
            {
                return ctx.ObjectMap.TryGetValue(uo, out var m) ? m : uo;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (typeof(Delegate).IsAssignableFrom(t)) return null;
            if (depth > 10) return engine ? v : null;

            if (t.IsArray)
            {
                var a = (Array)v;
                var et = t.GetElementType();
                if (et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !NeedsDeep(et))) return a.Clone();
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), et, engine, ctx, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var et = t.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                bool shallow = et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !NeedsDeep(et));
                foreach (var item in src) nl.Add(shallow ? item : CopyValue(item, et, engine, ctx, depth + 1));
                return nl;
            }
            if (t.IsValueType)
            {
                if (!NeedsDeep(t)) return v;
                object boxed = RuntimeHelpers.GetObjectValue(v);
                object copy = Activator.CreateInstance(t);
                CopyPlainFields(boxed, copy, t, engine || SerializationRules.IsEngineType(t), ctx, depth);
                return copy;
            }
            // A plain class.
            if (engine || SerializationRules.IsEngineType(t))
            {
                if (ctx.PlainMap.TryGetValue(v, out var existing)) return existing;
                if (v is ICloneable && (t.Namespace?.StartsWith("System") ?? false)) return ((ICloneable)v).Clone();
                if (t.Namespace != null && t.Namespace.StartsWith("System")) return CloneSystemCollection(v, t, engine, ctx, depth);
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch (Exception) { copy = RuntimeHelpers.GetUninitializedObject(t); }
                ctx.PlainMap[v] = copy;
                CopyPlainFields(v, copy, t, true, ctx, depth);
                return copy;
            }
            if (!SerializationRules.IsSerializableType(t)) return null;
            object c;
            try { c = Activator.CreateInstance(t, true); }
            catch (Exception) { c = RuntimeHelpers.GetUninitializedObject(t); }
            // The copy is built as the value's runtime type, so a subclass instance in a field
            // declared as its base stays a subclass. Unity's serializer, without
            // [SerializeReference], keeps only the declared type's fields and gives back an
            // instance of the declared type.
            CopyPlainFields(v, c, t, false, ctx, depth);
            return c;
        }

        static object CloneSystemCollection(object v, Type t, bool engine, Context ctx, int depth)
        {
            // HashSet/Dictionary/Queue...: a new collection of the same type holding copied items, when it can be built.
            try
            {
                if (v is IEnumerable e && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    var add = t.GetMethod("Add");
                    if (add != null && add.GetParameters().Length == 1)
                    {
                        var copy = Activator.CreateInstance(t);
                        foreach (var item in e) add.Invoke(copy, new[] { CopyValue(item, typeof(object), engine, ctx, depth + 1) });
                        return copy;
                    }
                    if (v is IDictionary d)
                    {
                        var nd = (IDictionary)Activator.CreateInstance(t);
                        foreach (DictionaryEntry kv in d)
                            nd[CopyValue(kv.Key, typeof(object), engine, ctx, depth + 1)] = CopyValue(kv.Value, typeof(object), engine, ctx, depth + 1);
                        return nd;
                    }
                }
            }
            catch (Exception) { }
            return v;
        }

        static void CopyPlainFields(object src, object dst, Type t, bool engine, Context ctx, int depth)
        {
            FieldInfo[] fields = engine ? AllFields(t) : SerializationRules.UserFields(t);
            foreach (var fi in fields)
            {
                object v = fi.GetValue(src);
                object nv = CopyValue(v, fi.FieldType, engine, ctx, depth + 1);
                if (nv == null && v == null && !engine) nv = depth < 8 ? DefaultNonNull(fi.FieldType) : null;
                try { fi.SetValue(dst, nv); } catch (Exception) { }
            }
        }

        static readonly Dictionary<Type, FieldInfo[]> s_AllFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] AllFields(Type t)
        {
            lock (s_AllFields)
            {
                if (s_AllFields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!fi.IsNotSerialized && !fi.IsLiteral) list.Add(fi);
                f = list.ToArray();
                s_AllFields[t] = f;
                return f;
            }
        }

        static readonly Dictionary<Type, bool> s_NeedsDeep = new Dictionary<Type, bool>();

        /// <summary>Whether a struct holds references (arrays, lists, objects) that need copying or remapping.</summary>
        static bool NeedsDeep(Type t)
        {
            lock (s_NeedsDeep)
            {
                if (s_NeedsDeep.TryGetValue(t, out var b)) return b;
                s_NeedsDeep[t] = false; // cycle guard
                b = false;
                foreach (var fi in AllFields(t))
                {
                    var ft = fi.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum) continue;
                    if (ft == typeof(string)) continue;
                    if (ft.IsValueType) { if (NeedsDeep(ft)) { b = true; break; } continue; }
                    b = true;
                    break;
                }
                s_NeedsDeep[t] = b;
                return b;
            }
        }
    }
}
