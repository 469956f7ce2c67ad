// Stand-in for the Unity engine's MonoBehaviour and coroutines: script messages found by name
// (any visibility: Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable,
// OnDestroy, OnApplicationQuit/Focus), StartCoroutine with the yield instructions, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < m_until; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitUntil(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting { get { return !m_p(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitWhile(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting { get { return m_p(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal float m_until;
        internal bool m_done;
        internal string m_method;

        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        // Runs the routine up to its next yield; a yielded IEnumerator runs nested at once.
        internal void Step()
        {
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; break; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; break; }
                if (m_done) break;
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator ie && !(y is CustomYieldInstruction)) { m_stack.Push(ie); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds ws) m_until = Time.time + ws.m_Seconds;
                return;
            }
            s_running.Remove(this);
        }

        bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || m_waitFrame >= Time.frameCount) return false;
            if (m_wait is WaitForSeconds) return Time.time >= m_until;
            if (m_wait is Coroutine c) return c.m_done;
            if (m_wait is CustomYieldInstruction cy) return !cy.keepWaiting;
            return true;
        }

        // Resumes every routine whose wait is over: after Update (null, seconds, other routines)
        // or at the end of the frame (WaitForEndOfFrame).
        internal static void __Resume(bool endOfFrame)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready(endOfFrame)) co.Step();
            }
        }

        internal void Stop() { m_done = true; s_running.Remove(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        internal bool __awoken, __started;

        public MonoBehaviour() { s_all.Add(this); }

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) { Debug.Log(message); }

        // ---- messages ----
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo __FindMessage(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_messages.TryGetValue(type, out byName)) s_messages[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo found;
            if (byName.TryGetValue(name, out found)) return found;
            for (Type k = type; found == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition && (found == null || mi.GetParameters().Length == 0))
                        found = mi;
            byName[name] = found;
            return found;
        }

        internal bool __Has(string message) { return __FindMessage(GetType(), message) != null; }

        internal object __Call(string message, object arg = null)
        {
            MethodInfo mi = __FindMessage(GetType(), message);
            if (mi == null) return null;
            try { return mi.Invoke(this, mi.GetParameters().Length == 0 ? null : new object[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal void __Awake() { if (__awoken) return; __awoken = true; __Call("Awake"); }
        internal void __Enable() { __Call("OnEnable"); }
        internal void __Disable() { __Call("OnDisable"); }
        internal bool __Runs { get { return !__Destroyed && __awoken && __enabled && __go != null && __go.activeInHierarchy; } }

        // Sends one message to every live, awake behaviour (active and enabled ones only when
        // onlyRunning), in creation order.
        internal static void __Broadcast(string message, object arg, bool onlyRunning)
        {
            foreach (MonoBehaviour mb in s_all.ToArray())
            {
                if (mb.__Destroyed || !mb.__awoken || (onlyRunning && !mb.__Runs)) continue;
                if (mb.__Has(message)) mb.__Call(message, arg);
            }
        }

        protected internal override void OnDestroyInternal() { s_all.RemoveAll(x => ReferenceEquals(x, this)); StopAllCoroutines(); CancelInvoke(); }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (__go == null || !__go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = this, m_routine = routine };
            co.m_stack.Push(routine);
            Coroutine.s_running.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo mi = __FindMessage(GetType(), methodName);
            if (mi == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var e = (IEnumerator)mi.Invoke(this, mi.GetParameters().Length == 0 ? null : new object[] { value });
            Coroutine co = StartCoroutine(e);
            if (co != null) co.m_method = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in Coroutine.s_running.ToArray()) if (co.m_owner == this && co.m_routine == routine) co.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine co in Coroutine.s_running.ToArray()) if (co.m_owner == this && co.m_method == methodName) co.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Coroutine.s_running.ToArray()) if ((object)co.m_owner == this) co.Stop();
        }

        // ---- Invoke ----
        internal sealed class Pending { public MonoBehaviour Owner; public string Method; public float At, Repeat; }
        internal static readonly List<Pending> s_invokes = new List<Pending>();

        public void Invoke(string methodName, float time)
        {
            s_invokes.Add(new Pending { Owner = this, Method = methodName, At = Time.time + time, Repeat = -1f });
        }
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            s_invokes.Add(new Pending { Owner = this, Method = methodName, At = Time.time + time, Repeat = repeatRate });
        }
        public void CancelInvoke() { s_invokes.RemoveAll(p => (object)p.Owner == this); }
        public void CancelInvoke(string methodName) { s_invokes.RemoveAll(p => (object)p.Owner == this && p.Method == methodName); }
        public bool IsInvoking() { return s_invokes.Exists(p => (object)p.Owner == this); }
        public bool IsInvoking(string methodName) { return s_invokes.Exists(p => (object)p.Owner == this && p.Method == methodName); }

        internal static void __RunInvokes()
        {
            foreach (Pending p in s_invokes.ToArray())
            {
                if (p.Owner == null) { s_invokes.Remove(p); continue; }
                if (Time.time < p.At || !p.Owner.__awoken) continue;
                if (p.Repeat > 0f) p.At += p.Repeat; else s_invokes.Remove(p);
                p.Owner.__Call(p.Method);
            }
        }
    }
}
