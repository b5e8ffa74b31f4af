// Stand-in for the Unity engine: Object, the base of everything the engine owns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int nextId = 1;
        internal int id = nextId++;
        internal bool destroyed;
        string nameField = "";

        public virtual string name { get => nameField; set => nameField = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;

        /// <summary>
        /// Unity defers Destroy to the end of the current frame; here the object is marked
        /// destroyed at once, so a test right after the call already sees it as null.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        internal Object CloneRaw()
        {
            var clone = (Object)MemberwiseClone();
            clone.id = nextId++;
            return clone;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)(object)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = src.CloneTree(map);
                copy.name = src.name + "(Clone)";
                foreach (var pair in new List<KeyValuePair<object, object>>(map))
                    if (pair.Value is Component c && !(c is Transform)) CopyFields(pair.Key, c, map);
                copy.transform.SetParent(parent, worldPositionStays);
                if (copy.activeInHierarchy) copy.Activate();
                return (T)map[original];
            }
            Object clone = original.CloneRaw();
            clone.name = original.name + "(Clone)";
            CopyFields(original, clone, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return (T)clone;
        }

        // Copies the fields of a component or asset as Unity's copy does: objects inside the copied
        // hierarchy are remapped to their copies; arrays, lists and [Serializable] classes are copied.
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied, private and [NonSerialized] ones included, while
            // Unity's copy carries only serialized fields; Dictionary contents and delegates,
            // which Unity does not serialize, are carried over here too.
            for (Type t = from.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object) return v;
            if (v is Delegate d)
            {
                Delegate result = null;
                foreach (Delegate part in d.GetInvocationList())
                {
                    object target = CopyTarget(part.Target, map);
                    result = Delegate.Combine(result, target != part.Target ? Delegate.CreateDelegate(part.GetType(), target, part.Method) : part);
                }
                return result;
            }
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                map[v] = copy;
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            Type type = v.GetType();
            if (v is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (v is IDictionary dict && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (DictionaryEntry e in dict) copy.Add(e.Key, CopyValue(e.Value, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !type.Assembly.FullName.StartsWith("System")
                || v is Events.UnityEventBase)
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }

        // A listener on a copied object, or a lambda's captured objects and listeners, point at the copies,
        // as the copied persistent listeners of a copied object do. A lambda that reaches none stays as it is.
        static object CopyTarget(object target, Dictionary<object, object> map)
        {
            if (target == null) return null;
            if (map.TryGetValue(target, out object done)) return done;
            if (!target.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) return target;
            FieldInfo[] fields = target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            map[target] = target;   // a lambda that reaches itself
            object[] values = Array.ConvertAll(fields, f => f.GetValue(target));
            object[] copies = Array.ConvertAll(values, v => v is Delegate ? CopyValue(v, map) : v != null && map.TryGetValue(v, out object mapped) ? mapped : v);
            map.Remove(target);
            int i = 0;
            while (i < fields.Length && ReferenceEquals(values[i], copies[i])) i++;
            if (i == fields.Length) return target;
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(target.GetType());
            for (i = 0; i < fields.Length; i++) fields[i].SetValue(copy, copies[i]);
            return copy;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        {
            T[] found = FindObjectsOfType<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject g in GameObject.all.ToArray())
            {
                if (!g || !includeInactive && !g.activeInHierarchy) continue;
                if (g is T tg) result.Add(tg);
                foreach (Component c in g.components) if (c is T tc) result.Add(tc);
            }
            return result.ToArray();
        }
        /// <summary>
        /// The sort mode is ignored: results come in the order of GameObject.all, each object
        /// before its own components, whereas Unity promises no order with None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
    }
}
