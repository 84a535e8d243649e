// Stand-in for Unity's UI package and its events: texts, images, buttons, sliders, scroll views and dropdowns.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase { }

	public class UnityEvent : UnityEventBase
	{
		readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) { listeners.Add(call); }
		public void RemoveAllListeners() { listeners.Clear(); }
		public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
		public void RemoveAllListeners() { listeners.Clear(); }
		public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
	}
}

namespace UnityEngine.UI
{
	using UnityEngine.Events;

	public class Text : Behaviour
	{
		public string text = string.Empty;
	}

	public class Image : Behaviour
	{
		public Sprite sprite;
		public Color color = new Color(1, 1, 1, 1);
		float fill = 1;

		/// <summary>Kept between 0 and 1, as Unity does.</summary>
		public float fillAmount { get { return fill; } set { fill = Math.Max(0, Math.Min(value, 1)); } }

		public RectTransform rectTransform { get { return (RectTransform)transform; } }
	}

	public class Button : Behaviour
	{
		public UnityEvent onClick = new UnityEvent();
		public bool interactable = true;
	}

	public class Slider : Behaviour
	{
		public float value;
	}

	public class ScrollRect : Behaviour
	{
		public RectTransform content;
	}

	public class Dropdown : Behaviour
	{
		public List<OptionData> options = new List<OptionData>();
		int chosen;

		/// <summary>Kept within the options, as Unity does.</summary>
		public int value
		{
			get { return chosen; }
			set { if (options.Count > 0) chosen = Math.Max(0, Math.Min(value, options.Count - 1)); }
		}

		/// <summary>Unity redraws the caption here; the stand-in draws nothing.</summary>
		public void RefreshShownValue() { }

		public class OptionData
		{
			public string text;

			public OptionData(string text) { this.text = text; }
		}
	}
}
