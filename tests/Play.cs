// Test helpers: a game started as the example starts it, played through the example's commands.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Play : IDisposable
{
	public readonly Host host = new Host();
	public readonly string saveFolder;

	public Master master { get { return Scenes.master; } }
	public UI ui { get { return Scenes.ui; } }

	/// <summary>Starts the game with the save folder given, or a fresh one.</summary>
	public Play(string folder = null)
	{
		saveFolder = folder ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
		Application.persistentDataPath = saveFolder;
		Scenes.Open();
		Engine.Frame();
		while (Scenes.master == null) Engine.Frame();
		Engine.Frame();
	}

	public string Do(params string[] commands)
	{
		string output = string.Empty;
		foreach (string c in commands) output += host.Do(c);
		return output;
	}

	/// <summary>A new game past the tutorial.</summary>
	public static Play Skipped()
	{
		Play p = new Play();
		p.Do("tap Skip");
		return p;
	}

	/// <summary>A game past the tutorial, on the forge page, with ore and gold to spare.</summary>
	public static Play Rich()
	{
		Play p = Skipped();
		p.master.AddOre(p.master.GetOreByName("Coal"), 500);
		p.master.AddOre(p.master.GetOreByName("Tin"), 500);
		p.master.AddGold(1e5);
		p.Do("tap F");
		return p;
	}

	public void Mine(string ore)
	{
		Do("tap " + ore + " > Mine");
		for (int i = 0; i < 5; i++) Do("press oreGameCircle", "release");
	}

	/// <summary>Heats the forge, then strikes the anvil as its slider crosses the middle, until done.</summary>
	public void Forge()
	{
		for (int strikes = 0; ui.forge.activeSelf && strikes < 20; strikes++)
		{
			Do("press forge", "wait 3.4", "release", "tap Anvil");
			while (Math.Abs(ui.anvilSlider.value) > 0.1f) Do("wait 0.02");
			Do("tap Anvil");
		}
	}

	/// <summary>Traces the squiggle shown, from its first point to its last.</summary>
	public void Trace()
	{
		Draw(Squiggle());
	}

	/// <summary>The points of the squiggle shown, on the screen.</summary>
	public List<Vector2> Squiggle()
	{
		RectTransform area = master.enchantRect;
		Vector2 origin = area.position, end = Vector2.zero;
		List<Vector2> points = new List<Vector2>();
		foreach (Image segment in area.gameObject.GetComponentsInChildren<Image>())
		{
			if (segment.name != "segment(Clone)" || segment.color.r != master.enchantLine.color.r) continue;
			RectTransform rt = segment.rectTransform;
			float angle = rt.rotation.z / Mathf.Rad2Deg;
			points.Add(origin + rt.anchoredPosition);
			end = origin + rt.anchoredPosition + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * rt.sizeDelta.x;
		}
		points.Add(end);
		return points;
	}

	/// <summary>Presses at the path's first point, moves along it in short steps and releases.</summary>
	public void Draw(List<Vector2> path)
	{
		Do("press " + Xy(path[0]));
		for (int i = 1; i < path.Count; i++)
		{
			Vector2 from = path[i - 1], to = path[i];
			int steps = Mathf.CeilToInt(Vector2.Distance(from, to) / 5);
			for (int s = 1; s <= steps; s++) Do("move " + Xy(from + (to - from) * ((float)s / steps)));
		}
		Do("release");
	}

	static string Xy(Vector2 p) { return p.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + p.y.ToString(System.Globalization.CultureInfo.InvariantCulture); }

	public void Dispose()
	{
		if (Directory.Exists(saveFolder)) Directory.Delete(saveFolder, true);
	}
}
