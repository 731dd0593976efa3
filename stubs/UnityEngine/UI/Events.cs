// Stand-in for the Unity engine (not Unity's code): UnityAction and UnityEvent.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A callback without arguments.</summary>
    public delegate void UnityAction();
    /// <summary>A callback with one argument.</summary>
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>A list of callbacks without arguments.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        /// <summary>Adds a callback.</summary>
        public void AddListener(UnityAction call) { _calls.Add(call); }
        /// <summary>Removes a callback.</summary>
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        /// <summary>Removes every callback added in code.</summary>
        public void RemoveAllListeners() { _calls.Clear(); }
        /// <summary>Calls every callback in the order added.</summary>
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    /// <summary>A list of callbacks with one argument.</summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        /// <summary>Adds a callback.</summary>
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        /// <summary>Removes a callback.</summary>
        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
        /// <summary>Removes every callback added in code.</summary>
        public void RemoveAllListeners() { _calls.Clear(); }
        /// <summary>Calls every callback in the order added.</summary>
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}
