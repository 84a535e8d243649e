// Unity's part at run time: the frames and the player's input, read as commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Host
{
	/// <summary>
	/// Object names whose Image fill amount Show prints as a number; the match is by name alone, so
	/// any Image named bar or fill anywhere in the scene is listed.
	/// </summary>
	static readonly HashSet<string> filledImages = new HashSet<string> { "loadingBar", "expBar", "HPBar", "energyBar", "forgeTempBar", "forgeCompleteBar", "enemyHPFill", "attackCDFill", "bar", "fill" };

	/// <summary>
	/// Set by pause and cleared by resume; while it is set, Do runs no frames at all.
	/// </summary>
	bool paused;
	/// <summary>
	/// The object that the last press by name found, kept so release can fire its pointer-up
	/// action; release clears it.
	/// </summary>
	GameObject pressed;

	/// <summary>Runs one command; every command ends with one frame, unless the app is paused.</summary>
	public string Do(string line)
	{
		// Splits the line into the command word and one argument that keeps any further spaces, so
		// select weaponPickDD 2 gives select and weaponPickDD 2.
		string[] parts = line.Trim().Split(new[] { ' ' }, 2);
		string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
		string output = string.Empty;
		switch (parts[0])
		{
			case "show": output = Show(); break;
			case "tap": output = Tap(argument); break;
			case "select":
				// The last space divides the dropdown's name from the option index, so
				// weaponPickDD 2 sets index 2 on the first active weaponPickDD.
				int space = argument.LastIndexOf(' ');
				List<GameObject> dropdowns = Find(argument.Substring(0, space));
				if (dropdowns.Count == 0) output = "nothing to select: " + argument.Substring(0, space);
				else dropdowns[0].GetComponent<Dropdown>().value = int.Parse(argument.Substring(space + 1));
				break;
			case "press": output = Press(argument); break;
			case "move": Input.mousePosition = Point(argument); break;
			case "release":
				Input.SetMouseButton(false);
				// Pointer-up fires on the object the last press by name chose; a press by
				// coordinates leaves pressed as it was, which is null once a release has run.
				Pointer(pressed, 1);
				pressed = null;
				break;
			case "wait":
				// Seconds become frames through Engine.frameTime, then rounding; the loop starts
				// at 1 because Do's closing Frame makes the last one, so a wait that rounds to 3
				// frames runs two here and one at the end.
				int frames = (int)Math.Round(double.Parse(argument, CultureInfo.InvariantCulture) / Engine.frameTime);
				// Away from the screen no frame runs, but the world's clock goes on.
				if (paused) Thread.Sleep(frames * 20);
				for (int i = 1; i < frames && !paused; i++) Engine.Frame();
				break;
			case "where":
				foreach (GameObject go in Find(argument))
				{
					Vector3[] c = new Vector3[4];
					((RectTransform)go.transform).GetWorldCorners(c);
					// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
					// c[0] and c[2] are the lower-left and upper-right corners; one line per
					// active object of that name.
					output += argument + ": " + c[0].x + " " + c[0].y + " to " + c[2].x + " " + c[2].y + "\n";
				}
				break;
			// pause sets the flag, so this command's closing frame is skipped; resume clears it
			// first, so resume itself ends with a frame.
			case "pause": Engine.ApplicationPause(true); paused = true; break;
			case "resume": paused = false; Engine.ApplicationPause(false); break;
			case "": break;
			default: output = "unknown command: " + parts[0]; break;
		}
		if (!paused) Engine.Frame();
		// Drops the newline left after the last of where's lines.
		return output.TrimEnd('\n');
	}

	/// <summary>Every active text, slider and filled bar, then every button that can be tapped.</summary>
	public string Show()
	{
		StringBuilder screen = new StringBuilder();
		List<string> buttons = new List<string>();
		foreach (Component c in Active<Component>())
		{
			// A Text whose parent has a Button is that button's label and is listed among the
			// buttons instead; newlines become spaces so each item stays on one line.
			if (c is Text && c.transform.parent.GetComponent<Button>() == null) screen.AppendLine(c.name + ": " + ((Text)c).text.Replace("\n", " "));
			if (c is Slider) screen.AppendLine(c.name + ": " + ((Slider)c).value.ToString("0.00"));
			if (c is Dropdown) screen.AppendLine(c.name + ": " + Options((Dropdown)c));
			if (c is Image && filledImages.Contains(c.name)) screen.AppendLine(c.name + ": " + ((Image)c).fillAmount.ToString("0.00"));
			// Only interactable buttons are listed, in brackets, all on one last line after every
			// other item.
			if (c is Button && ((Button)c).interactable) buttons.Add("[" + Label((Button)c) + "]");
		}
		return screen + string.Join(" ", buttons);
	}

	string Tap(string argument)
	{
		// A row > label argument keeps only buttons whose parent holds a Text containing row; only
		// the first " > " splits.
		string[] parts = argument.Split(new[] { " > " }, 2, StringSplitOptions.None);
		string label = parts[parts.Length - 1];
		foreach (Button b in Active<Button>())
		{
			// The label text or the object's name both match, so a button with no Text, such as
			// HPBar, is tapped by its name.
			if (!b.interactable || (Label(b) != label && b.name != label)) continue;
			if (parts.Length == 2 && !RowHolds(b.transform.parent, parts[0])) continue;
			// Only the first match in scene order is clicked.
			Safely(b.onClick.Invoke);
			return string.Empty;
		}
		return "no button to tap: " + argument;
	}

	string Press(string argument)
	{
		string[] xy = argument.Split(' ');
		float x;
		// Two parts with a number first mean screen coordinates; anything else is taken as an
		// object name.
		if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x))
		{
			Input.mousePosition = Point(argument);
		}
		else
		{
			List<GameObject> found = Find(argument);
			if (found.Count == 0) return "nothing to press: " + argument;
			pressed = found[0];
			RectTransform rt = (RectTransform)pressed.transform;
			// The pivot's world position plus the rect's centre, measured from the pivot, puts the
			// mouse at the middle of the object.
			Input.mousePosition = (Vector2)rt.position + rt.rect.center;
		}
		Input.SetMouseButton(true);
		Pointer(pressed, 0);
		return string.Empty;
	}

	static void Pointer(GameObject go, int which)
	{
		// Index 0 is the pointer-down action and 1 the pointer-up one, in the order Scenes stores
		// them; an object with no entry does nothing.
		if (go != null && Scenes.pointerActions.ContainsKey(go)) Safely(Scenes.pointerActions[go][which]);
	}

	/// <summary>As Unity's event system does, an exception in the player's action is logged and the game goes on.</summary>
	static void Safely(UnityAction action)
	{
		try { action(); }
		catch (Exception e) { Debug.LogError(e); }
	}

	static Vector3 Point(string argument)
	{
		string[] xy = argument.Split(' ');
		return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
	}

	/// <summary>The dropdown's options, the chosen one marked with a star.</summary>
	static string Options(Dropdown d)
	{
		List<string> options = new List<string>();
		// Options Dagger and Sword with value 1 come out as Dagger, *Sword.
		for (int i = 0; i < d.options.Count; i++) options.Add((i == d.value ? "*" : string.Empty) + d.options[i].text);
		return string.Join(", ", options);
	}

	static string Label(Button b)
	{
		Text t = b.GetComponentInChildren<Text>();
		// The first Text under the button is its label, with newlines turned to spaces, so
		// AUTO\nOFF is tapped as AUTO OFF; with no Text, the object's name stands in.
		return t == null ? b.name : t.text.Replace("\n", " ");
	}

	static bool RowHolds(Transform row, string text)
	{
		foreach (Text t in row.gameObject.GetComponentsInChildren<Text>())
		{
			// A substring test over every Text under the row, the button's own label included.
			if (t.text.Contains(text)) return true;
		}
		return false;
	}

	/// <summary>The active objects named name, in scene order.</summary>
	public static List<GameObject> Find(string name)
	{
		List<GameObject> found = new List<GameObject>();
		foreach (Transform t in Active<Transform>())
		{
			if (t.name == name) found.Add(t.gameObject);
		}
		return found;
	}

	/// <summary>Components of type T on active objects, depth first through the scene.</summary>
	public static List<T> Active<T>() where T : Component
	{
		List<T> found = new List<T>();
		// Walks each root in the order Engine.Roots gives them.
		foreach (GameObject root in Engine.Roots) Collect(root, found);
		return found;
	}

	static void Collect<T>(GameObject go, List<T> found) where T : Component
	{
		// An inactive object hides its whole subtree, because its children are never visited.
		if (!go.activeSelf) return;
		// Pre-order: an object's own components come before any of its children's.
		found.AddRange(go.GetComponents<T>());
		for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, found);
	}
}
