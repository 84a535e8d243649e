/*
 * Tests of equipment, driven through Play: equipping and unequipping weapons, armor and a pickaxe,
 * crafting through Forge, and enchanting by tracing squiggles with Trace and Draw. Sharpening and
 * recycling are covered too. Rich games start on the forge page with 500 Coal, 500 Tin and 100000
 * gold, so crafts never run short of ore or gold.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WeaponCrafter;
using Xunit;

public class EquipmentTests
{
	[Fact]
	public void EquippingAndUnequippingAWeaponAndArmor()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap F", "tap FI", "tap Short Sword > Equip");
			Assert.Equal("Good Short Sword", p.master.weaponSlot.name);
			p.Do("tap Short Sword > Unequip");
			Assert.Null(p.master.weaponSlot);
			// After unequipping, the list offers Equip again.
			Assert.Contains("[Equip]", p.host.Show());
			p.Do("tap Short Sword > Equip", "tap Armor", "tap Chain Mail > Equip");
			Assert.Equal("Good Chain Mail", p.master.armorSlot.name);
			p.Do("tap Chain Mail > Unequip");
			Assert.Null(p.master.armorSlot);
		}
	}

	[Fact]
	public void APickaxeShortensOreCooldownsWhileEquipped()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Utility", "tap Pickaxe > Craft");
			p.Forge();
			// The effect is a percentage cut of the 10 s Coal cooldown: an effect of 20 would give
			// 10 - 2 = 8 seconds.
			float cut = p.master.pickAxeSlot.effect / 100f;
			Assert.Equal(10 - 10 * cut, p.master.GetOreByName("Coal").currentTime, 3);
			p.Do("tap Pickaxe > Unequip");
			Assert.Null(p.master.pickAxeSlot);
			// Unequipping restores the full 10 s, and the mine page shows it with one decimal.
			Assert.Equal(10, p.master.GetOreByName("Coal").currentTime);
			p.Do("tap M");
			Assert.Contains("descriptionText: Cooldown: 10.0 seconds. Energy: 1", p.host.Show());
		}
	}

	[Fact]
	public void EnchantingAWeaponByTracingFiveSquiggles()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Wand > Craft");
			p.Forge();
			p.Do("tap Wand > Modify", "tap Enchant", "tap Thunder Shock > Craft");
			// Crafting the enchant opens the tracing screen with the materials already taken: one
			// Catalyst is left and no Blue Orb.
			Assert.True(p.ui.enchant.activeSelf);
			Assert.Equal(1, p.master.GetEnchantMaterialByName("Catalyst").amountOwned);
			Assert.Equal(0, p.master.GetEnchantMaterialByName("Blue Orb").amountOwned);
			for (int i = 0; i < 5; i++) p.Trace();
			Assert.False(p.ui.enchant.activeSelf);
			Assert.Equal("Thunder Shock", p.master.weaponSlot.enchants.Single().name);
			Assert.Equal("Enchanted " + p.master.weaponSlot.name + "!", p.ui.fadeMessageBox.messageText.text);

			// A second Thunder Shock now fails for lack of materials, and the Short Sword has no
			// enchant slot left.
			p.Do("tap Wand > Modify", "tap Enchant", "tap Thunder Shock > Craft");
			Assert.Equal("You lack the required materials for this enchant.", p.ui.fadeMessageBox.messageText.text);
			p.Do("tap Short Sword > Modify", "tap Enchant");
			Assert.Equal("No more enchant slots left on this weapon.", p.ui.fadeMessageBox.messageText.text);
		}
	}

	[Fact]
	public void ATraceIsGradedByHowCloseItFollowsTheLine()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Wand > Craft");
			p.Forge();
			p.Do("tap Wand > Modify", "tap Enchant", "tap Rock Slide > Craft");
			p.Trace();
			Assert.Contains(p.ui.fadeMessageBox.messageText.text, new[] { "Perfect!", "Great!" });
			// A straight horizontal stroke from 100,100 to 700,100 ignores the squiggle, so it
			// gets one of the two low grades.
			p.Do("press 100 100", "move 400 100", "move 700 100", "release");
			Assert.Contains(p.ui.fadeMessageBox.messageText.text, new[] { "Bad!", "Try harder!" });
		}
	}

	[Fact]
	public void APoorTraceGivesAWeakerEnchantThanACloseOne()
	{
		using (Play p = Play.Rich())
		{
			// Two Yellow Orbs are added before Rock Slide is crafted twice.
			p.master.AddEnchantMaterial(p.master.GetEnchantMaterialByName("Yellow Orb"), 2);
			p.Do("tap Wand > Craft");
			p.Forge();
			p.Do("tap Wand > Modify", "tap Enchant", "tap Rock Slide > Craft");
			for (int i = 0; i < 5; i++) p.Trace();
			p.Do("tap Wand > Modify", "tap Enchant", "tap Rock Slide > Craft");
			for (int i = 0; i < 5; i++) p.Do("press 100 100", "move 400 100", "move 700 100", "release");
			List<Enchant> enchants = p.master.weaponSlot.enchants;
			// Five straight strokes must give less than half the power that five close traces
			// gave.
			Assert.True(enchants[1].power < enchants[0].power / 2);
		}
	}

	[Fact]
	public void ATraceDrawnBackwardIsGradedUpToTheLinesFirstPoint()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Wand > Craft");
			p.Forge();
			p.Do("tap Wand > Modify", "tap Enchant", "tap Rock Slide > Craft");
			List<Vector2> path = p.Squiggle();
			path.Reverse();
			// the last stroke turns away from the line's first point instead of ending on it
			Vector2 second = path[path.Count - 2];
			// The last point is mirrored about the one before it. For example, with the
			// second-to-last point at (10,0) and the last at (0,0), the stroke now ends at (20,0)
			// instead of on the line's first point.
			path[path.Count - 1] = second + (second - path[path.Count - 1]);
			p.Draw(path);
			Assert.DoesNotContain(p.ui.fadeMessageBox.messageText.text, new[] { "Perfect!", "Great!" });
		}
	}

	[Fact]
	public void AListRebuiltWhileAnItemIsEquippedStillOffersToUnequipIt()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap FI", "tap Short Sword > Equip", "tap Recipes", "tap Dagger > Craft");
			p.Forge();
			// Forging the Dagger rebuilds the weapon list while the sword is equipped, and the
			// sword must still offer Unequip.
			p.Do("tap FI");
			Assert.Contains("[Unequip]", p.host.Show());
		}
	}

	[Fact]
	public void UnequippingAWeaponWhileItsEnchantCoolsDownLeavesTheClockRunning()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap F", "tap FI", "tap Short Sword > Equip", "tap B", "tap Stage 1", "tap Spell", "tap Back");
			p.Do("tap F", "tap FI", "tap Short Sword > Unequip");
			p.master.AddHP(-50, false);
			double health = p.master.health.currentAmount;
			p.Do("wait 18");
			// The enchant cast in battle keeps cooling down after the weapon is unequipped.
			// Regeneration over 18 s must still add exactly 10 health, to four decimals.
			Assert.Equal(health + 10, p.master.health.currentAmount, 4);
		}
	}

	[Fact]
	public void SharpeningAWeaponWithAWeaponSharpener()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Utility", "tap Weapon Sharpener > Craft");
			p.Forge();
			// Option 0 of the dropdown is the weapon that weaponInventory[0] reads back below.
			p.Do("tap Weapon Sharpener > Use/Modify", "tap Sharpen Weapon", "select weaponSharpenPickDD 0", "tap OK");
			Assert.True(p.ui.shortSwordRect.gameObject.activeSelf);
			Assert.Contains("sharpTimeText: 10.0 sec.", p.host.Show());
			p.Do("press shortSwordRect");
			UnityEngine.Vector2 centre = p.ui.shortSwordRect.position;
			// A hundred moves alternate 120 px right and left of the sword's centre, rubbing back
			// and forth while pressed.
			for (int i = 0; i < 100; i++) p.Do("move " + (centre.x + (i % 2 == 0 ? 120 : -120)) + " " + centre.y);
			p.Do("release", "wait 8");
			Assert.Equal("Weapon sharpened!", p.ui.fadeMessageBox.messageText.text);
			Weapon sword = p.master.weaponInventory[0];
			Assert.True(sword.currentSharpeningEffect > 0.1f);
			p.Do("tap Weapons");
			Assert.Contains("Sharpened: ", p.host.Show());
		}
	}

	[Fact]
	public void RecyclingAfterTheWarningGivesBackOreAndGoldAndEmptiesTheSlot()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap F", "tap FI", "tap Armor", "tap Chain Mail > Equip", "tap Chain Mail > Modify", "tap Recycle");
			Assert.StartsWith("Are you sure you want to recycle Good Chain Mail?", p.ui.notificationBox.mainText.text);
			double gold;
			// The amounts spent are read before Yes, because recycling empties armorSlot.
			Dictionary<Ore, long> spent = p.master.GetTotalSpentOnEquipment(p.master.armorSlot, out gold);
			p.Do("tap Yes");
			Assert.Null(p.master.armorSlot);
			Assert.Empty(p.master.armorInventory);
			Assert.Contains("nameText: No armor yet!", p.host.Show());
			// A quarter of each ore spent comes back, using long division: 42 Coal spent would
			// return 10. Gold comes back at a sixth.
			Assert.Equal(spent[p.master.GetOreByName("Coal")] / 4, p.master.GetOreByName("Coal").amountOwned);
			Assert.Equal(spent[p.master.GetOreByName("Tin")] / 4, p.master.GetOreByName("Tin").amountOwned);
			Assert.Equal(gold / 6, p.master.gold);
		}
	}
}
