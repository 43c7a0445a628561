/*
 * The stand-in's own frame driver, not a part of the engine: the host program calls Loop.Frame
 * about sixty times a second and Loop.Quit at the end. A frame advances Time, runs Start once and
 * then FixedUpdate, Update and LateUpdate of every live, enabled MonoBehaviour (found by name, as
 * the engine does), and steps the coroutines. Keys the host presses count as down for one frame,
 * and so does a turn of the mouse wheel; Click clicks a button shown by its label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Loop
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        public static bool QuitRequested { get; internal set; }
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Press(KeyCode key) { Input.s_held.Add(key); Input.s_down.Add(key); }
        public static void Release(KeyCode key) { Input.s_held.Remove(key); }
        public static void Scroll(float notches) { Input.mouseScrollDelta = new Vector2(0f, notches); }

        // Clicks the first button shown whose label holds the text, as the pointer would; false when none does.
        public static bool Click(string label)
        {
            foreach (GameObject go in GameObject.s_all.ToList())
            {
                var button = go.activeInHierarchy ? go.GetComponent<UI.Button>() : null;
                var text = button != null ? go.GetComponentInChildren<UI.Text>() : null;
                if (text == null || text.text.IndexOf(label, StringComparison.Ordinal) < 0) continue;
                button.onClick.Invoke();
                return true;
            }
            return false;
        }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            List<MonoBehaviour> live = Live.ToList();
            foreach (MonoBehaviour mb in live)
                if (!mb.m_started && Running(mb)) { mb.m_started = true; Send(mb, "Start"); }
            Run(live, "FixedUpdate");
            Run(live, "Update");
            foreach (MonoBehaviour mb in Live.ToList())
                foreach (Coroutine co in mb.m_coroutines.ToList())
                {
                    co.Step();
                    if (co.m_done) mb.m_coroutines.Remove(co);
                }
            Run(live, "LateUpdate");
            Input.s_down.Clear();
            Input.mouseScrollDelta = Vector2.zero;
        }

        // The end of the program: OnApplicationQuit, then every object destroyed (OnDestroy).
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Live.ToList()) Send(mb, "OnApplicationQuit");
            foreach (GameObject go in GameObject.s_all.ToList()) Object.DestroyImmediate(go);
        }

        private static void Run(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour mb in live) if (mb.m_started && Running(mb)) Send(mb, message);
        }

        private static bool Running(MonoBehaviour mb) { return !mb.m_destroyed && mb.isActiveAndEnabled; }

        // Calls a message method the behaviour's class declares (public or not), as the engine does.
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
        }
    }
}
