/*
 * Checks start-up. The loader reports its progress, an empty save folder starts the tutorial, and
 * a saved game skips the tutorial and comes back with its equipment and enchant effects.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void TheLoaderShowsProgressThenANewGameStartsTheTutorial()
	{
		// Pointing the data path at this folder means the game starts as a new game and finds no
		// save.
		Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-test-none");
		Scenes.Open();
		Host host = new Host();
		// After one frame the loader shows 0%. After 0.02 s it shows 30%, and a little later the
		// master exists.
		Engine.Frame();
		Assert.Contains("percentText: 0%", host.Show());
		host.Do("wait 0.02");
		Assert.Contains("percentText: 30%", host.Show());
		host.Do("wait 0.1");
		Assert.NotNull(Scenes.master);
		Assert.True(Scenes.master.inTutorial);
		Assert.Contains("tutorialText: Welcome", host.Show());
	}

	[Fact]
	public void ASavedGameLoadsInsteadOfTheTutorial()
	{
		string folder;
		using (Play first = Play.Skipped())
		{
			folder = first.saveFolder;
			first.Do("tap F", "tap FI", "tap Short Sword > Equip", "tap Save");
			Assert.Equal("Game saved!", first.ui.fadeMessageBox.messageText.text);
			// A second Play opens the same folder while the first one is still open.
			Play second = new Play(folder);
			Assert.False(second.master.inTutorial);
			Assert.False(second.ui.tutorialGroup.gameObject.activeSelf);
			Assert.Equal("Good Short Sword", second.master.weaponSlot.name);
			Assert.Equal("Fire Storm", second.master.weaponSlot.enchants[0].name);
			// The loaded enchant has its spell effect set again, not only its name.
			Assert.NotNull(second.master.weaponSlot.enchants[0].spellEffect);
			Assert.Equal(6, second.master.armorInventory[0].level);
		}
	}
}
