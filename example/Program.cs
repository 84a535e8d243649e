// The example: opens the loading scene, runs the first frame, then plays the commands read from
// standard input until they end or the game quits.
using System;
using UnityEngine;

public static class Program
{
	public static void Main()
	{
		Scenes.Open();
		Host host = new Host();
		Engine.Frame();

		string line;
		while (!Engine.quitting && (line = Console.ReadLine()) != null)
		{
			string output = host.Do(line);
			if (output.Length > 0)
			{
				Console.WriteLine(output);
			}
		}
	}
}
