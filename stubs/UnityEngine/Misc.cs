// Stand-in for Unity: input, screen, camera, application, logging, assets, particles and scenes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	/// <summary>Whatever the host last set: the mouse position and whether button 0 is held.</summary>
	public static class Input
	{
		static bool held;

		public static Vector3 mousePosition { get; set; }
		public static bool GetMouseButton(int button) { return button == 0 && held; }
		public static void SetMouseButton(bool down) { held = down; }
	}

	public static class Screen
	{
		public static int width { get { return 1080; } }
		public static int height { get { return 1920; } }
	}

	/// <summary>The plain camera: world units are screen pixels.</summary>
	public class Camera : Behaviour
	{
		public static Camera main { get; } = new Camera();

		public Vector3 ScreenToWorldPoint(Vector3 position) { return position; }
	}

	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return worldPoint; }

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = screenPoint - (Vector2)rect.position;
			return true;
		}

		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = screenPoint;
			return true;
		}
	}

	public static class Application
	{
		/// <summary>The save folder; a test may point it elsewhere.</summary>
		public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "unity-standin");

		/// <summary>Ends the host's loop.</summary>
		public static void Quit() { Engine.quitting = true; }
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogError(object message) { Console.WriteLine("Error: " + message); }
	}

	public class Texture : Object { }

	/// <summary>A blank placeholder picture.</summary>
	public class Sprite : Object
	{
		public Texture texture = new Texture();
	}

	public class Material : Object
	{
		public Texture mainTexture;
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1;
		public bool blocksRaycasts = true;
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header) { }
	}

	/// <summary>A scene load in progress: progress rises over a few frames, then the scene replaces the open one.</summary>
	public class AsyncOperation
	{
		public float progress { get; private set; }
		public bool isDone { get; private set; }
		internal Action build;

		internal void Step()
		{
			if (progress < 0.9f)
			{
				progress += 0.3f;
				return;
			}
			foreach (GameObject root in Engine.roots.ToArray()) Object.Destroy(root);
			Engine.FlushDestroyed();
			Engine.loading = null;
			build();
			progress = 1;
			isDone = true;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

		/// <summary>The host registers how a scene is built, as Unity's build settings list it.</summary>
		public static void Register(string name, Action build) { scenes[name] = build; }

		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			Engine.loading = new AsyncOperation { build = scenes[sceneName] };
			return Engine.loading;
		}
	}
}

namespace UnityEngine.Serialization
{
	/// <summary>Unity's marker for a renamed field; here only so that the namespace exists.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class FormerlySerializedAsAttribute : Attribute
	{
		public FormerlySerializedAsAttribute(string oldName) { }
	}
}
