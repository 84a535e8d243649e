using System;
using System.Collections.Generic;
using WeaponCrafter;

/// <summary>
/// Everything that is saved of a player. Master.UpdatePlayerData fills it and LoadPlayerData reads
/// it back.
/// </summary>
[Serializable]
public class PlayerData {

	public double currentExp;
	public long currentLevel;

	public double gold;
	public double totalGoldEarned;
	public double totalEnemiesKilled;
	public long maxBattleStage;

	public Status health;
	public Status energy;

	public List<Weapon> weaponInventory;
	public List<Armor> armorInventory;
	public List<Utility> utilityInventory;

	public SerializableDictionary<Potion, int> potionInventory;
	public SerializableDictionary<WeaponCrafter.Material, int> materialInventory;

	public int equippedWeapon;
	public int equippedArmor;
	public int equippedUtility;

	public List<Ore> oreList;
	public List<EnchantMaterial> enchantMaterialList;

	public string timeStamp;

	public bool autoAttack;

}//END OF PlayerData
