// Stand-in for IceEngine's Facade (notifications to observers) and its object pool.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IceEngine.Patterns {
    public class Facade {
        public static readonly Facade Instance = new Facade();
        private readonly Dictionary<int, List<Action<object>>> observers = new Dictionary<int, List<Action<object>>>();

        public void RegisterObserver(int name, Action<object> observer) {
            if (!observers.ContainsKey(name)) {
                observers[name] = new List<Action<object>>();
            }
            observers[name].Add(observer);
        }

        public void SendNotification(int name, object body = null) {
            Debug.Log("notification " + name + (body == null ? "" : " " + body));
            if (!observers.TryGetValue(name, out List<Action<object>> list)) {
                return;
            }
            // An observer goes with the scene object it belongs to.
            list.RemoveAll(o => o.Target is UnityEngine.Object owner && !owner);
            foreach (Action<object> observer in list.ToArray()) {
                observer(body);
            }
        }
    }
}

namespace IceEngine.Utils {
    public static class SafeObjPool<T> {
        private static readonly Stack<T> idle = new Stack<T>();

        public static void GC() {
            idle.Clear();
        }
    }
}
