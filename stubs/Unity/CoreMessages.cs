// Stand-in of the Unity engine (plain, no renderer): message methods (Awake, Update, ...) found by reflection, cached per type.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class MessageSet
    {
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
        public MethodInfo OnApplicationPause, OnApplicationFocus, OnApplicationQuit;
        public int ExecutionOrder;
        public bool HasFrameMessages;
        public readonly Dictionary<string, MethodInfo> ByName0 = new Dictionary<string, MethodInfo>();
        public readonly Dictionary<string, MethodInfo> ByName1 = new Dictionary<string, MethodInfo>();
    }

    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, MessageSet> s_Cache = new Dictionary<Type, MessageSet>();
        static readonly object[] s_NoArgs = new object[0];

        public static MessageSet Get(Type t)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(t, out var m)) return m;
                m = new MessageSet
                {
                    Awake = FindMethod(t, "Awake", 0),
                    OnEnable = FindMethod(t, "OnEnable", 0),
                    Start = FindMethod(t, "Start", 0),
                    FixedUpdate = FindMethod(t, "FixedUpdate", 0),
                    Update = FindMethod(t, "Update", 0),
                    LateUpdate = FindMethod(t, "LateUpdate", 0),
                    OnDisable = FindMethod(t, "OnDisable", 0),
                    OnDestroy = FindMethod(t, "OnDestroy", 0),
                    OnApplicationPause = FindMethod(t, "OnApplicationPause", 1),
                    OnApplicationFocus = FindMethod(t, "OnApplicationFocus", 1),
                    OnApplicationQuit = FindMethod(t, "OnApplicationQuit", 0),
                };
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), false);
                m.ExecutionOrder = order != null ? order.order : 0;
                m.HasFrameMessages = m.FixedUpdate != null || m.Update != null || m.LateUpdate != null;
                s_Cache[t] = m;
                return m;
            }
        }

        /// <summary>The most derived instance method of that name taking paramCount parameters (any access level).</summary>
        public static MethodInfo FindMethod(Type t, string name, int paramCount)
        {
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component)
                && b != typeof(ScriptableObject) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
            {
                foreach (var mi in b.GetMethods(Flags))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    if (mi.GetParameters().Length == paramCount) return mi;
                }
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged as Unity does and swallowed. Returns the method's result.</summary>
        public static object Call(Object target, MethodInfo mi, object arg = null, bool hasArg = false)
        {
            if (mi == null) return null;
            try
            {
                return mi.Invoke(target, BindingFlags.DoNotWrapExceptions, null, hasArg ? new[] { arg } : s_NoArgs, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
                return null;
            }
        }

        static MethodInfo Named(Type t, string name, int count)
        {
            var m = Get(t);
            var dict = count == 0 ? m.ByName0 : m.ByName1;
            lock (s_Cache)
            {
                if (dict.TryGetValue(name, out var mi)) return mi;
                mi = FindMethod(t, name, count);
                dict[name] = mi;
                return mi;
            }
        }

        /// <summary>SendMessage on every MonoBehaviour of the object (disabled ones too). True when any received it.</summary>
        public static bool Send(GameObject go, string methodName, object value)
        {
            if (go == null || go.m_Destroyed) return false;
            bool any = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !(c is MonoBehaviour mb)) continue;
                var t = c.GetType();
                var mi1 = Named(t, methodName, 1);
                if (mi1 != null)
                {
                    var pt = mi1.GetParameters()[0].ParameterType;
                    if (value == null ? !pt.IsValueType : pt.IsInstanceOfType(value))
                    {
                        any = true;
                        Call(mb, mi1, value, true);
                        continue;
                    }
                }
                var mi0 = Named(t, methodName, 0);
                if (mi0 != null)
                {
                    any = true;
                    Call(mb, mi0);
                }
            }
            return any;
        }
    }
}
