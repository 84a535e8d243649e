/*
 * Checks the state that Play.Skipped starts from: the tutorial is done, every main button works,
 * and the player has the +6 sword with Fire Storm, +6 chain mail and two of each enchant material.
 */
using Xunit;

public class SkipTests
{
	[Fact]
	public void SkippingGivesTheChainMailTheSwordWithFireStormAndMaterials()
	{
		using (Play p = Play.Skipped())
		{
			Assert.False(p.master.inTutorial);
			// Skipping turns on every main button, which the tutorial had locked.
			Assert.True(p.ui.mainButtons.TrueForAll(b => b.interactable));
			p.Do("tap F", "tap FI");
			string screen = p.host.Show();
			Assert.Contains("nameText: Good Short Sword +6", screen);
			p.Do("tap Armor");
			Assert.Contains("nameText: Good Chain Mail +6", p.host.Show());
			Assert.Equal("Fire Storm", p.master.weaponInventory[0].enchants[0].name);
			Assert.True(p.master.enchantMaterialList.TrueForAll(m => m.amountOwned == 2));
		}
	}
}
