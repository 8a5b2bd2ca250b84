// Stand-in for Unity's player loop: a fixed time step per frame, Start before the first Update, Update,
// Invoke timers, LateUpdate, then OnGUI; an exception is logged and the loop goes on, as in Unity.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    static class Frames
    {
        internal const float Step = 0.02f;
        static readonly ManualLogSource log = new ManualLogSource("Unity Log");

        internal static void Run()
        {
            Time.Step(Step);
            var live = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (!b.started && Live(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (Live(b)) Send(b, "Update");
            foreach (var b in live) if (Live(b)) Catch(b.RunInvokes);
            foreach (var b in live) if (Live(b)) Send(b, "LateUpdate");
            Gui.BeginFrame();
            foreach (var b in live) if (Live(b) && Component.MessageMethod(b.GetType(), "OnGUI") != null) Gui.Run(() => Catch(() => b.Message("OnGUI")));
            Keys.EndFrame();
        }

        static bool Live(MonoBehaviour b) => b && b.isActiveAndEnabled;

        static void Send(MonoBehaviour b, string name) => Catch(() => b.Message(name));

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
