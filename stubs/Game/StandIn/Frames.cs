// Stand-in for Unity's player loop: a fixed time step per frame, Start before the first Update, Update,
// Invoke timers, LateUpdate, then OnGUI; an exception is logged and the loop goes on, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    static class Frames
    {
        internal const float Step = 0.02f;
        internal static int Count;
        static readonly ManualLogSource log = new ManualLogSource("Unity Log");
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Run()
        {
            Count++;
            Time.Step(Step);
            var live = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (!b.started && Live(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (Live(b)) Send(b, "Update");
            foreach (var b in live) if (Live(b)) Catch(b.RunInvokes);
            foreach (var b in live) if (Live(b)) Send(b, "LateUpdate");
            Gui.BeginFrame();
            foreach (var b in live) if (Live(b) && Method(b.GetType(), "OnGUI") is MethodInfo m) Gui.Run(() => Catch(() => m.Invoke(b, null)));
            Keys.EndFrame();
        }

        static bool Live(MonoBehaviour b) => b && b.isActiveAndEnabled;

        static void Send(MonoBehaviour b, string name) { if (Method(b.GetType(), name) is MethodInfo m) Catch(() => m.Invoke(b, null)); }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        internal static void Catch(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                if (e is ExitGUIException) throw e;
                log.LogError(e);
            }
        }
    }
}
