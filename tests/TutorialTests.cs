/*
 * Plays the whole tutorial from its welcome text to its end through the same taps a player makes:
 * mining, forging, enchanting, a first battle, an upgrade, armor and a potion. It checks the state
 * at each milestone, and at the end every main button is enabled.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class TutorialTests
{
	[Fact]
	public void TheTutorialPlaysToItsEnd()
	{
		using (Play p = new Play())
		{
			Assert.True(p.master.inTutorial);
			Assert.Contains("Welcome", p.host.Show());
			p.Do("tap Next", "tap M");
			p.Mine("Coal");
			p.Mine("Tin");
			// One tutorial mine of each ore leaves 110 coal and 73 tin.
			Assert.Equal(110, p.master.GetOreByName("Coal").amountOwned);
			Assert.Equal(73, p.master.GetOreByName("Tin").amountOwned);
			p.Do("tap F", "tap Short Sword > Craft");
			p.Forge();
			// The tutorial's forge always yields an Excellent sword.
			Assert.Equal("Excellent Short Sword", p.master.weaponSlot.name);
			p.Do("tap FI", "tap Short Sword > Modify", "tap Enchant", "tap Fire Storm > Craft");
			// Five traces finish the Fire Storm enchant.
			for (int i = 0; i < 5; i++) p.Trace();
			Assert.Single(p.master.weaponSlot.enchants);
			// After the first stage is set up, auto attack plays until the tutorial moves on to
			// NextStage.
			p.Do("tap B", "tap Stage 1", "tap Next", "tap enemyImage", "tap Spell", "wait 1", "tap auto");
			p.Do("wait 2");
			Assert.Equal(Master.TutorialState.NextStage, p.master.tutorialState);
			p.Do("tap Next Stage", "tap Back", "tap F", "tap Short Sword > Modify", "tap Upgrade");
			p.Forge();
			// The upgrade brings the tutorial sword to +6.
			Assert.Equal(6, p.master.weaponSlot.level);
			p.Do("tap Recipes", "tap Armor", "tap Chain Mail > Craft");
			p.Forge();
			p.Do("tap Next", "tap Next", "tap S", "tap Large Health Potion > Buy", "tap SI", "tap Large Health Potion > Use", "tap Next");
			Assert.Equal(Master.TutorialState.TutorialEnd, p.master.tutorialState);
			// The last Next ends the tutorial and enables every main button.
			p.Do("tap Next");
			Assert.False(p.master.inTutorial);
			Assert.True(p.ui.mainButtons.TrueForAll(b => b.interactable));
		}
	}
}
