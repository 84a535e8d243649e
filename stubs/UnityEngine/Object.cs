// Stand-in for Unity: objects, game objects, components and the transform hierarchy.
// World units are screen pixels: a RectTransform stands at its parent's position plus its
// anchoredPosition, and its pivot and sizeDelta give its corners.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		[NonSerialized] internal bool destroyed;
		[NonSerialized] string objectName;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		/// <summary>Takes effect at the end of the frame; then the object equals null.</summary>
		public static void Destroy(Object obj)
		{
			if (obj != null) Engine.doomed.Add(obj);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			return Cloner.Clone(original, parent);
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object other) { return base.Equals(other); }
		public override int GetHashCode() { return base.GetHashCode(); }
	}

	public class GameObject : Object
	{
		[NonSerialized] internal readonly List<Component> components = new List<Component>();
		[NonSerialized] internal bool active = true;

		public GameObject(string name) : this(name, null) { }

		/// <summary>A new object with a RectTransform, under parent, or a root of the open scene.</summary>
		public GameObject(string name, Transform parent)
		{
			this.name = name;
			AddComponent<RectTransform>().parent = parent;
		}

		internal GameObject(string name, bool bare) { this.name = name; }

		public Transform transform { get { return (Transform)components[0]; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return active; } }
		internal bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public void SetActive(bool value) { active = value; }

		public T AddComponent<T>() where T : Component, new()
		{
			return (T)Attach(new T());
		}

		public Component AddComponent(Type componentType)
		{
			return Attach((Component)Activator.CreateInstance(componentType));
		}

		internal Component Attach(Component c)
		{
			c.owner = this;
			components.Add(c);
			if (c is MonoBehaviour && Engine.HasStart(c.GetType())) Engine.unstarted.Add((MonoBehaviour)c);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in components)
				if (c is T) return (T)(object)c;
			return default(T);
		}

		public T GetComponentInChildren<T>()
		{
			foreach (T c in GetComponentsInChildren<T>()) return c;
			return default(T);
		}

		public T[] GetComponents<T>()
		{
			List<T> found = new List<T>();
			foreach (Component c in components)
				if (c is T) found.Add((T)(object)c);
			return found.ToArray();
		}

		/// <summary>This object's components of type T, then its children's, depth first.</summary>
		public List<T> GetComponentsInChildren<T>()
		{
			List<T> found = new List<T>(GetComponents<T>());
			foreach (Transform child in transform.children.ToArray())
				found.AddRange(child.gameObject.GetComponentsInChildren<T>());
			return found;
		}
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject owner;

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		public override string name { get { return owner.name; } set { owner.name = value; } }

		public T GetComponent<T>() { return owner.GetComponent<T>(); }
		public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
	}

	public class Behaviour : Component { }

	public class MonoBehaviour : Behaviour
	{
		public void Invoke(string methodName, float time) { Engine.Invoke(this, methodName, time, -1); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { Engine.Invoke(this, methodName, time, repeatRate); }
		public void CancelInvoke(string methodName) { Engine.CancelInvoke(this, methodName); }
		public void StartCoroutine(IEnumerator routine) { Engine.StartCoroutine(this, routine); }
		public static void print(object message) { Debug.Log(message); }
	}

	public class Transform : Component
	{
		[NonSerialized] Transform parentTransform;
		[NonSerialized] internal readonly List<Transform> children = new List<Transform>();
		internal Vector2 local;

		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				if (parentTransform != null) parentTransform.children.Remove(this);
				else Engine.roots.Remove(gameObject);
				parentTransform = value;
				if (value != null) value.children.Add(this);
				else Engine.roots.Add(gameObject);
			}
		}

		Vector2 origin { get { return parentTransform == null ? Vector2.zero : (Vector2)parentTransform.position; } }

		public Vector3 position
		{
			get { return origin + local; }
			set { local = (Vector2)value - origin; }
		}

		public int childCount { get { return children.Count; } }
		public Transform GetChild(int index) { return children[index]; }
		public int GetSiblingIndex() { return parentTransform.children.IndexOf(this); }

		public void SetSiblingIndex(int index)
		{
			List<Transform> siblings = parentTransform.children;
			siblings.Remove(this);
			siblings.Insert(Math.Min(index, siblings.Count), this);
		}
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta;
		public Vector2 pivot = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
		public Quaternion rotation;

		public Vector2 anchoredPosition { get { return local; } set { local = value; } }

		public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

		/// <summary>Bottom-left, top-left, top-right, bottom-right, turned by the rotation about the pivot.</summary>
		public void GetWorldCorners(Vector3[] corners)
		{
			Vector2 p = position;
			Rect r = rect;
			double angle = rotation.z / Mathf.Rad2Deg;
			float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
			Vector2[] unturned = { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) };
			for (int i = 0; i < 4; i++)
			{
				corners[i] = p + new Vector2(unturned[i].x * cos - unturned[i].y * sin, unturned[i].x * sin + unturned[i].y * cos);
			}
		}
	}

	/// <summary>Instantiate: copies an object with its children and components. References inside the
	/// copy point at the copy's own parts, and lists and events are the copy's own.</summary>
	static class Cloner
	{
		public static T Clone<T>(T original, Transform parent) where T : Object
		{
			GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject copy = CopyTree(source, map);
			copy.name = source.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in map)
				if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
			copy.transform.parent = parent;
			return (T)map[original];
		}

		static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject(source.name, true);
			copy.active = source.active;
			map[source] = copy;
			foreach (Component c in source.components)
				map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType()));
			foreach (Transform child in source.transform.children)
			{
				GameObject childCopy = CopyTree(child.gameObject, map);
				childCopy.transform.parent = copy.transform;
			}
			return copy;
		}

		static void CopyFields(object from, object to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map));
				}
			}
		}

		static object CopyValue(object value, Dictionary<Object, Object> map)
		{
			Object obj = value as Object;
			if (!(obj is null)) return map.ContainsKey(obj) ? map[obj] : obj;
			if (value is Events.UnityEventBase || value is IDictionary) return Activator.CreateInstance(value.GetType());
			if (value is IList && !(value is Array))
			{
				IList list = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in (IList)value) list.Add(CopyValue(item, map));
				return list;
			}
			return value;
		}
	}
}
