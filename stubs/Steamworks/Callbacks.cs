// Stand-in for Steam's client API (Steamworks): callbacks and call results. Steam posts them and
// SteamAPI.RunCallbacks hands each to the handlers registered for its type (callbacks) or for the
// call it answers (call results).
using System;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        readonly Action<object> m_handler;
        bool m_disposed;

        public static Callback<T> Create(DispatchDelegate func) { return new Callback<T>(func); }

        Callback(DispatchDelegate func)
        {
            m_handler = delegate(object o) { func((T)o); };
            Hub.AddHandler(typeof(T), m_handler);
        }

        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            Hub.RemoveHandler(typeof(T), m_handler);
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        APIDispatchDelegate m_func;
        ulong m_call;

        public static CallResult<T> Create(APIDispatchDelegate func = null) { return new CallResult<T>(func); }

        CallResult(APIDispatchDelegate func) { m_func = func; }

        // Waits for the result of that call; a call set before and not answered yet is forgotten.
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) m_func = func;
            if (m_call != 0) Hub.SetResultHandler(m_call, null);
            m_call = hAPICall.m_SteamAPICall;
            if (m_call == 0) return;
            ulong call = m_call;
            Hub.SetResultHandler(call, delegate(object o)
            {
                m_call = 0;
                if (m_func != null) m_func((T)o, false);
            });
        }
    }
}
