// Stand-in for Unity's UnityEngine.Events (plain, no engine): UnityAction and a runtime-only UnityEvent.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        // Delegate equality means a fresh method-group delegate for the same target and method matches.
        public void RemoveListener(UnityAction call) => listeners.RemoveAll(l => l.Equals(call));
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}
