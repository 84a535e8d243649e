/*
 * Checks saving and loading: a round trip of every saved field, the five-second autosave, the
 * save-and-quit prompt, catching up on time away, and falling back to the backup or clearing both
 * files when the data is damaged. Every Play writes to its own folder, and a new Play on that
 * folder loads what was saved there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class SaveTests
{
	/// <summary>
	/// These paths point to the main save and the backup inside the Play's own folder.
	/// </summary>
	static string SaveFile(Play p) { return Path.Combine(p.saveFolder, "playerData.xml"); }
	static string BackupFile(Play p) { return Path.Combine(p.saveFolder, "playerData.backup.xml"); }

	[Fact]
	public void ASaveComesBackWithEverySavedField()
	{
		using (Play p = Play.Skipped())
		{
			p.master.AddGold(1e6);
			// These taps set each saved field to a value other than its default: gold, potions, a
			// material, an equipped sword and auto attack.
			p.Do("tap S", "tap Small Health Potion > Buy", "tap Small Health Potion > Buy", "tap Materials", "tap Fire Stone > Buy");
			p.Do("tap F", "tap FI", "tap Short Sword > Equip", "tap B", "tap Stage 1", "tap auto", "tap Back", "tap Save");
			PlayerData loaded = p.master.save.LoadPlayer();
			Assert.Equal(p.master.gold, loaded.gold);
			Assert.Equal(2, loaded.potionInventory.Single(e => e.Key.name == "Small Health Potion").Value);
			Assert.Equal(1, loaded.materialInventory.Single(e => e.Key.name == "Fire Stone").Value);
			Assert.Equal("Fire Storm", loaded.weaponInventory[0].enchants[0].name);
			Assert.Equal(0, loaded.equippedWeapon);
			// No armor is equipped, so the saved index is -1.
			Assert.Equal(-1, loaded.equippedArmor);
			Assert.Equal(2, loaded.enchantMaterialList[0].amountOwned);
			Assert.Equal(12, loaded.oreList.Count);
			Assert.True(loaded.autoAttack);
			// The saved timestamp can be parsed and was written less than a minute ago.
			Assert.True(DateTime.UtcNow - DateTime.Parse(loaded.timeStamp).ToUniversalTime() < TimeSpan.FromMinutes(1));
		}
	}

	[Fact]
	public void TheGameSavesItselfEveryFiveSecondsButNotInTheTutorial()
	{
		using (Play tutorial = new Play())
		{
			// A game still in the tutorial never autosaves.
			tutorial.Do("wait 6");
			Assert.False(File.Exists(SaveFile(tutorial)));
		}
		using (Play p = Play.Skipped())
		{
			// Nothing is saved at 4.8 s. By 5.1 s both the main file and the backup exist.
			p.Do("wait 4.8");
			Assert.False(File.Exists(SaveFile(p)));
			p.Do("wait 0.3");
			Assert.True(File.Exists(SaveFile(p)));
			Assert.True(File.Exists(BackupFile(p)));
		}
	}

	[Fact]
	public void SaveAndQuitAsksFirstThenSavesAndQuits()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap Save & Quit");
			// The first tap only asks. Answering No leaves the game running.
			Assert.Contains("save and close", p.ui.notificationBox.mainText.text);
			p.Do("tap No");
			Assert.False(Engine.quitting);
			p.Do("tap Save & Quit", "tap Yes");
			Assert.True(Engine.quitting);
			Assert.True(File.Exists(SaveFile(p)));
		}
	}

	[Fact]
	public void TimeAwayRegeneratesAndCoolsOresOnLoad()
	{
		using (Play p = Play.Skipped())
		{
			// This state needs catching up on load: coal is cooling down, health is down 50 and
			// energy is down to 4.
			p.Mine("Coal");
			p.master.AddHP(-50, false);
			p.master.AddEnergy(-15);
			p.Do("tap F", "tap FI", "tap Short Sword > Equip", "tap Save");
			string xml = File.ReadAllText(SaveFile(p));
			// Moving the timestamp 40 s into the past in round-trip format makes the load treat
			// that time as time spent away.
			string away = DateTime.UtcNow.AddSeconds(-40).ToString("o");
			File.WriteAllText(SaveFile(p), Regex.Replace(xml, "<timeStamp>.*</timeStamp>", "<timeStamp>" + away + "</timeStamp>"));

			Play loaded = new Play(p.saveFolder);
			// 40 s away are two whole 18 s regen ticks of 10% each; the 4 s left stay on the timer
			Assert.Equal(70, loaded.master.health.currentAmount);
			Assert.InRange(loaded.master.health.currentRegenTime, 3.5f, 4.5f);
			// The 40 s away also bring back four energy.
			Assert.Equal(4 + 4, loaded.master.energy.currentAmount);
			Assert.Contains("Ready to mine!", loaded.host.Show().Split('\n').SkipWhile(l => l != "nameText: Coal").ElementAt(1));
			Assert.Equal("Good Short Sword", loaded.master.weaponSlot.name);
		}
	}

	[Fact]
	public void ADamagedSaveFallsBackToTheBackup()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap Save");
			// Cutting the main file short makes LoadPlayer return null while the backup still
			// reads.
			File.WriteAllText(SaveFile(p), "<PlayerData><gold>broken");
			Assert.Null(p.master.save.LoadPlayer());
			Assert.NotNull(p.master.save.LoadPlayerBackup());

			Play loaded = new Play(p.saveFolder);
			// The backup restores the skipped state instead of starting the tutorial again.
			Assert.False(loaded.master.inTutorial);
			Assert.Single(loaded.master.weaponInventory);
		}
		using (Play p = Play.Skipped())
		{
			// the primary fails on a material it no longer knows, after its potions were taken in
			p.master.AddGold(1e4);
			p.Do("tap S", "tap Small Health Potion > Buy", "tap Materials", "tap Fire Stone > Buy", "tap Save");
			// Renaming the material makes the main file fail only when its materials are read.
			File.WriteAllText(SaveFile(p), File.ReadAllText(SaveFile(p)).Replace("<name>Fire Stone</name>", "<name>Lost Stone</name>"));

			Play loaded = new Play(p.saveFolder);
			Assert.False(loaded.master.clock.suspend);
			// The potion count stays at 1. Potions read from the main file before it failed are
			// not added on top of the backup's.
			Assert.Equal(1, loaded.master.potionInventory.Single().Value);
			Assert.True(File.Exists(BackupFile(p)));
		}
	}

	[Fact]
	public void WhenBothFilesAreDamagedTheGameSaysSoAndClearsThem()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap Save");
			// Neither file can be read. The game shows a closable corruption notice, deletes the
			// main file and suspends the clock.
			File.WriteAllText(SaveFile(p), "junk");
			File.WriteAllText(BackupFile(p), "junk");

			Play loaded = new Play(p.saveFolder);
			Assert.Contains("Data has been corrupted", loaded.ui.notificationBox.mainText.text);
			Assert.True(loaded.ui.notificationBox.closeButton.gameObject.activeSelf);
			Assert.False(File.Exists(SaveFile(p)));
			Assert.True(loaded.master.clock.suspend);
		}
	}
}
