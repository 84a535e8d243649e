/*
 * Runs the whole game loop of a mining, forging, enchanting and battling game from one Unity
 * component. Start loads the saved PlayerData (primary file first, backup second), builds the ore
 * and enchant-material lookups, starts the Clock and the UI, then either re-equips the saved gear
 * or begins the tutorial. ClockTick advances every timed system by clock.resolution: regeneration,
 * ore and enchant cooldowns, the mining and anvil sliders, furnace heat, battle timers, enchant
 * tracing and sword sharpening. Most public entry points first check inTutorial and tutorialState,
 * so during the tutorial only the action for the current step goes through and it advances the
 * step. UpdatePlayerData copies the live fields into playerData for SaveManager.
 */
using System;
using System.Collections.Generic;
using SystemExtensions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Advertisements;
using WeaponCrafter;
using System.Linq;
using UnityEngine.Purchasing;
using Material = WeaponCrafter.Material;

/// <summary>
/// Holds all game state as fields. The inventories and base template lists are shared with the UI,
/// which is refreshed after every change made here.
/// </summary>
public class Master : MonoBehaviour
{
    /// <summary>
    /// ProgressTutorial steps through these values with ++, so declaration order is the tutorial
    /// order. Off is -1, which makes Initialize 0 and Welcome the first step shown. Inserting or
    /// reordering members changes the tutorial flow and the state names passed as strings to
    /// ProgressTutorialOnState.
    /// </summary>
    public enum TutorialState
    {
        Off = -1,
        Initialize,
        Welcome,
        MineMenu,
        Coal,
        CoalMiningGame,
        Tin,
        TinMiningGame,
        ForgeMenu,
        ShortswordClick,
        ForgeGameCraft,
        EquipmentInventory,
        ModifyToEnchant,
        ClickEnchant,
        SelectEnchant,
        EnchantGame,
        BattleMenu,
        ChooseStage,
        EnemyInfo,
        HitEnemy,
        UseEnchant,
        ToggleAutoAttack,
        NextStage,
        ExitBattle,
        ForgeMenuAfterBattle,
        ModifyToUpgrade,
        ClickUpgrade,
        ForgeGameUpgrade,
        CraftList,
        ClickArmor,
        ChainmailClick,
        ForgeGameArmor,
        ArmorExplain,
        UtilityMention,
        ShopMenu,
        HealthPotionBuyClick,
        ItemInventory,
        HealthPotionUseClick,
        MaterialIAP,
        TutorialEnd,
    }

    public UI ui;
    public Clock clock;

    public SaveManager save;
    public PlayerData playerData;

    /// <summary>
    /// Each Status keeps currentAmount, maxAmount and currentRegenTime. The regen timer counts
    /// seconds toward the next regeneration step.
    /// </summary>
    public Status health;
    public Status energy;
    public Status experience;

    public Weapon weaponSlot;
    public Armor armorSlot;
    public Utility pickAxeSlot;

    /// <summary>
    /// Seconds per melee swing, set by GetAttackSpeed as 0.5 plus 0.1 per unit of equipped weight.
    /// It is recomputed only when a weapon or armor is equipped or unequipped.
    /// </summary>
    private float currentAttackSpeed;
    /// <summary>
    /// Runs from 0 up to 1. AttackEnemy only hits at 1 or more, and a physical hit in DealDamage
    /// sets it back to 0.
    /// </summary>
    private float currentAttackCooldownProgress;

    public bool autoAttack;

    public List<Ore> oreList = new List<Ore>();
    /// <summary>
    /// Ores whose cooldown timer runs in ClockTick. An ore is listed here exactly while its
    /// coolingDown flag is true: FinishOreMine adds both, ClockTick clears both, and Initialize
    /// re-queues ores that a save left cooling.
    /// </summary>
    private List<Ore> oreCoolingDown = new List<Ore>();
    /// <summary>
    /// Filled in Initialize from oreList. Dictionary.Add throws if two ores share a name.
    /// </summary>
    private Dictionary<string, Ore> oreNameDictionary = new Dictionary<string, Ore>();
    public double gold;
    public double totalGoldEarned;
    public double totalEnemiesKilled;

    public long level = 1;
    /// <summary>
    /// Player level at which nextOreUnlock becomes available. It is -1, with nextOreUnlock null,
    /// once no ore has a higher level than the player.
    /// </summary>
    private int nextOreUnlockAtLevel;
    private Ore nextOreUnlock;

    private bool forgeInUse;
    private bool holdingForge;
    private bool hittingAnvil;
    private bool movingAnvilSliderLeft;
    private bool upgradingEquipment;

    /// <summary>
    /// Furnace heat from 0 to 1. Heat is gained while the forge is held and lost slowly otherwise,
    /// and each anvil hit's progress depends on it.
    /// </summary>
    public float currentForgeTemp = 0f;
    /// <summary>
    /// Forging progress from 0 to 1. ClickAnvil adds to it, and reaching 1 calls CompleteForge.
    /// </summary>
    public float currentForgeCompletion = 0f;
    /// <summary>
    /// Sum of the absolute anvil slider values at each hit, where 0 is a perfect hit. Divided by
    /// numberOfSwings, it gives the quality of the forged item.
    /// </summary>
    private float totalOfSwings;
    private int numberOfSwings;

    /// <summary>
    /// Between StartForge and CompleteForge at most one of these three is set, and it tells
    /// CompleteForge which kind of item to create or upgrade. CompleteForge clears all three.
    /// </summary>
    private Weapon currentlyForgingWeapon;
    private Armor currentlyForgingArmor;
    private Utility currentlyForgingUtility;

    public bool enemyAttacking;
    public bool inBattle;
    private bool enemyDying;

    public long currentBattleStage = 1;
    public long maxBattleStage = 1;

    public Enemy currentEnemy;
    private float expMultiplier = 2.2f;
    private float baseExpCoefficient = 10f;

    public RectTransform enchantRect;
    public UILine enchantLine;
    public UILine userLine;
    /// <summary>
    /// Vertices of the target squiggle, in enchantRect local space. ShowNewSquiggle creates them
    /// and DetermineTracingAccuracy measures the player's stroke against them.
    /// </summary>
    private Vector2[] currentEnchantLinePoints;
    private Vector2 lastMousePos;
    /// <summary>
    /// While true, ClockTick records the pointer as a trace. It turns false when the button is
    /// released with at least one point recorded.
    /// </summary>
    private bool tracingReady;
    /// <summary>
    /// Sum of the grades of the five traces of one enchant. Each grade is 0 to 5, so the total is
    /// at most 25. GetFinalEnchant treats 18 or more as full accuracy, and SkipTutorial sets it to
    /// 18 directly.
    /// </summary>
    private int currentEnchantTotal;
    private int currentEnchantProgress;
    public GameObject starTrail;

    private Equipment currentlyEnchantingEquipment;
    private Enchant currentEnchant;
    /// <summary>
    /// Index into weaponSlot.enchants of the last cast enchant. DealDamage uses it for non-physical
    /// hits to restart that enchant's cooldown.
    /// </summary>
    private int lastEnchantUsed;
    public List<Potion> basePotionList = new List<Potion>();
    public List<Material> baseMaterialList = new List<Material>();
    public List<InAppPurchase> baseIAPList = new List<InAppPurchase>();

    /// <summary>
    /// Potion counts keyed by Potion objects. An entry is removed when its count reaches 0, so a
    /// key present here means at least one is owned.
    /// </summary>
    public SerializableDictionary<Potion, int> potionInventory = new SerializableDictionary<Potion, int>();
    public SerializableDictionary<Material, int> materialInventory = new SerializableDictionary<Material, int>();

    public List<Weapon> baseWeaponList = new List<Weapon>();

    public List<Armor> baseArmorList = new List<Armor>();

    public List<Utility> baseUtilityList = new List<Utility>();

    public List<Weapon> weaponInventory = new List<Weapon>();
    public List<Armor> armorInventory = new List<Armor>();
    public List<Utility> utilityInventory = new List<Utility>();

    public List<Enemy> baseEnemyList = new List<Enemy>();

    public List<Enchant> baseEnchantList = new List<Enchant>();

    public List<EnchantMaterial> enchantMaterialList = new List<EnchantMaterial>();
    private Dictionary<string, EnchantMaterial> enchantMaterialNameDictionary = new Dictionary<string, EnchantMaterial>();

    /// <summary>
    /// Mining slider position from -1 to 1. A hit scores 1 minus its absolute value, so 0 is best.
    /// </summary>
    public float currentOreGameSliderValue;
    /// <summary>
    /// Random value in [0, 2) picked for each mining target. It sets the slider speed to 1.5 + 2 ×
    /// factor units per second, which is 1.5 to 5.5.
    /// </summary>
    private float currentOreGameSliderRandomFactor;
    private bool movingOreGameSliderLeft;
    private bool miningOre;
    /// <summary>
    /// Number of targets hit so far. Mining ends at 5, see ProgressOreMineGame.
    /// </summary>
    private int currentOreGameProgress;
    private float currentOreGameTotal;
    /// <summary>
    /// Set on the tick the button goes down and cleared when it is released, so holding the button
    /// counts as a single click.
    /// </summary>
    private bool clickedOnce;
    private Ore currentOre;
    public ParticleSystem rockBits;
    public UnityEngine.Material rockBitsMat;

    /// <summary>
    /// Anvil slider position from -1 to 1, moving like the mining slider. Its absolute value at the
    /// moment of the hit is the miss distance.
    /// </summary>
    public float currentAnvilSliderValue = -1f;
    private float currentAnvilSliderRandomFactor = 1f;

    /// <summary>
    /// Seconds since the last autosave. ClockTick saves once it reaches 5, and manual saves set it
    /// to 0.
    /// </summary>
    private float timeSinceLastSave;

    /// <summary>
    /// True only when LoadPlayerData got through its try block. Start uses it to choose between the
    /// backup load, LateLoad and the tutorial.
    /// </summary>
    private bool gameLoaded;

    /// <summary>
    /// Seconds per regeneration step. Out of battle one health step restores 10% of max health; one
    /// energy step in ClockTick restores 1 energy.
    /// </summary>
    public float hpRegenTime = 18f;
    public float enRegenTime = 18f;

    /// <summary>
    /// Distance the pointer moved over the sword while pressed, in screen-size fractions (one full
    /// screen width is 1). EndSharpening turns it into the sharpening bonus.
    /// </summary>
    private float totalDistanceSharpening = 0f;
    /// <summary>
    /// Previous pointer sample in screen fractions. Zero means there is no sample yet, so the first
    /// tick adds no distance.
    /// </summary>
    private Vector2 lastPosSharpening = Vector2.zero;

    public ParticleSystem sparks;
    public RectTransform swordRect;
    private bool sharpeningSword;
    private bool startedSharpening;
    private float maxSharpTime;
    private float sharpenTimer;
    public Weapon currentlySharpeningWeapon;
    public Utility currentWeaponSharpener;
    /// <summary>
    /// (stage / maxBattleStage)², set in StartBattle. It scales gold, experience and drop chances,
    /// so older stages give less. For example stage 3 with max 6 gives 0.25.
    /// </summary>
    private float currentBattleLootModifier;
    /// <summary>
    /// Kills on the current stage. At 9 the next enemy is built one stage higher, and at 10 a new
    /// stage is unlocked if this was the highest one.
    /// </summary>
    private int currentBattleStageProgress;

    /// <summary>
    /// Makes auto attack cast every ready enchant once per enemy. StartBattle resets it for each
    /// new enemy.
    /// </summary>
    private bool firedFirstEnchants;

    public bool inTutorial;
    /// <summary>
    /// Remembers which bar a rewarded ad should refill, because HandleShowResult runs later as a
    /// callback.
    /// </summary>
    private bool adForHP;
    public TutorialState tutorialState;

    /// <summary>
    /// Set when the app pauses. On resume the time away is measured from it.
    /// </summary>
    private DateTime pausedTimeStamp = DateTime.UtcNow;

    /// <summary>
    /// Points of the player's current stroke in enchantRect local space, added only when at least
    /// 30 units from the previous point.
    /// </summary>
    List<Vector2> userTracePoints = new List<Vector2>();
    /// <summary>
    /// Enchants whose cooldown timer is counting up. ClockTick removes each one once timeSinceLast
    /// reaches its cooldown.
    /// </summary>
    List<Enchant> enchantsCoolingDown = new List<Enchant>();

    void Start()
    {
        // A load is only tried when save data exists. On a fresh install gameLoaded stays false
        // and the tutorial starts.
        if (save.DataExists())
        {
            LoadPlayerData(false);

            print("Loaded from primary");

            // gameLoaded is still false only if the primary load threw, so the backup is tried
            // then.
            if (!gameLoaded)
            {
                LoadPlayerData(true);
                print("Loaded from backup");
            }
        }

        // Runs after loading so that ores restored as cooling down are put into oreCoolingDown.
        Initialize();
        // Uses the loaded level to find the next ore unlock and the experience needed.
        LateInitialize();

        clock.StartClock();

        // UI is initialized after the game state is set, so it can build its lists from the loaded
        // inventories.
        ui.Initialize();

        if (gameLoaded)
        {
            // Re-equips by the saved indices. It must run after the inventories are loaded and the
            // UI exists, because the Equip methods refresh UI entries.
            LateLoad();
        }
        else
        {
            StartTutorial();
        }
    }

    #region Initialization Methods

    /// <summary>
    /// Builds the name lookups and gives each ore its list index, which the yield formulas use. It
    /// also resets cooldown lengths to baseTime; an equipped pickaxe shortens them again when
    /// LateLoad equips it.
    /// </summary>
    private void Initialize()
    {
        for (int i = 0; i < oreList.Count; i++)
        {
            oreNameDictionary.Add(oreList[i].name, oreList[i]);

            oreList[i].currentTime = oreList[i].baseTime;
            oreList[i].index = i;

            if (oreList[i].coolingDown)
            {
                oreCoolingDown.Add(oreList[i]);
            }
        }

        for (int i = 0; i < enchantMaterialList.Count; i++)
        {
            enchantMaterialNameDictionary.Add(enchantMaterialList[i].name, enchantMaterialList[i]);
        }
    }

    /// <summary>
    /// Must run after the level is known: the next ore unlock and the experience needed both depend
    /// on it.
    /// </summary>
    private void LateInitialize()
    {
        FindNextOreUnlock();

        experience.maxAmount = GetExpReqForLevel();
    }

    /// <summary>
    /// The saved indices are positions in the loaded inventory lists, and -1 means the slot was
    /// empty. An index outside its list would throw here, outside the try in LoadPlayerData.
    /// </summary>
    private void LateLoad()
    {
        if (playerData.equippedWeapon != -1)
        {
            EquipWeapon(weaponInventory[playerData.equippedWeapon]);
        }

        if (playerData.equippedArmor != -1)
        {
            EquipArmor(armorInventory[playerData.equippedArmor]);
        }

        if (playerData.equippedUtility != -1)
        {
            EquipUtility(utilityInventory[playerData.equippedUtility]);
        }
    }
    
    /// <summary>
    /// Sets the state to Initialize and calls ProgressTutorial right away, so the first step the
    /// player sees is Welcome. All normal buttons are disabled until a step enables its own.
    /// </summary>
    void StartTutorial()
    {
        inTutorial = true;

        tutorialState = TutorialState.Initialize;

        ui.tutorialGroup.gameObject.SetActive(true);
        ui.ChangeTutorialPanelAlpha(0.6f);
        ui.tutorialGroup.blocksRaycasts = true;
        ui.ToggleButtonsEnabled(false);
        ui.DisableAllTutorialButtons("NONE");

        ui.InitializeTutorialObjects();

        ProgressTutorial();
    }

    /// <summary>
    /// Advances exactly one state and tells the UI. Then, for some states, it switches the overlay.
    /// Menu steps use alpha 0.6 with raycasts blocked and a key passed to
    /// DisableAllTutorialButtons. In-game steps use alpha 0 with raycasts passing through, so the
    /// player can use the mine, forge or battle screen. States without a case keep the previous
    /// overlay settings.
    /// </summary>
    public void ProgressTutorial()
    {
        tutorialState++;
        ui.SwitchTutorialState(tutorialState);

        switch (tutorialState)
        {
            case TutorialState.MineMenu:
                ui.DisableAllTutorialButtons("M");
                break;
            case TutorialState.Coal:
                ui.ChangeTutorialPanelAlpha(0);
                ui.DisableAllTutorialButtons("NONE");
                ui.ToggleButtonsEnabled(false);
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.ForgeMenu:
                ui.ChangeTutorialPanelAlpha(0.6f);
                ui.tutorialGroup.blocksRaycasts = true;
                ui.DisableAllTutorialButtons("F");
                break;
            case TutorialState.ShortswordClick:
                ui.ChangeTutorialPanelAlpha(0);
                ui.DisableAllTutorialButtons("NONE");
                ui.ToggleButtonsEnabled(false);
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.EquipmentInventory:
                GiveTutorialEnchantMaterials();
                ui.DisableAllTutorialButtons("FI");
                break;
            case TutorialState.BattleMenu:
                ui.ChangeTutorialPanelAlpha(0.6f);
                ui.tutorialGroup.blocksRaycasts = true;
                ui.DisableAllTutorialButtons("B");
                break;
            case TutorialState.ChooseStage:
                ui.ChangeTutorialPanelAlpha(0);
                ui.DisableAllTutorialButtons("NONE");
                ui.ToggleButtonsEnabled(false);
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.EnemyInfo:
                ui.tutorialGroup.blocksRaycasts = true;
                break;
            case TutorialState.HitEnemy:
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.ForgeMenuAfterBattle:
                ui.ChangeTutorialPanelAlpha(0.6f);
                ui.tutorialGroup.blocksRaycasts = true;
                ui.DisableAllTutorialButtons("F");
                break;
            case TutorialState.ModifyToUpgrade:
                ui.ChangeTutorialPanelAlpha(0);
                ui.DisableAllTutorialButtons("NONE");
                ui.ToggleButtonsEnabled(false);
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.ClickArmor:
                ui.ToggleButtonsEnabled(false);
                break;
            case TutorialState.ArmorExplain:
                ui.tutorialGroup.blocksRaycasts = true;
                break;
            case TutorialState.ShopMenu:
                ui.ChangeTutorialPanelAlpha(0.6f);
                ui.tutorialGroup.blocksRaycasts = true;
                ui.DisableAllTutorialButtons("S");
                break;
            case TutorialState.HealthPotionBuyClick:
                ui.ChangeTutorialPanelAlpha(0);
                ui.DisableAllTutorialButtons("NONE");
                ui.ToggleButtonsEnabled(false);
                ui.tutorialGroup.blocksRaycasts = false;
                break;
            case TutorialState.ItemInventory:
                ui.ToggleItemInventoryInteract(true);
                ui.DisableAllTutorialButtons("SI");
                break;
            case TutorialState.HealthPotionUseClick:
                ui.ToggleButtonsEnabled(false);
                break;
            case TutorialState.MaterialIAP:
                ui.tutorialGroup.blocksRaycasts = true;
                break;
            case TutorialState.TutorialEnd:
                ui.ChangeTutorialPanelAlpha(0.6f);
                break;
        }
    }

    /// <summary>
    /// Parses the state name and advances only if it matches the current step, so a UI callback for
    /// a step that already passed does nothing. Enum.Parse throws for a name that is not a
    /// TutorialState member; it runs only while inTutorial is true.
    /// </summary>
    public void ProgressTutorialOnState(string state)
    {
        if (inTutorial && tutorialState == (TutorialState)System.Enum.Parse(typeof(TutorialState), state))
        {
            ProgressTutorial();
        }
    }

    /// <summary>
    /// Gives 2 of every enchant material. It is called at the EquipmentInventory step and when the
    /// tutorial is skipped.
    /// </summary>
    private void GiveTutorialEnchantMaterials()
    {
        for (int i = 0; i < enchantMaterialList.Count; i++)
        {
            if (i == enchantMaterialList.Count - 2 || i == enchantMaterialList.Count - 1)
            {
                AddEnchantMaterial(enchantMaterialList[i], 2);
            }
            else
            {
                AddEnchantMaterial(enchantMaterialList[i], 2);
            }
        }
    }

    /// <summary>
    /// Ends the tutorial right away and gives the gear the tutorial would have produced: a chain
    /// mail and a short sword at craft level 1 with quality 1, both raised to level 6, the sword
    /// carrying a Fire Storm enchant. It also gives the tutorial enchant materials.
    /// </summary>
    public void SkipTutorial()
    {
        tutorialState = TutorialState.Off;
        inTutorial = false;

        ui.tutorialGroup.gameObject.SetActive(false);
        ui.ToggleButtonsEnabled(true);

        // Create a level 1 craftlevel 1 chainmail
        Armor a = new Armor(GetBaseArmorByName("Chain Mail"));
        // Craft level must be set before ModifyEquipmentQuality, which scales base defense by
        // craft level.
        a.craftLevel = 1;

        ModifyEquipmentQuality(a, 1, 0.6f);

        // Starting from level L this runs 6 − L times, each time adding 10% of base defense, the
        // same step as an armor upgrade with a rank of 1.
        for (int i = (int)a.level; i < 6; i++)
        {
            a.level += 1;
            a.defense += a.baseDefense * 0.1f;
        }

        AddToInventory(a);

        // Create a level 1 craftlevel 1 sword
        Weapon w = new Weapon(GetBaseWeaponByName("Short Sword"));
        w.craftLevel = 1;

        // Quality percent 0.6 gives the "Good" prefix from GetQualityName.
        ModifyEquipmentQuality(w, 1, 0.6f);

        currentEnchant = GetBaseEnchantByName("Fire Storm");
        // GetFinalEnchant divides this total by 18, so 18 gives full accuracy now that inTutorial
        // is already false.
        currentEnchantTotal = 18;

        w.enchants.Add(GetFinalEnchant(w));

        for (int i = (int)w.level; i < 6; i++)
        {
            w.level += 1;
            w.power += w.basePower * 0.15f;
            // Each added weapon level also raises every enchant by 15% of its base power, as in a
            // forge upgrade.
            LevelUpEnchantsByOne(w, 1);
        }

        AddToInventory(w);
        // Resets the enchant fields so that no enchanting session seems to be open.
        currentEnchantTotal = 0;
        currentEnchant = null;

        GiveTutorialEnchantMaterials();
    }

    /// <summary>
    /// Picks the first ore in list order whose unlock level is above the player's level. For
    /// example, at level 3 with ore levels 1, 1, 5, 9 it picks the third ore with unlock level 5.
    /// LevelUp calls it again once that level is reached.
    /// </summary>
    void FindNextOreUnlock()
    {
        for (int i = 0; i < oreList.Count; i++)
        {
            if (oreList[i].level > level)
            {
                nextOreUnlockAtLevel = oreList[i].level;
                nextOreUnlock = oreList[i];
                return;
            }
        }

        nextOreUnlock = null;
        nextOreUnlockAtLevel = -1;
    }

    /// <summary>
    /// Dictionary lookup. An unknown name throws KeyNotFoundException, unlike the linear Get…ByName
    /// searches below, which return null.
    /// </summary>
    public Ore GetOreByName(string name)
    {
        return oreNameDictionary[name];
    }

    /// <summary>
    /// Same as GetOreByName: an unknown name throws. EnemyDead and the enchant material checks rely
    /// on these names being present.
    /// </summary>
    public EnchantMaterial GetEnchantMaterialByName(string name)
    {
        return enchantMaterialNameDictionary[name];
    }

    /// <summary>
    /// Linear search of the templates. Returns the first enchant with this exact name, or null.
    /// LoadPlayerData uses it to restore fields that are not saved.
    /// </summary>
    public Enchant GetBaseEnchantByName(string name)
    {
        Enchant e = null;

        for (int i = 0; i < baseEnchantList.Count; i++)
        {
            if (baseEnchantList[i].name == name)
            {
                e = baseEnchantList[i];
                break;
            }
        }

        return e;
    }

    /// <summary>
    /// Returns the template itself, not a copy. Callers that need a new item wrap it in the Weapon
    /// copy constructor.
    /// </summary>
    public Weapon GetBaseWeaponByName(string name)
    {
        Weapon w = null;

        for (int i = 0; i < baseWeaponList.Count; i++)
        {
            if (baseWeaponList[i].name == name)
            {
                w = baseWeaponList[i];
                break;
            }
        }

        return w;
    }

    /// <summary>
    /// Returns the first armor template with this exact name, or null.
    /// </summary>
    public Armor GetBaseArmorByName(string name)
    {
        Armor a = null;

        for (int i = 0; i < baseArmorList.Count; i++)
        {
            if (baseArmorList[i].name == name)
            {
                a = baseArmorList[i];
                break;
            }
        }

        return a;
    }

    /// <summary>
    /// Returns the first utility template with this exact name, or null.
    /// </summary>
    public Utility GetBaseUtilityByName(string name)
    {
        Utility u = null;

        for (int i = 0; i < baseUtilityList.Count; i++)
        {
            if (baseUtilityList[i].name == name)
            {
                u = baseUtilityList[i];
                break;
            }
        }

        return u;
    }

    /// <summary>
    /// Returns the first potion template with this exact name, or null.
    /// </summary>
    public Potion GetPotionByName(string name)
    {
        Potion p = null;

        for (int i = 0; i < basePotionList.Count; i++)
        {
            if(basePotionList[i].name == name)
            {
                p = basePotionList[i];
                break;
            }
        }

        return p;
    }

    /// <summary>
    /// Returns the first material template with this exact name, or null.
    /// </summary>
    public Material GetMaterialByName(string name)
    {
        Material m = null;

        for (int i = 0; i < baseMaterialList.Count; i++)
        {
            if (baseMaterialList[i].name == name)
            {
                m = baseMaterialList[i];
                break;
            }
        }

        return m;
    }

    #endregion

    #region Mining

    /// <summary>
    /// Starts the five-target mining minigame for an ore. In the tutorial only Coal is accepted at
    /// the Coal step and only Tin at the Tin step; every other tutorial state ignores the click.
    /// </summary>
    public void MineOre(Ore ore)
    {
        if (inTutorial)
        {
            if (tutorialState == TutorialState.Coal || tutorialState == TutorialState.Tin)
            { 
                if (tutorialState == TutorialState.Coal)
                {
                    if (ore.name == "Coal")
                    {
                        ProgressTutorial();
                    }
                    else
                    {
                        return;
                    }
                }
                if (tutorialState == TutorialState.Tin)
                {
                    if (ore.name == "Tin")
                    {
                        ProgressTutorial();
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                return;
            }
        }

        // Because of the short-circuit, energy is spent only when the ore is off cooldown.
        // AddEnergy refuses, and changes nothing, when the cost exceeds current energy.
        if (!ore.coolingDown && AddEnergy(-ore.energyCost))
        {
            currentOreGameProgress = 0;
            currentOreGameTotal = 0f;
            currentOre = ore;
            // Gives the rock particle material the ore's thumbnail texture, so the debris shown on
            // hits matches the ore.
            rockBitsMat.mainTexture = ore.thumbnailImage.texture;

            StartOreMineGame();
        }
    }

    /// <summary>
    /// Sets the progress counter to -1 first, because ProgressOreMineGame adds 1 when it places the
    /// first target. The first placement therefore leaves it at 0, not 1.
    /// </summary>
    void StartOreMineGame()
    {
        ui.ShowOreGame(currentOre);

        ui.ToggleButtonsEnabled(false);
        miningOre = true;
        currentOreGameProgress--;
        ProgressOreMineGame();
    }

    /// <summary>
    /// Places the next target and randomizes the slider's start, direction and speed. Progress then
    /// counts the hits: it is 0 after setup, and the fifth hit makes it 5 and ends the game.
    /// </summary>
    void ProgressOreMineGame()
    {
        currentOreGameSliderRandomFactor = UnityEngine.Random.value + UnityEngine.Random.value;
        // Random.Range(-a, b) with a and b in [0, 1] gives a start position between -1 and 1.
        currentOreGameSliderValue = UnityEngine.Random.Range(-UnityEngine.Random.value, UnityEngine.Random.value);
        movingOreGameSliderLeft = UnityEngine.Random.value < 0.5f;

        ui.MoveOreGameCircle(ui.GetRandomPointOnRectTransform(ui.oreGameMine.rectTransform, 64));
        ui.UpdateOreGameSlider();

        currentOreGameProgress++;

        if (currentOreGameProgress >= 5)
        {
            FinishOreMine();
        }
    }

    /// <summary>
    /// Puts the ore on cooldown and adds the yield. The yield uses the pickaxe formula when one is
    /// equipped and the base formula otherwise, and the hit quality does not change it.
    /// </summary>
    void FinishOreMine()
    {
        oreCoolingDown.Add(currentOre);
        currentOre.coolingDown = true;

        long amountGathered = 0;
        if (HasPickaxe())
        {
            amountGathered = (long)GetOreGatheredWithPickaxe(currentOre.index, pickAxeSlot.craftLevel, pickAxeSlot.level, pickAxeSlot.qualityMultiplier);
        }
        else
        {
            amountGathered = (long)GetOreGathered(currentOre.index);
        }

        AddOre(currentOre, amountGathered);

        ui.RemoveOreGameHit();
        ui.ShowMinePanel();

        miningOre = false;

        if (!inTutorial)
        {
            ui.ToggleButtonsEnabled(true);
        }
        else
        {
            if(tutorialState == TutorialState.CoalMiningGame)
            {
                // The tutorial fixes the total gained from this run at 110 coal, whatever the
                // yield was. extra can be negative, and AddOre then subtracts it.
                long extra = 110 - amountGathered;
                AddOre(currentOre, extra);

                ProgressTutorial();
            }
            else
            {
                // Every other tutorial mining run, the Tin step, totals 73 ore in the same way.
                long extra = 73 - amountGathered;
                AddOre(currentOre, extra);

                ProgressTutorial();
            }
        }
    }

    #endregion

    #region Balance Methods and Helpers

    /// <summary>
    /// Ore needed to craft or upgrade. It is 12 × craftLevel × a factor that rises from 2 toward 6
    /// as craft level grows, times 5% more per item level, rounded down. For example craftLevel 1,
    /// level 0 gives floor(12 × 2.0203) = 24, and level 1 gives floor(24.24 × 1.05) = 25.
    /// </summary>
    public double GetOreReqForEquipment(long craftLevel, long level)
    {
        double f = 12 * craftLevel * (2 + 4 * (1 - Math.Pow(2, -(craftLevel / 136.518771331058D)))) * (1 + level * 0.05);
        return Math.Floor(f);
    }

    /// <summary>
    /// floor(level × (12 − 0.5 × oreIndex)), so later ores give fewer units. For example level 3
    /// and ore index 2 give 33.
    /// </summary>
    double GetOreGathered(int oreIndex)
    {
        return Math.Floor(level * (12 - oreIndex * 0.5));
    }

    double GetOreGatheredWithPickaxe(int oreIndex, long pickCLvl, long pickLvl, float quality)
    {
        // pickCLvl / level divides two longs, so it is whole-number division. For example player
        // level 3, pick craft level 5, pick level 2, quality 1 and ore 0 give (3 + 0.2 × 1 × 3) ×
        // 12 × (1 + 3/33) = 47.1, floored to 47.
        return Math.Floor((level + (0.2d * (pickCLvl / level) * level)) * (12 - oreIndex * 0.5) * (1 + ((pickLvl + 1) / 33d)) * quality);
    }

    /// <summary>
    /// Compares both formulas on the first ore. With the numbers above the base is 36, so the
    /// result is (47 − 36) / 36 × 100 ≈ 30.6%.
    /// </summary>
    public double GetExtraOrePercentFromPickAxe(long pickCLvl, long pickLvl, float quality)
    {
        double baseAmount = GetOreGathered(0);
        double extraAmount = GetOreGatheredWithPickaxe(0, pickCLvl, pickLvl, quality);

        return ((extraAmount - baseAmount) / baseAmount) * 100;
    }

    #endregion

    #region Main Loop

    public void ClockTick()
    {
        // The timer keeps running during the tutorial, but saving is skipped there, so no tutorial
        // progress is saved.
        timeSinceLastSave += clock.resolution;
        if (timeSinceLastSave >= 5)
        {
            timeSinceLastSave = 0;

            if (!inTutorial)
            {
                SavePlayerData();
            }
        }

        // Energy Regen
        if (energy.currentAmount < energy.maxAmount)
        {
            // Only runs below max energy. Each enRegenTime seconds adds 1 energy through
            // AddEnergy, which clamps at max and updates the UI.
            energy.currentRegenTime += clock.resolution;
            ui.UpdateEnergy();

            if (energy.currentRegenTime >= enRegenTime)
            {
                energy.currentRegenTime = 0;
                AddEnergy(1);
            }
        }

        // Ore CDs
        if (oreCoolingDown.Count > 0)
        {
            // i-- after RemoveAt keeps the loop from skipping the element that moves into the
            // freed slot. currentTime can be shorter than baseTime when a pickaxe is equipped.
            for (int i = 0; i < oreCoolingDown.Count; i++)
            {
                Ore ore = oreCoolingDown[i];
                ore.currentProgress += clock.resolution;

                if (ore.currentProgress >= ore.currentTime)
                {
                    ore.currentProgress = 0;
                    oreCoolingDown.RemoveAt(i);
                    i--;
                    
                    ore.coolingDown = false;
                }

                ui.UpdateSpecificOre(ore);
            }
        }

        // Ore Mining Game
        if (miningOre)
        {
            // A press counts once, see clickedOnce. A press outside the target still uses up the
            // click but does not advance the game.
            if (!clickedOnce)
            {
                if (Input.GetMouseButton(0))
                {
                    if (ui.LocalRectContainsScreenPoint(Input.mousePosition, ui.oreGameCircle))
                    {
                        rockBits.gameObject.transform.position = Camera.main.ScreenToWorldPoint(Input.mousePosition) + Vector3.forward * 5f;
                        rockBits.Play();

                        // Adds the hit quality. A slider at 0.25 adds 0.75, a slider at an end
                        // adds 0.
                        currentOreGameTotal += 1 - Mathf.Abs(currentOreGameSliderValue);
                        ui.PlaceOreGameHitMarker();
                        ProgressOreMineGame();
                    }

                    clickedOnce = true;
                }
            }
            else
            {
                if (!Input.GetMouseButton(0))
                {
                    clickedOnce = false;
                }
            }

            if (movingOreGameSliderLeft)
            {
                // The slider bounces between -1 and 1. For example a factor of 1 and a resolution
                // of 0.1 s move it 0.35 per tick.
                currentOreGameSliderValue -= (1.5f + 2 * currentOreGameSliderRandomFactor) * clock.resolution;

                if (currentOreGameSliderValue <= -1)
                {
                    currentOreGameSliderValue = -1;
                    movingOreGameSliderLeft = false;
                }
            }
            else
            {
                currentOreGameSliderValue += (1.5f + 2 * currentOreGameSliderRandomFactor) * clock.resolution;

                if (currentOreGameSliderValue >= 1)
                {
                    currentOreGameSliderValue = 1;
                    movingOreGameSliderLeft = true;
                }
            }

            ui.UpdateOreGameSlider();
        }

        // Forging
        if (forgeInUse)
        {
            // Anvil Game
            if (hittingAnvil)
            {
                if (movingAnvilSliderLeft)
                {
                    // Same bouncing movement as the mining slider, using the anvil's own random
                    // factor chosen in ClickAnvil.
                    currentAnvilSliderValue -= (1.5f + 2 * currentAnvilSliderRandomFactor) * clock.resolution;

                    if (currentAnvilSliderValue <= -1)
                    {
                        currentAnvilSliderValue = -1;
                        movingAnvilSliderLeft = false;
                    }
                }
                else
                {
                    currentAnvilSliderValue += (1.5f + 2 * currentAnvilSliderRandomFactor) * clock.resolution;

                    if (currentAnvilSliderValue >= 1)
                    {
                        currentAnvilSliderValue = 1;
                        movingAnvilSliderLeft = true;
                    }
                }

                ui.UpdateAnvilSlider();
            }
            
            // Furnace Bars
            if (!holdingForge)
            {
                // Heat falls 0.05 per second when not held and rises 0.3 per second while held, so
                // reaching full heat from 0 takes about 3.3 s. The clamp to 0 or 1 is applied on
                // the tick after the limit is crossed.
                if (currentForgeTemp > 0)
                {
                    currentForgeTemp -= 0.05f * clock.resolution;
                }
                else
                {
                    currentForgeTemp = 0;
                }
            }
            else
            {
                if (currentForgeTemp < 1)
                {
                    currentForgeTemp += 0.3f * clock.resolution;
                }
                else
                {
                    currentForgeTemp = 1;
                }
            }

            ui.UpdateForgeBars();
        }

        // Enchant cooldowns
        if(enchantsCoolingDown.Count > 0)
        {
            // timeSinceLast counts up to cooldown. An enchant stays listed until the tick on which
            // it is found at or past the cooldown.
            for(int i = 0; i < enchantsCoolingDown.Count; i++)
            {
                Enchant enchant = enchantsCoolingDown[i];

                if (enchant.timeSinceLast < enchant.cooldown)
                {
                    enchant.timeSinceLast += clock.resolution;
                    ui.UpdateEnchantCDFill(enchant);
                }
                else
                {
                    // Clamped so that the UI fill and the ready check (timeSinceLast ≥ cooldown)
                    // see an exact full value.
                    enchant.timeSinceLast = enchant.cooldown;
                    // When a cooldown finishes the enchant leaves the list, and with auto attack
                    // on during battle it is recast at once if its weapon is still equipped.
                    enchantsCoolingDown.RemoveAt(i);
                    // Index correction for the removal, as in the ore cooldown loop.
                    i--;

                    if(inBattle && autoAttack && weaponSlot.enchants.Contains(enchant))
                    {
                        UseEnchant(weaponSlot.enchants.IndexOf(enchant));
                    }

                    ui.UpdateEnchantCDFill(enchant);
                }
            }
        }

        // Battle
        if (inBattle)
        {
            // Once the enemy is dying neither side acts until EnemyDead starts the next fight.
            if (!enemyDying)
            {
                // Take damage
                if (!inTutorial) 
                {
                    // Enemy attacks only run outside the tutorial, where the tutorial triggers
                    // ui.EnemyAttack itself. The attack is started here on the UI and is not
                    // applied to health in this method.
                    currentEnemy.timeSinceLastAttack += clock.resolution;

                    if (currentEnemy.timeSinceLastAttack >= currentEnemy.speed)
                    {
                        ui.EnemyAttack();
                        currentEnemy.timeSinceLastAttack = 0;
                    }
                }

                // Deal damage
                if (autoAttack)
                {
                    // Auto attack swings as soon as the weapon cooldown is full. Enchants are cast
                    // once per enemy here; later casts come from the cooldown loop above when each
                    // enchant becomes ready.
                    if(currentAttackCooldownProgress >= 1)
                    {
                        AttackEnemy();
                    }
                    
                    if (!firedFirstEnchants)
                    {
                        // The pass is skipped when as many enchants are cooling down as the weapon
                        // has. firedFirstEnchants is still set either way.
                        if(enchantsCoolingDown.Count < weaponSlot.enchants.Count)
                        {
                            for(int i = 0; i < weaponSlot.enchants.Count; i++)
                            {
                                Enchant e = weaponSlot.enchants[i];
                                if (e.timeSinceLast >= e.cooldown)
                                {
                                    UseEnchant(i);
                                }
                            }
                        }

                        firedFirstEnchants = true;
                    }
                }
            }
        }
        else if (!inTutorial && health.currentAmount < health.maxAmount)
        {
            // Out of battle and outside the tutorial, each hpRegenTime seconds heals 10% of max
            // health. AddHP with potion false then sets the regen timer from the remaining gap, so
            // the timer is not simply reset.
            health.currentRegenTime += clock.resolution;
            ui.UpdateHP();

            if (health.currentRegenTime >= hpRegenTime)
            {
                double addedHealth = health.maxAmount * 0.1;

                AddHP(addedHealth, false);
            }
        }

        // Weapon CD Bar
        if(currentAttackCooldownProgress < 1f)
        {
            // The bar fills in currentAttackSpeed seconds. For example a speed of 1.0 s and a
            // resolution of 0.1 s fill it in 10 ticks.
            currentAttackCooldownProgress += clock.resolution / currentAttackSpeed;
            ui.UpdateWeaponCDBar(currentAttackCooldownProgress);
        }

        // Tracing Enchants
        if (tracingReady)
        {
            // While the button is held, the star trail follows the pointer and points are
            // recorded. Releasing with a non-empty stroke ends this trace, grades it and moves to
            // the next squiggle or finishes.
            if (Input.GetMouseButton(0))
            {
                starTrail.SetActive(true);

                // With no points yet, a sentinel at (-50, -50) makes the first sample count unless
                // it is within 30 units of that spot.
                lastMousePos = userTracePoints.Count > 0 ? userTracePoints[userTracePoints.Count - 1] : -Vector2.one * 50;
                Vector2 uiSpacePoint = Input.mousePosition;
                Vector3 worldPoint;


                RectTransformUtility.ScreenPointToWorldPointInRectangle(enchantRect, uiSpacePoint, Camera.main, out worldPoint);
                // Moves the trail 80 units toward the camera along z so it draws in front of the
                // panel.
                worldPoint += Vector3.back * 80;

                RectTransformUtility.ScreenPointToLocalPointInRectangle(enchantRect, uiSpacePoint, Camera.main, out uiSpacePoint);

                starTrail.transform.position = worldPoint;

                // A point is only recorded after 30 units of movement. This keeps the stroke's
                // vertex count and length comparable to the target squiggle's.
                if (Vector2.Distance(uiSpacePoint, lastMousePos) > 30)
                {
                    userTracePoints.Add(uiSpacePoint);
                    userLine.SetPoints(userTracePoints.ToArray());
                }
            }
            else if(userTracePoints.Count > 0)
            {
                tracingReady = false;

                starTrail.SetActive(false);

                // A lower accuracy value is better. TraceGrade maps it to 0–5 and the grade is
                // added to the enchant total.
                int grade = TraceGrade(DetermineTracingAccuracy());
                currentEnchantTotal += grade;

                ui.FadeMessage(GetNameOfEnchantGrade(grade), 0.05f);

                ProgressEnchant();
            }
        }

        if (sharpeningSword)
        {
            float lengthMoved = 0;
            // The position is divided by the screen size, so the distance measured does not depend
            // on resolution.
            Vector2 currentPos = new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
            if (lastPosSharpening != default(Vector2))
            {
                lengthMoved = Vector2.Distance(currentPos, lastPosSharpening);
            }
            lastPosSharpening = currentPos;

            // Distance counts only while pressed inside the sword's diagonal rect. Sparks play
            // when the pointer moved more than 0.01 of the screen since the last tick.
            if (Input.GetMouseButton(0))
            {
                startedSharpening = true;
                if (ui.LocalDiagonalRectContainsScreenPoint(Input.mousePosition, swordRect))
                {
                    totalDistanceSharpening += lengthMoved;
                    if (lengthMoved > 0.01f)
                    {
                        sparks.Play();
                    }
                    else if (sparks.isPlaying)
                    {
                        sparks.Stop();
                    }
                }
                else if (sparks.isPlaying)
                {
                    sparks.Stop();
                }
            }
            else if (sparks.isPlaying)
            {
                sparks.Stop();
            }

            sparks.transform.position = Camera.main.ScreenToWorldPoint(Input.mousePosition) - Vector3.back * 10f;

            // The 10-second countdown starts on the first press, not when sharpening opens. The
            // preview value matches the formula in EndSharpening before its division by 100.
            if (startedSharpening)
            {
                sharpenTimer += clock.resolution;
                ui.UpdateSharpText(maxSharpTime - sharpenTimer, (totalDistanceSharpening) * 0.1f * currentWeaponSharpener.effect);
            }

            if (sharpenTimer >= maxSharpTime)
            {
                EndSharpening();
            }
        }
    }

    /// <summary>
    /// Used to refuse ad refills while any minigame or battle is running.
    /// </summary>
    public bool IsBusy()
    {
        return inBattle || sharpeningSword || forgeInUse || miningOre || tracingReady;
    }

    #endregion

    #region Inventory

    /// <summary>
    /// A positive amount is always added. A zero or negative amount is applied only if the result
    /// stays at 0 or more; otherwise it returns false and nothing changes. For example owning 10
    /// and adding -12 fails, while adding -10 leaves 0.
    /// </summary>
    public bool AddOre(Ore ore, long amount)
    {
        if (amount > 0)
        {
            ore.amountOwned += amount;
        }
        else if (ore.amountOwned + amount >= 0)
        {
            ore.amountOwned += amount;
        }
        else
        {
            return false;
        }

        ui.UpdateSpecificOreInvEntry(ore);
        return true;
    }

    /// <summary>
    /// Same rule as AddOre: a removal that would go below zero is refused and reported as false.
    /// </summary>
    public bool AddEnchantMaterial(EnchantMaterial mat, long amount)
    {
        if (amount > 0)
        {
            mat.amountOwned += amount;
        }
        else if (mat.amountOwned + amount >= 0)
        {
            mat.amountOwned += amount;
        }
        else
        {
            return false;
        }

        ui.UpdateSpecificEnchantInventoryEntry(mat);
        return true;
    }

    /// <summary>
    /// Shop prices are multiples of one stage's gold reward at the player's level. At level 1 that
    /// reward is floor(1.35^18.5) = 257, so an item priced 2 costs 514 gold.
    /// </summary>
    public void BuyItem(Item item)
    {
        double stageGold = GetGoldRewardForStage(level);

        // At the tutorial purchase step the Large Health Potion is given free and the step
        // advances. Any other item goes on to the normal purchase.
        if (inTutorial && tutorialState == TutorialState.HealthPotionBuyClick)
        {
            if (item.name == "Large Health Potion")
            {
                AddToInventory(item, 1);
                ProgressTutorial();
                return;
            }
        }

        if (AddGold(-item.price * stageGold))
        {
            AddToInventory(item, 1);
        }
        else
        {
            ui.FadeMessage("Not enough gold.", 0.075f);
        }
    }

    /// <summary>
    /// Changes a stack count for potions or materials. A removal must not exceed the stock, a count
    /// reaching 0 removes the entry, and a new entry needs a positive amount. An amount of 0 is
    /// reported as a failure, and any other item type returns false.
    /// </summary>
    public bool AddToInventory(Item item, int amount)
    {
        if(item is Potion)
        {
            bool success = true;

            Potion p = item as Potion;
            if (potionInventory.ContainsKey(p))
            {
                int value = potionInventory[p];
                // Accepts a removal of up to the owned count, or any addition. For example owning
                // 2 and removing 2 leaves 0, which removes the key below.
                if ((amount < 0 && (value >= amount * -1)) || amount > 0)
                {
                    potionInventory[p] += amount;
                    ui.RefreshSpecificPotion(p);

                    if (potionInventory[p] <= 0)
                    {
                        potionInventory.Remove(p);

                        ui.RefreshPotions();
                    }
                }
                else
                {
                    success = false;
                }
            }
            else if (amount > 0)
            {
                potionInventory.Add(p, amount);

                ui.RefreshPotions();
            }
            else
            {
                success = false;
            }

            return success;
        }

        if(item is Material)
        {
            bool success = true;

            Material m = item as Material;
            if (materialInventory.ContainsKey(m))
            {
                int value = materialInventory[m];
                if ((amount < 0 && (value >= amount * -1)) || amount > 0)
                {
                    materialInventory[m] += amount;
                    ui.RefreshSpecificMaterial(m);

                    if (materialInventory[m] <= 0)
                    {
                        materialInventory.Remove(m);

                        ui.RefreshMaterials();
                    }
                }
                else
                {
                    success = false;
                }
            }
            else if (amount > 0)
            {
                materialInventory.Add(m, amount);

                ui.RefreshMaterials();
            }
            else
            {
                success = false;
            }

            return success;
        }

        return false;

    }

    /// <summary>
    /// Equipment is kept as individual objects in a list, not counted. Each craft adds a new entry,
    /// and the UI list for that type is rebuilt.
    /// </summary>
    public void AddToInventory(Equipment equipment)
    {
        if (equipment is Weapon)
        {
            weaponInventory.Add((Weapon)equipment);


            ui.RefreshWeapons();

            return;
        }

        if (equipment is Armor)
        {
            armorInventory.Add((Armor)equipment);


            ui.RefreshArmors();

            return;
        }

        if(equipment is Utility)
        {
            utilityInventory.Add((Utility)equipment);

            ui.RefreshUtilities();

            return;
        }
    }

    /// <summary>
    /// List.Remove takes out the first entry that matches and does nothing when there is none. The
    /// UI list for that type is rebuilt in both cases.
    /// </summary>
    public void RemoveFromInventory(Equipment equipment)
    {
        if (equipment is Weapon)
        {
            weaponInventory.Remove((Weapon)equipment);

            ui.RefreshWeapons();

            return;
        }

        if (equipment is Armor)
        {
            armorInventory.Remove((Armor)equipment);

            ui.RefreshArmors();

            return;
        }

        if(equipment is Utility)
        {
            utilityInventory.Remove((Utility)equipment);

            ui.RefreshUtilities();

            return;
        }
    }

    /// <summary>
    /// Effect amounts are percentages of the bar's max. For example a 50 health potion at 200 max
    /// health heals 100. In the tutorial potions can only be used at the HealthPotionUseClick step.
    /// </summary>
    public void UsePotion(Potion p)
    {
        if (inTutorial)
        {
            if (tutorialState == TutorialState.HealthPotionUseClick)
            {
                ProgressTutorial();
            } 
            else
            {
                return;
            }
        }


        if (p.type == Potion.Type.Health)
        {
            AddHP((p.effectAmount / 100f) * health.maxAmount, true);
        }
        else
        {
            AddEnergy((p.effectAmount / 100f) * energy.maxAmount);
        }

        // One potion is taken after the effect is applied.
        AddToInventory(p, -1);
    }

    /// <summary>
    /// Positive amounts heal, clamped at max. Negative amounts are damage and must leave health
    /// above 0; reaching 0 or below sets health to 0 and returns false, which TakeDamage treats as
    /// defeat. A potion heal leaves the regen timer alone; other changes set it from the remaining
    /// gap.
    /// </summary>
    public bool AddHP(double amount, bool potion)
    {
        if (amount > 0)
        {
            health.currentAmount += amount;
            if (health.currentAmount > health.maxAmount)
            {
                health.currentAmount = health.maxAmount;
                health.currentRegenTime = 0;
            }

            if (!potion)
            {
                // Sets the regen timer by how far health is from full. For example max 100 and
                // current 95 gives difOfAdds 0.5, so the timer is set to 9 s and the next 10% step
                // is 9 s away. A gap of 10% or more sets the timer to 0.
                double hpToBeAdded = health.maxAmount * 0.1;
                double dif = health.maxAmount - health.currentAmount;
                float difOfAdds = (float)(dif / hpToBeAdded);
                if (difOfAdds < 1)
                {
                    health.currentRegenTime = (1 - difOfAdds) * hpRegenTime;
                }
                else
                {
                    health.currentRegenTime = 0;
                }
            }
        }
        else if (health.currentAmount + amount > 0)
        {
            health.currentAmount += amount;


            // Same timer rule after damage. For example 100/100 hit for 5 leaves 95 and sets the
            // timer to 9 of 18 seconds.
            double hpToBeAdded = health.maxAmount * 0.1;
            double dif = health.maxAmount - health.currentAmount;
            float difOfAdds = (float)(dif / hpToBeAdded);
            if (difOfAdds < 1)
            {
                health.currentRegenTime = (1 - difOfAdds) * hpRegenTime;
            }
            else
            {
                health.currentRegenTime = 0;
            }
        }
        else
        {
            health.currentAmount = 0;
            health.currentRegenTime = 0;
            ui.UpdateHP();
            return false;
        }

        ui.UpdateHP();
        return true;
    }

    /// <summary>
    /// Levels up as many times as the total allows; each LevelUp subtracts that level's
    /// requirement. Returns true if at least one level was gained, and LevelUp then updates the UI
    /// itself.
    /// </summary>
    public bool AddExp(double amount)
    {
        experience.currentAmount += amount;

        if (experience.currentAmount >= experience.maxAmount)
        {
            while (experience.currentAmount >= experience.maxAmount)
            {
                LevelUp();
            }

            return true;
        }

        ui.UpdateExp();
        return false;
    }

    /// <summary>
    /// Positive amounts clamp at max. Negative amounts are refused, and return false, when energy
    /// would go below 0. MineOre depends on this to charge mining costs.
    /// </summary>
    public bool AddEnergy(double amount)
    {
        if (amount > 0)
        {
            energy.currentAmount += amount;
            if (energy.currentAmount > energy.maxAmount)
            {
                energy.currentAmount = energy.maxAmount;
            }
        }
        else if (energy.currentAmount + amount >= 0)
        {
            energy.currentAmount += amount;
        }
        else
        {
            return false;
        }

        ui.UpdateEnergy();
        return true;
    }

    /// <summary>
    /// Extra experience carries over to the next level. Max health grows by 10 and is refilled only
    /// outside battle. Recipes, shop and utilities are refreshed because their costs and previews
    /// depend on the player level.
    /// </summary>
    public void LevelUp()
    {
        experience.currentAmount -= experience.maxAmount;
        level++;
        experience.maxAmount = GetExpReqForLevel();

        health.maxAmount += 10;
        if (!inBattle)
        {
            health.currentAmount = health.maxAmount;
        }

        // Uses the cached next unlock and then looks for the one after it, so one level-up handles
        // at most one ore here.
        if (nextOreUnlockAtLevel != -1 && level >= nextOreUnlockAtLevel)
        {
            ui.UnlockOre(nextOreUnlock);
            FindNextOreUnlock();
        }

        ui.UpdateHP();
        ui.UpdateEnergy();
        ui.UpdateExp();
        ui.UpdateLevel();
        ui.PopulateForgeRecipes();
        ui.PopulateShop();
        ui.RefreshUtilities();
    }

    /// <summary>
    /// Only gains count toward totalGoldEarned. Spending more than is owned is refused with false
    /// and changes nothing.
    /// </summary>
    public bool AddGold(double amount)
    {
        if (amount > 0)
        {
            gold += amount;
            totalGoldEarned += amount;
        }
        else if (gold + amount >= 0)
        {
            gold += amount;
        }
        else
        {
            return false;
        }

        ui.UpdateGold();
        return true;
    }

    public double GetExpReqForLevel()
    {
        // level / (level + 50) divides two longs, so for level 1 it is 0 and the result is
        // ceil(1.8^11) = 643. At about 62 experience for a stage 1 kill, level 1 takes 11 kills at
        // full loot modifier.
        return Math.Ceiling(Math.Pow(1.8d, level + 10d + level / (level + 50)));
    }

    /// <summary>
    /// An upgrade costs a main ore plus coal (oreList[0]) at 1.5 times the main amount, rounded up.
    /// For example level 2 and craft level 5 give index floor(7/4 + 1) = 2, unless that ore unlocks
    /// above the item's craft level, in which case the best ore for that craft level is used. The
    /// cap of 11 needs at least 12 ores in the list.
    /// </summary>
    public Dictionary<Ore, long> GetUpgradeCost(Equipment equipment)
    {
        Dictionary<Ore, long> oreCosts = new Dictionary<Ore, long>();

        int mainOreIndex = Mathf.FloorToInt((equipment.level + equipment.craftLevel) / 4f + 1);
        if (mainOreIndex > 11)
        {
            mainOreIndex = 11;
        }

        if (oreList[mainOreIndex].level > equipment.craftLevel)
        {
            mainOreIndex = GetIndexOfHighestOreForCraftLevel(equipment.craftLevel);
        }
        long mainAmount = (long)GetOreReqForEquipment(equipment.craftLevel, equipment.level + 1);

        oreCosts.Add(oreList[0], (long)Math.Ceiling(mainAmount * 1.5f));
        oreCosts.Add(oreList[mainOreIndex], mainAmount);

        return oreCosts;
    }

    /// <summary>
    /// Adds up the ore of the craft (i = 0) and of every upgrade up to the current level, using the
    /// same ore choice as GetUpgradeCost. Gold adds GetCraftGoldCost(craftLevel, i) for i from 1 to
    /// level only, so the gold of the first craft is not included. Recycling refunds a share of
    /// these totals.
    /// </summary>
    public Dictionary<Ore, long> GetTotalSpentOnEquipment(Equipment equipment, out double goldSpent)
    {
        Dictionary<Ore, long> oreCosts = new Dictionary<Ore, long>();

        int oreIndexMax = GetIndexOfHighestOreForCraftLevel(equipment.craftLevel);
        goldSpent = 0;

        for (int i = 0; i <= equipment.level; i++)
        {
            int mainOreIndex = Mathf.FloorToInt((i + equipment.craftLevel) / 4f + 1);
            if (mainOreIndex > 11)
            {
                mainOreIndex = 11;
            }
            if(mainOreIndex > oreIndexMax)
            {
                mainOreIndex = oreIndexMax;
            }

            long mainAmount = (long)GetOreReqForEquipment(equipment.craftLevel, i);
            
            if (i != 0)
            {
                goldSpent += GetCraftGoldCost(equipment.craftLevel, i);
            }

            if (oreCosts.ContainsKey(oreList[0]))
            {
                oreCosts[oreList[0]] += (long)Math.Ceiling(mainAmount * 1.5f);
            }
            else
            {
                oreCosts.Add(oreList[0], (long)Math.Ceiling(mainAmount * 1.5f));
            }

            if (oreCosts.ContainsKey(oreList[mainOreIndex]))
            {
                oreCosts[oreList[mainOreIndex]] += mainAmount;
            }
            else
            {
                oreCosts.Add(oreList[mainOreIndex], mainAmount);
            }
        }

        return oreCosts;
    }

    /// <summary>
    /// The ore just before the next locked one, or the last ore when all are unlocked.
    /// </summary>
    public int GetIndexOfHighestUnlockedOre()
    {
        if (nextOreUnlock != null)
        {
            return oreList.IndexOf(nextOreUnlock) - 1;
        }
        return oreList.Count - 1;
    }

    /// <summary>
    /// Craft level 50 and above allows every ore. Otherwise it is the ore before the first one
    /// whose unlock level is above the craft level, and 1 if no ore's level is above it.
    /// </summary>
    private int GetIndexOfHighestOreForCraftLevel(long craftLevel)
    {
        if(craftLevel >= 50)
        {
            return oreList.Count - 1;
        }

        for (int i = 0; i < oreList.Count; i++)
        {
            if (oreList[i].level > craftLevel)
            {
                return i - 1;
            }
        }

        return 1;
    }

    public double GetCraftGoldCost(long craftLevel, long upgradeLevel)
    {
        // The growth factor 1.35 is raised to about craftLevel + 21.1 plus small corrections, and
        // upgradeLevel adds roughly one step per 5 levels. For example craftLevel 1 gives about
        // 762 gold at upgradeLevel 0, and about 419 for a new craft, which passes -10 and so
        // removes about two steps.
        return Math.Ceiling(Math.Pow(1.35d, craftLevel - 1 + upgradeLevel / ((5) + (Math.Pow(10d, craftLevel / 1000d) - 1)) + (21.1d + (1 + 4 * (1 - Math.Pow(2, -(craftLevel / 255.972696245734D)))))));
    }
    #endregion

    #region Forging

    /// <summary>
    /// Checks ore, then coal, then gold before using the forge. In the tutorial only the requested
    /// item is accepted, and gold is not required. For a new item at player level 1 that is 24 ore,
    /// ceil(36) = 36 coal and about 419 gold.
    /// </summary>
    public void StartForge(Equipment equipment, Ore coal, Ore other, bool upgrade)
    {
        if (!forgeInUse)
        {
            if (inTutorial)
            {
                if (tutorialState == TutorialState.ShortswordClick || tutorialState == TutorialState.ClickUpgrade || tutorialState == TutorialState.ChainmailClick)
                {
                    if ((((tutorialState == TutorialState.ShortswordClick || tutorialState == TutorialState.ClickUpgrade) && !equipment.name.Contains("Short Sword")) || (tutorialState == TutorialState.ChainmailClick && equipment.name != "Chain Mail")))
                    {
                        return;
                    }

                    // The ClickUpgrade step advances later, in CompleteForge, when the upgraded
                    // item comes out. The other click steps advance here.
                    if (tutorialState != TutorialState.ClickUpgrade)
                    {
                        ProgressTutorial();
                    }
                }
                else
                {
                    return;
                }
            }

            upgradingEquipment = upgrade;

            // A new item uses the player's current level as its craft level. An upgrade prices the
            // next level of the existing item.
            long oreAmount = upgrade ? (long)GetOreReqForEquipment(equipment.craftLevel, equipment.level + 1) : (long)GetOreReqForEquipment(level, 0);
            double cost = upgrade ? GetCraftGoldCost(equipment.craftLevel, equipment.level) : GetCraftGoldCost(level, -10);

            if (other.amountOwned >= oreAmount)
            {
                if (coal.amountOwned >= (long)Math.Ceiling(oreAmount * 1.5f))
                {
                    // AddGold runs first, so in the tutorial gold is still taken when there is
                    // enough.
                    if (AddGold(-cost) || inTutorial)
                    {
                        // The level 10 limit is checked after gold was taken, so the gold is
                        // refunded here before returning. Ore has not been taken yet.
                        if (upgradingEquipment && equipment.level >= 10)
                        {
                            AddGold(cost);
                            ui.FadeMessage("This equipment has reached its maximum potential. Please level up and craft a new one to upgrade higher.", 0.14f);
                            return;
                        }

                        AddOre(coal, -(long)Math.Ceiling(oreAmount * 1.5f));
                        AddOre(other, -oreAmount);

                        ui.EnterForge();

                        ui.ToggleButtonsEnabled(false);
                        forgeInUse = true;

                        if (equipment is Weapon)
                        {
                            currentlyForgingWeapon = equipment as Weapon;
                        }
                        else if(equipment is Armor)
                        {
                            currentlyForgingArmor = equipment as Armor;
                        }
                        else if(equipment is Utility)
                        {
                            currentlyForgingUtility = equipment as Utility;
                        }
                    }
                    else
                    {
                        ui.FadeMessage("You lack the gold to do that.", 0.075f);
                    }
                }
                else
                {
                    ui.FadeMessage("You lack the coal to craft this item.", 0.075f);
                }
            }
            else
            {
                ui.FadeMessage("You lack the ore to craft this item.", 0.075f);
            }
        }
    }

    /// <summary>
    /// Holding the forge heats it and cancels a pending anvil swing without scoring it.
    /// </summary>
    public void ClickForge()
    {
        hittingAnvil = false;
        ui.HideAnvilSlider();

        holdingForge = true;
    }

    public void UnclickForge()
    {
        holdingForge = false;
    }

    /// <summary>
    /// The first click starts the anvil slider at a random position and speed. The second click
    /// scores the swing: progress increases by (heat − miss) × 0.25. For example heat 0.9 and miss
    /// 0.1 add 0.2, so five such swings finish the item. A swing with more miss than heat lowers
    /// progress, but never below 0.
    /// </summary>
    public void ClickAnvil()
    {
        UnclickForge();

        if (!hittingAnvil)
        {
            hittingAnvil = true;
            currentAnvilSliderValue = UnityEngine.Random.Range(-1f, 1f);
            currentAnvilSliderRandomFactor = UnityEngine.Random.value + UnityEngine.Random.value;

            ui.ShowAnvilSlider();
        }
        else
        {
            hittingAnvil = false;

            float difFromZero = Mathf.Abs(currentAnvilSliderValue);
            currentForgeCompletion += (currentForgeTemp - difFromZero) * 0.25f;
            totalOfSwings += difFromZero;
            numberOfSwings++;

            if (currentForgeCompletion < 0)
            {
                currentForgeCompletion = 0;
            }
            else if (currentForgeCompletion >= 1)
            {
                CompleteForge();
            }

            ui.HideAnvilSlider();
        }

        // CompleteForge may already have reset the bars above; this call shows the final values.
        ui.UpdateForgeBars();
    }

    /// <summary>
    /// The average miss over all swings sets the result. For example an average of 0.3 gives a rank
    /// multiplier of 0.94 and quality percent 0.7, which names the item Excellent. A new item is a
    /// copy of the template with craft level set to the player's level; an upgrade changes the
    /// chosen item in place.
    /// </summary>
    public void CompleteForge()
    {
        forgeInUse = false;

        holdingForge = false;
        currentForgeCompletion = 0;
        currentForgeTemp = 0;

        float smithingRank = 1.24f - (totalOfSwings / numberOfSwings);
        float percent = 1 - totalOfSwings / numberOfSwings;

        // The swing totals are cleared after computing the rank, so the next forge starts fresh.
        totalOfSwings = 0;
        numberOfSwings = 0;

        if (!inTutorial)
        {
            ui.ToggleButtonsEnabled(true);
        }
        else
        {
            ProgressTutorial();
        }

        ui.ExitForge();

        if (currentlyForgingWeapon != null)
        {
            if (!upgradingEquipment)
            {
                Weapon am = new Weapon(currentlyForgingWeapon);

                am.craftLevel = level;

                if (!inTutorial)
                {
                    ModifyEquipmentQuality(am, smithingRank, percent);
                }
                else
                {
                    ModifyEquipmentQuality(am, 1, 0.7f);
                }

                AddToInventory(am);

                // A new weapon is equipped automatically only when the weapon slot is empty.
                if (!HasWeapon())
                {
                    EquipWeapon(am);
                }
            }
            else
            {
                currentlyForgingWeapon.level += 1;
                // Each upgrade adds 15% of base power scaled by this forge's rank, so upgrades
                // gain more with better forging.
                currentlyForgingWeapon.power += currentlyForgingWeapon.basePower * 0.15f * smithingRank;

                if (currentlyForgingWeapon.enchants.Count > 0)
                {
                    LevelUpEnchantsByOne(currentlyForgingWeapon, smithingRank);
                }

                if (inTutorial)
                {
                    // In the tutorial the upgrade goes on to level 6 with a rank of 1 for each
                    // added level.
                    for (int i = (int)currentlyForgingWeapon.level; i < 6; i++)
                    {
                        currentlyForgingWeapon.level += 1;
                        currentlyForgingWeapon.power += currentlyForgingWeapon.basePower * 0.15f;

                        if (currentlyForgingWeapon.enchants.Count > 0)
                        {
                            LevelUpEnchantsByOne(currentlyForgingWeapon, 1);
                        }
                    }
                }

                ui.RefreshSpecificWeapon(currentlyForgingWeapon);
            }

            ui.SwitchForgeInventoryContent("wep");
        }

        if (currentlyForgingArmor != null)
        {
            Armor ar;
            if (upgradingEquipment)
            {
                currentlyForgingArmor.level += 1;
                // Armor upgrades add 10% of base defense times the rank.
                currentlyForgingArmor.defense += currentlyForgingArmor.baseDefense * 0.1f * smithingRank;
                ui.RefreshSpecificArmor(currentlyForgingArmor);
            }
            else
            {
                ar = new Armor(currentlyForgingArmor);

                ar.craftLevel = level;

                if (inTutorial)
                {
                    ModifyEquipmentQuality(ar, 1, 0.6f);

                    for (int i = (int)ar.level; i < 6; i++)
                    {
                        ar.level += 1;
                        ar.defense += ar.baseDefense * 0.1f;
                    }
                }
                else
                {
                    ModifyEquipmentQuality(ar, smithingRank, percent);
                }

                AddToInventory(ar);

                if (!HasArmor())
                {
                    EquipArmor(ar);
                }
            }
            ui.SwitchForgeInventoryContent("arm");
        }

        if (currentlyForgingUtility != null)
        {
            if (upgradingEquipment)
            {
                currentlyForgingUtility.level += 1;
                currentlyForgingUtility.effect += currentlyForgingUtility.baseEffect * 0.1f * smithingRank;
                ui.RefreshSpecificUtility(currentlyForgingUtility);

                // The pickaxe effect sets ore cooldowns, so they are recalculated after a utility
                // upgrade.
                ModifyOreMaxTimes();
            }
            else
            {
                Utility u = new Utility(currentlyForgingUtility);
                u.craftLevel = level;

                
                ModifyEquipmentQuality(u, smithingRank, percent);
                

                AddToInventory(u);

                // Only pickaxes are equipped automatically, and only into an empty slot.
                if(!HasPickaxe() && u.name.Contains("Pickaxe"))
                {
                    EquipUtility(u);
                }
            }

            ui.SwitchForgeInventoryContent("uti");
        }

        // Clears all three so the next StartForge stores only its own item.
        currentlyForgingWeapon = null;
        currentlyForgingArmor = null;
        currentlyForgingUtility = null;
    }

    /// <summary>
    /// Prefixes the quality word, stores the multiplier and recomputes the base stat from the
    /// template value. Weapons grow ×2 per craft level, for example base 3 at craft level 4 and
    /// quality 0.94 gives 3 × 0.94 × 16 = 45.12. Armor and utilities grow 30% per craft level above
    /// 1, for example base 10 at craft level 3 gives 16. The current stat is set to this new base.
    /// </summary>
    public void ModifyEquipmentQuality(Equipment equipment, float quality, float qPercent)
    {
        string qualityName = GetQualityName(qPercent) + " ";
        equipment.name = qualityName + equipment.name;
        equipment.qualityMultiplier = quality;

        if (equipment is Weapon)
        {
            Weapon w = equipment as Weapon;
            w.basePower = (w.basePower * quality * Math.Pow(2, w.craftLevel));
            w.power = w.basePower;
        }
        else if(equipment is Armor)
        {
            Armor a = equipment as Armor;
            a.baseDefense = (a.baseDefense * (1 + ((a.craftLevel - 1) * 0.3f)) * quality);
            a.defense = a.baseDefense;
        }
        else if(equipment is Utility)
        {
            Utility u = equipment as Utility;
            u.baseEffect = (u.baseEffect * (1 + ((u.craftLevel - 1) * 0.3f)) * quality);
            u.effect = u.baseEffect;
        }
    }
    
    /// <summary>
    /// Previews the stat of a fresh craft at the player's level with quality 1, using the same
    /// scaling as ModifyEquipmentQuality.
    /// </summary>
    public double GetBaseEquipmentStat(Equipment equipment)
    {
        if (equipment is Weapon)
        {
            Weapon w = equipment as Weapon;
            return w.basePower * Math.Pow(2, level);
        }
        else if (equipment is Armor)
        {
            Armor a = equipment as Armor;
            return a.baseDefense * (1 + ((level - 1) * 0.3f));
        }
        else if (equipment is Utility)
        {
            Utility u = equipment as Utility;
            return u.baseEffect * (1 + ((level - 1) * 0.3f));
        }
        return 0;
    }

    private Equipment GetBaseEquipByName(string name, bool wep)
    {
        if (wep)
        {
            for (int i = 0; i < baseWeaponList.Count; i++)
            {
                if (baseWeaponList[i].name == name)
                {
                    return baseWeaponList[i];
                }
            }
        }
        else
        {
            for (int i = 0; i < baseArmorList.Count; i++)
            {
                if (baseArmorList[i].name == name)
                {
                    return baseArmorList[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Each call raises every enchant by 15% of its own base power, scaled by the forge rank (1 for
    /// automatic level gains).
    /// </summary>
    private void LevelUpEnchantsByOne(Weapon w, float quality)
    {
        for (int i = 0; i < w.enchants.Count; i++)
        {
            w.enchants[i].power += w.enchants[i].basePower * 0.15f * quality;
        }
    }
    #endregion

    #region Battle/Combat

    /// <summary>
    /// Starts or continues a fight at a stage. Entry needs full health, or an ongoing battle with
    /// health above 0, which is how EnemyDead and AdvanceBattleStage chain fights. The kill counter
    /// resets whenever the stage is below the highest unlocked one.
    /// </summary>
    public void StartBattle(long stage)
    {
        if (inTutorial)
        {
            if (tutorialState == TutorialState.ChooseStage || tutorialState == TutorialState.NextStage)
            {
                if (tutorialState == TutorialState.ChooseStage)
                {
                    ProgressTutorial();
                }
            }
            else
            {
                return;
            }
        }

        if (maxBattleStage > stage)
        {
            currentBattleStageProgress = 0;
        }
        else
        {
            ui.UpdateStageProgText(currentBattleStageProgress);
        }

        currentBattleStage = stage;

        enemyDying = false;
        // Health must be full to start fresh. A fight already under way with an enemy only needs
        // health above 0.
        if (health.currentAmount >= health.maxAmount || ((currentEnemy != null && inBattle) && health.currentAmount > 0))
        {
            if (HasWeapon())
            {
                enemyAttacking = false;
                // The tenth enemy (nine kills done) is built from the next stage's numbers, and
                // the UI is told it is the special one.
                if(currentBattleStageProgress != 9)
                {
                    currentEnemy = new Enemy(stage, baseEnemyList[UnityEngine.Random.Range(0, baseEnemyList.Count)]);
                }
                else
                {
                    currentEnemy = new Enemy(stage + 1, baseEnemyList[UnityEngine.Random.Range(0, baseEnemyList.Count)]);
                }

                firedFirstEnchants = false;
                inBattle = true;

                ui.UpdateHP();
                if (currentBattleStageProgress != 9) 
                { 
                    ui.InitializeEnemy(currentEnemy, stage, false);
                }
                else
                {
                    ui.InitializeEnemy(currentEnemy, stage, true);
                }

                ui.ToggleButtonsEnabled(false);
                // Loot falls off with the square of the distance below the best stage. For example
                // stage 2 of max 4 gives 0.25.
                currentBattleLootModifier = Mathf.Pow(stage, 2) / Mathf.Pow(maxBattleStage, 2);

                if (!inTutorial)
                {
                    // Outside the tutorial the next-stage button appears only when a higher stage
                    // is already unlocked.
                    if (maxBattleStage > currentBattleStage)
                    {
                        ui.battleNextStageButton.SetActive(true);
                    }
                    else
                    {
                        ui.battleNextStageButton.SetActive(false);
                    }
                }
                else
                {
                    if (tutorialState == TutorialState.EnemyInfo) 
                    {
                        ui.battleNextStageButton.SetActive(false);
                    }
                    else if(currentBattleStageProgress == 10)
                    {
                        ui.battleNextStageButton.SetActive(true);
                    }
                }
                
            }
            else
            {
                ui.FadeMessage("You need a weapon to go into battle.", 0.075f);
            }
        }
        else
        {
            ui.FadeMessage("You need full health to go into battle.", 0.075f);
        }
    }

    /// <summary>
    /// Heavier gear gives slower swings. For example weight 5 gives 1.0 s per swing.
    /// </summary>
    private float GetAttackSpeed()
    {
        float totalWeight = GetTotalWeight();

        return (0.5f + (totalWeight * 0.1f));
    }

    private float GetTotalWeight()
    {
        float totalWeight = 0;

        if (HasArmor())
        {
            totalWeight += armorSlot.weight;
        }
        if (HasWeapon())
        {
            totalWeight += weaponSlot.weight;
        }

        return totalWeight;
    }

    /// <summary>
    /// A slot counts as filled only when its object has a non-empty name and an image.
    /// LoadPlayerData restores images for this reason.
    /// </summary>
    public bool HasWeapon()
    {
        if (weaponSlot != null && weaponSlot.name != string.Empty && weaponSlot.image != null)
        {
            return true;
        }
        return false;
    }

    private bool HasPickaxe()
    {
        if (pickAxeSlot != null && pickAxeSlot.name != string.Empty && pickAxeSlot.image != null)
        {
            return true;
        }
        return false;
    }

    private bool HasArmor()
    {
        if (armorSlot != null && armorSlot.name != string.Empty && armorSlot.image != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Damage is power² / (power + defense). For example power 10 against defense 10 takes 5, and
    /// with no armor it takes the full 10. Health dropping to 0 sends the player back to stage
    /// select.
    /// </summary>
    public void TakeDamage()
    {
        if (currentEnemy != null)
        {
            if (HasArmor())
            {
                if (!AddHP(-GetDamage(currentEnemy.power, armorSlot.defense, currentBattleStage), false))
                {
                    ui.ClickBackToStageSelect();
                    ui.FadeMessage("You're out of health!", 0.075f);
                }
            }
            else
            {
                if (!AddHP(-GetDamage(currentEnemy.power, 0, currentBattleStage), false))
                {
                    ui.ClickBackToStageSelect();
                    ui.FadeMessage("You're out of health!", 0.075f);
                }
            }
        }
    }

    /// <summary>
    /// Swings only when the cooldown is full. Outside the tutorial the damage is weapon power
    /// adjusted by the armor term, plus material and sharpening bonuses, rounded up. Each swing
    /// also wears sharpening down by 1–3% of its starting value.
    /// </summary>
    public void AttackEnemy()
    {
        if (inTutorial)
        {
            if(tutorialState == TutorialState.HitEnemy || tutorialState == TutorialState.ToggleAutoAttack)
            {
                if(tutorialState == TutorialState.HitEnemy)
                {
                    // At the HitEnemy step the click only advances the tutorial and plays an enemy
                    // attack. No damage is dealt unless the next state check passes.
                    ProgressTutorial();
                    ui.EnemyAttack();
                }
            }
            else
            {
                return;
            }
        }

        if (currentEnemy != null)
        {
            if(currentAttackCooldownProgress >= 1)
            {
                double adjustedWeaponDamage = weaponSlot.power;
                // The armor term is negated here, unlike for enchants. With no armor the function
                // gives -0.12, so melee is cut to 88%. With armor a result of, for example, 0.12
                // raises melee to 112%.
                double armorPenalty = -GetEnchantPenaltyDueToArmor(weaponSlot);
                adjustedWeaponDamage -= (adjustedWeaponDamage * armorPenalty);

                double actualDamageDealt = Math.Ceiling(adjustedWeaponDamage + GetExtraPower(weaponSlot, adjustedWeaponDamage));

                if (inTutorial)
                {
                    if (tutorialState == TutorialState.ToggleAutoAttack && autoAttack)
                    {
                        // At the ToggleAutoAttack step, with auto attack on, the hit takes the
                        // enemy's remaining health, so the tutorial enemy always dies.
                        DealDamage(currentEnemy.currentHealth, true);
                    }
                }
                else
                {
                    DealDamage(actualDamageDealt, true);
                }

                if(weaponSlot.currentSharpeningEffect > 0)
                {
                    weaponSlot.currentSharpeningEffect -= weaponSlot.currentMaxSharpeningEffect * UnityEngine.Random.Range(0.01f, 0.03f);
                }
            }
        }
    }

    /// <summary>
    /// Lowers the enemy's health and restarts the cooldown of whatever caused the hit. Physical
    /// hits use the weapon bar; other hits use the enchant at lastEnchantUsed. The first hit that
    /// reaches 0 starts the death animation; enemyDying stops repeats and pauses battle updates in
    /// ClockTick.
    /// </summary>
    public void DealDamage(double damage, bool physical)
    {
        currentEnemy.currentHealth -= damage;
        ui.DamageText((-damage).MakeString());
        if (physical)
        {
            currentAttackCooldownProgress = 0;
            ui.UpdateWeaponCDBar(0);
        }
        else
        {
            weaponSlot.enchants[lastEnchantUsed].timeSinceLast = 0;
            ui.UpdateEnchantCDFill(weaponSlot.enchants[lastEnchantUsed]);
        }
            

        if (currentEnemy.currentHealth > 0)
        {
            // The hit reaction plays only when the enemy is not in the middle of its own attack.
            if (!enemyAttacking)
            {
                ui.EnemyGetHit();
            }

            ui.UpdateEnemyHP(currentEnemy);
        }
        else if(!enemyDying && currentEnemy.currentHealth <= 0)
        {
            currentEnemy.currentHealth = 0;
            enemyDying = true;

            ui.EnemyStartDie();
            ui.UpdateEnemyHP(currentEnemy);
            
        }
    }

    public void GetTotalTheoreticalDamage(int stageToTest)
    {
    }

    /// <summary>
    /// Power² / (power + defense). It equals power when defense is 0 and halves when defense equals
    /// power.
    /// </summary>
    public double GetDamage(double power, double defense, long stage)
    {
        return (power * power) / (power + defense);
    }

    /// <summary>
    /// Defense against a reference value for the stage. At stage 1 the divisor is 22 × 1.24 × 2 =
    /// 54.56, so 27.28 defense gives 0.5. It is 0 without armor.
    /// </summary>
    public double GetArmorRatio(long stage)
    {
        if (HasArmor())
        {
            return (armorSlot.defense) / ((22 * (1 + ((stage - 1) * 0.3f)) * 1.24f) * 2f);
        }
        return 0;
    }

    /// <summary>
    /// (total weight + 5) / 47.9 when armor is worn, 0 otherwise. For example weight 10 gives about
    /// 0.31.
    /// </summary>
    public float GetWeightRatio(long stage)
    {
        if (HasArmor())
        {
            return ((GetTotalWeight()) + 5) / 47.9f;
        }
        return 0;
    }

    /// <summary>
    /// floor(1.35^(stage + 17.5)). Stage 1 gives 257. The shop and gold purchases use the same
    /// value at the player's level.
    /// </summary>
    public double GetGoldRewardForStage(long stage)
    {
        return Math.Floor(Math.Pow(1.35, stage + 17.5d));
    }

    /// <summary>
    /// ceil(1.8^(stage + 6)). Stage 1 gives 62.
    /// </summary>
    public double GetExpRewardForStage(long stage)
    {
        return Math.Ceiling(Math.Pow(1.8, stage + 6D));
    }

    /// <summary>
    /// Gives the rewards and spawns the next enemy at the same stage through StartBattle. The
    /// tutorial gives a fixed 550 gold and sets the kill count to 10, which shows the next-stage
    /// button.
    /// </summary>
    public void EnemyDead()
    {
        
        if (inTutorial)
        {
            currentBattleStageProgress = 10;

            AddGold(550);

            ProgressTutorial();
        }
        else
        {
            AddGold(GetGoldRewardForStage(currentBattleStage) * currentBattleLootModifier);
            // Experience is only given for stages at or above the player's level.
            if (currentBattleStage >= level)
            {
                AddExp((GetExpRewardForStage(currentBattleStage)) * currentBattleLootModifier);
            }

            AddEnchantMaterial(GetEnchantMaterialByName("Monster Soul"), 1);
            totalEnemiesKilled++;
            currentBattleStageProgress++;

            // Drop chances scale with the loot modifier: Catalyst at 20% and each orb at 5% on the
            // best stage, and a quarter of that one stage below the half-way point, for example.
            if (UnityEngine.Random.value < (0.2f * currentBattleLootModifier) * 1)
            {
                AddEnchantMaterial(GetEnchantMaterialByName("Catalyst"), 1);
            }

            if (UnityEngine.Random.value < (0.05f * currentBattleLootModifier) * 1)
            {
                AddEnchantMaterial(GetEnchantMaterialByName("Red Orb"), 1);
            }

            if (UnityEngine.Random.value < (0.05f * currentBattleLootModifier) * 1)
            {
                AddEnchantMaterial(GetEnchantMaterialByName("Blue Orb"), 1);
            }

            if (UnityEngine.Random.value < (0.05f * currentBattleLootModifier) * 1)
            {
                AddEnchantMaterial(GetEnchantMaterialByName("Yellow Orb"), 1);
            }

            // The tenth kill on the highest unlocked stage unlocks the next one. StartBattle then
            // sees a higher max and resets the kill count for the repeat at this stage.
            if(maxBattleStage < currentBattleStage + 1 && currentBattleStageProgress >= 10)
            {
                maxBattleStage = currentBattleStage + 1;
                ui.RefreshStages();
            }
        }

        StartBattle(currentBattleStage);
    }

    /// <summary>
    /// In the tutorial this advances the step and sets the stage texts itself. The battle then
    /// continues one stage higher through StartBattle's continuation rule.
    /// </summary>
    public void AdvanceBattleStage()
    {
        if (inTutorial)
        {
            ProgressTutorial();
            ui.battleNextStageButton.SetActive(false);
            ui.UpdateStageProgText(0);
            ui.battleStageText.text = "Stage 2";
        }

        currentBattleStage++;
        StartBattle(currentBattleStage);
    }

    /// <summary>
    /// Clears the enemy and the kill count, so returning to a stage starts its count from 0.
    /// </summary>
    public void ExitBattle()
    {
        currentEnemy = null;
        inBattle = false;
        enemyAttacking = false;
        enemyDying = false;

        ui.ToggleButtonsEnabled(true);

        currentBattleStageProgress = 0;

        if (HasWeapon())
        {
            ui.RefreshSpecificWeaponTextOnly(weaponSlot);
        }
        
    }

    #endregion

    #region Enchanting

    /// <summary>
    /// Casts an enchant if its cooldown is complete and deals its damage. The armor term lowers
    /// enchant damage: no armor gives +12%, a 0.12 term gives 88%. Material and sharpening bonuses
    /// are added afterward. The tutorial accepts only the UseEnchant step and deals a flat 5.
    /// </summary>
    public void UseEnchant(int index)
    {
        if (inTutorial)
        {
            if (tutorialState == TutorialState.UseEnchant)
            {
                ProgressTutorial();
                ui.EnemyAttack();
            }
            else
            {
                return;
            }
        }

        Enchant enchant = weaponSlot.enchants[index];
        if (enchant.timeSinceLast >= enchant.cooldown)
        {
            lastEnchantUsed = index;

            enchant.spellEffect.Play();

            // Added before DealDamage, which sets timeSinceLast to 0, so ClockTick starts counting
            // this cooldown on the next tick.
            enchantsCoolingDown.Add(enchant);

            double adjustedEnchantDamage = enchant.power;
            double armorPenalty = GetEnchantPenaltyDueToArmor(weaponSlot);
            adjustedEnchantDamage -= (adjustedEnchantDamage * armorPenalty);

            adjustedEnchantDamage += GetExtraEnchantDamage(weaponSlot, enchant, adjustedEnchantDamage);

            if (!inTutorial)
            {
                DealDamage(adjustedEnchantDamage, false);
            }
            else
            {
                DealDamage(5, false);
            }
        }
    }

    /// <summary>
    /// An enchant whose name matches the weapon's element gets +7.5% and a Magic weapon gives +10%
    /// to all enchants. Sharpening adds its current fraction, for example 0.05 adds 5%. The bonus
    /// is based on the already adjusted damage.
    /// </summary>
    public double GetExtraEnchantDamage(Weapon w, Enchant e, double adjustedEnchantDamage)
    {
        double bonus = 0;
        switch (w.materialType)
        {
            case Material.Type.Power:
                break;
            case Material.Type.Fire:
                if (e.name.Contains("Fire") || e.name.Contains("Flame") || e.name.Contains("Rock"))
                {
                    bonus += adjustedEnchantDamage * 0.075f;
                }
                break;
            case Material.Type.Lightning:
                if (e.name.Contains("Lightning") || e.name.Contains("Thunder") || e.name.Contains("Shock"))
                {
                    bonus += adjustedEnchantDamage * 0.075f;
                }
                break;
            case Material.Type.Water:
                if (e.name.Contains("Rock") || e.name.Contains("Water") || e.name.Contains("Thunder"))
                {
                    bonus += adjustedEnchantDamage * 0.075f;
                }
                break;
            case Material.Type.Magic:
                bonus += adjustedEnchantDamage * 0.10f;
                break;
            case Material.Type.None:
                break;
        }

        if (w.currentSharpeningEffect > 0)
        {
            bonus += w.currentSharpeningEffect * adjustedEnchantDamage;
        }

        return bonus;
    }

    /// <summary>
    /// Acts as a toggle: equipping the weapon already in the slot unequips it. The attack speed is
    /// recomputed either way, and the enchant buttons follow the weapon.
    /// </summary>
    public void EquipWeapon(Weapon weapon)
    {
        if (weaponSlot != weapon)
        {
            Weapon previousWeapon = weaponSlot;

            weaponSlot = weapon;

            if (previousWeapon != null && previousWeapon.name != string.Empty && previousWeapon.image != null)
            {
                ui.RefreshSpecificWeapon(previousWeapon);
            }

            currentAttackSpeed = GetAttackSpeed();

            ui.RefreshSpecificWeapon(weapon);

            ui.RefreshEnchantButtons(weapon);
        }
        else
        {
            weaponSlot = null;
            currentAttackSpeed = GetAttackSpeed();

            ui.RefreshSpecificWeapon(weapon);

            ui.RefreshEnchantButtons(weapon);
        }
    }

    /// <summary>
    /// Same toggle as EquipWeapon. All weapon texts refresh because armor weight changes the armor
    /// term shown for every weapon.
    /// </summary>
    public void EquipArmor(Armor armor)
    {
        if (armorSlot != armor)
        {
            Armor previousArmor = armorSlot;

            armorSlot = armor;

            if (previousArmor != null && previousArmor.name != string.Empty && previousArmor.image != null)
            {
                ui.RefreshSpecificArmor(previousArmor);
            }

            currentAttackSpeed = GetAttackSpeed();

            ui.RefreshSpecificArmor(armor);

            ui.RefreshAllWeaponsText();
        }
        else
        {
            armorSlot = null;
            currentAttackSpeed = GetAttackSpeed();

            ui.RefreshSpecificArmor(armor);

            ui.RefreshAllWeaponsText();
        }
    }

    /// <summary>
    /// Same toggle for the utility slot. Ore cooldowns are recalculated only when the item's name
    /// contains "Pickaxe".
    /// </summary>
    public void EquipUtility(Utility utility)
    {
        if (pickAxeSlot != utility)
        {
            Utility previousUtility = pickAxeSlot;

            pickAxeSlot = utility;

            if (previousUtility != null && previousUtility.name != string.Empty && previousUtility.image != null)
            {
                ui.RefreshSpecificUtility(previousUtility);
            }

            ui.RefreshSpecificUtility(utility);

            if (utility.name.Contains("Pickaxe"))
            {
                ModifyOreMaxTimes();
            }
        }
        else
        {
            pickAxeSlot = null;

            ui.RefreshSpecificUtility(utility);

            if (utility.name.Contains("Pickaxe"))
            {
                ModifyOreMaxTimes();
            }
        }
    }

    /// <summary>
    /// Uses the tenths digit of the quality percent: 0.6 gives "Good", 0.95 gives "Perfect". Values
    /// of 1.1 or more, or below 0, give an empty string.
    /// </summary>
    public string GetQualityName(float quality)
    {
        switch (Mathf.FloorToInt(quality * 10))
        {
            case 0: return "Useless";
            case 1: return "Feeble";
            case 2: return "Flimsy";
            case 3: return "Frail";
            case 4: return "Shabby";
            case 5: return "Average";
            case 6: return "Good";
            case 7: return "Excellent";
            case 8: return "Pristine";
            case 9: return "Perfect";
            case 10: return "Godly";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Elemental materials attach once per weapon, add " of &lt;type&gt;" to its name and are used
    /// up; on other equipment they do nothing. The +10 stone works on any equipment below level 10
    /// and raises it to 10.
    /// </summary>
    public void AttachMaterial(Equipment equipment, Material material)
    {
        if (material.type != Material.Type.PlusTen)
        {
            if (equipment is Weapon)
            {
                Weapon w = equipment as Weapon;

                if (w.materialType == Material.Type.None)
                {
                    w.materialType = material.type;
                    w.name += " of " + w.materialType.ToString();

                    AddToInventory(material, -1);
                    ui.RefreshSpecificWeaponTextOnly(w);

                    ui.FadeMessage("Attached!", 0.05f);
                }
                else
                {
                    ui.FadeMessage("That weapon already has an attachment.", 0.1f);
                }
            }
        }
        else
        {
            if (equipment.level < 10)
            {
                PlusTenEquipment(equipment);

                AddToInventory(material, -1);

                ui.FadeMessage(equipment.name + " has reached maximum potential!", 0.07f);
            }
            else
            {
                ui.FadeMessage("That equipment is already +10.", 0.1f);
            }
        }
    }

    /// <summary>
    /// Adds the per-level gains for every missing level up to 10 with a rank of 1: 15% of base
    /// power for weapons (plus their enchants), 10% of base for armor and utilities.
    /// </summary>
    void PlusTenEquipment(Equipment e)
    {
        if (e is Weapon)
        {
            Weapon w = e as Weapon;
            for (long i = w.level; i < 10; i++)
            {
                w.level += 1;
                w.power += w.basePower * 0.15f;
                LevelUpEnchantsByOne(w, 1);
            }

            ui.RefreshSpecificWeapon(w);
        }

        if (e is Armor)
        {
            Armor a = e as Armor;
            for (long i = a.level; i < 10; i++)
            {
                a.level += 1;
                a.defense += a.baseDefense * 0.1f;
            }

            ui.RefreshSpecificArmor(a);
        }

        if(e is Utility)
        {
            Utility u = e as Utility;
            for(long i = u.level; i < 10; i++)
            {
                u.level++;
                u.effect += u.baseEffect * 0.1f;
            }

            ui.RefreshSpecificUtility(u);
        }
    }

    /// <summary>
    /// Power material adds 10% to melee, Fire, Lightning and Water add 7.5%, Magic adds nothing
    /// here because it boosts enchants instead. Sharpening adds its current fraction.
    /// </summary>
    public double GetExtraPower(Weapon w, double adjustedWeaponDamage)
    {
        double bonus = 0;
        switch (w.materialType)
        {
            case Material.Type.Power:
                bonus += adjustedWeaponDamage * 0.10f;
                break;
            case Material.Type.Fire:
                bonus += adjustedWeaponDamage * 0.075f;
                break;
            case Material.Type.Lightning:
                bonus += adjustedWeaponDamage * 0.075f;
                break;
            case Material.Type.Water:
                bonus += adjustedWeaponDamage * 0.075f;
                break;
            case Material.Type.Magic:
                break;
            case Material.Type.None:
                break;
        }

        if (w.currentSharpeningEffect > 0)
        {
            bonus += w.currentSharpeningEffect * adjustedWeaponDamage;
        }

        return bonus;
    }

    /// <summary>
    /// The pickaxe effect is a percent cut of every ore's base cooldown, at most 95%. For example
    /// effect 30 turns a 100 s cooldown into 70 s, and effect 120 gives 5 s. With no pickaxe every
    /// cooldown returns to baseTime.
    /// </summary>
    private void ModifyOreMaxTimes()
    {
        if (HasPickaxe())
        {
            float reduction = pickAxeSlot.effect / 100f;

            for (int i = 0; i < oreList.Count; i++)
            {
                Ore ore = oreList[i];
                ore.currentTime = ore.baseTime - ore.baseTime * reduction;

                if(ore.currentTime < ore.baseTime - ore.baseTime * 0.95f)
                {
                    ore.currentTime = ore.baseTime - ore.baseTime * 0.95f;
                }

                ui.UpdateSpecificOreTime(ore);
            }
        }
        else
        {
            for (int i = 0; i < oreList.Count; i++)
            {
                Ore ore = oreList[i];
                ore.currentTime = ore.baseTime;

                ui.UpdateSpecificOreTime(ore);
            }
        }
    }
    #endregion

    #region Postbattle Recycling

    /// <summary>
    /// Refunds a quarter of all ore spent (rounded down per ore) and a sixth of the upgrade gold. A
    /// weapon with a material has a 25% chance to return it. Equipped items are unequipped through
    /// the toggling Equip methods before leaving the inventory.
    /// </summary>
    public void RecycleEquipment(Equipment equipment)
    {
        double goldValue;
        Dictionary<Ore, long> oresUsed = GetTotalSpentOnEquipment(equipment, out goldValue);
        List<Ore> ores = oresUsed.Keys.ToList<Ore>();
        bool gotAttach = false;

        for (int i = 0; i < ores.Count; i++)
        {
            AddOre(ores[i], Mathf.FloorToInt(oresUsed[ores[i]] / 4f));
        }

        AddGold(goldValue / 6);

        if (equipment is Weapon)
        {
            Weapon w = equipment as Weapon;
            if (w.materialType != Material.Type.None && UnityEngine.Random.value < 0.25f)
            {
                AddToInventory(FindMaterialByType(w.materialType), 1);
                gotAttach = true;
            }
            if(weaponSlot == w)
            {   
                EquipWeapon(w);
            }
        }

        if (equipment is Armor)
        {
            Armor a = equipment as Armor;
            if (armorSlot == a)
            {            
                EquipArmor(a);
            }
        }

        if (equipment is Utility)
        {
            Utility u = equipment as Utility;
            if (pickAxeSlot == u)
            {
                EquipUtility(u);
            }
        }

        RemoveFromInventory(equipment);

        ui.FadeMessage("Recycled " + equipment.name + "!" + (gotAttach ? "\nYou got your attachment back!" : string.Empty), 0.1f);
    }

    /// <summary>
    /// Returns the first template material of that type, or null.
    /// </summary>
    private Material FindMaterialByType(Material.Type type)
    {
        Material m = null;

        for (int i = 0; i < baseMaterialList.Count; i++)
        {
            if(baseMaterialList[i].type == type)
            {
                m = baseMaterialList[i];
                break;
            }
        }

        return m;
    }
    #endregion

    #region Enchanting Tracing

    /// <summary>
    /// Builds a random 6–10 point path (Random.Range with ints excludes 11) inside the panel inset
    /// by 30. Each step has length width/3 and is retried until it lands inside and at least
    /// width/8 from earlier points. After 100 tries the spacing rule is dropped and only the inside
    /// test remains. For example a 600-wide inset area gives steps of 200 and gaps of 75.
    /// </summary>
    private void ShowNewSquiggle()
    {
        float fudgeFactor = 30;

        float yMin = (enchantRect.rect.yMin + fudgeFactor);
        float yMax = (enchantRect.rect.yMax - fudgeFactor);
        float xMin = (enchantRect.rect.xMin + fudgeFactor);
        float xMax = (enchantRect.rect.xMax - fudgeFactor);

        float distanceAvg = (xMax - xMin) / 3f;

        float pointMinDistance = (xMax - xMin) / 8f;

        int numPoints = UnityEngine.Random.Range(6, 11);

        Vector2 currentPoint = new Vector2(UnityEngine.Random.Range(xMin, xMax), UnityEngine.Random.Range(yMin, yMax));

        currentEnchantLinePoints = new Vector2[numPoints];

        for (int i = 0; i < numPoints; i++)
        {
            currentEnchantLinePoints[i] = currentPoint;

            Vector2 oldPoint = currentPoint;
            currentPoint = GetNewPointForSquiggle(currentPoint, distanceAvg);

            pointMinDistance = (xMax - xMin) / 8f;

            int numIter = 0;

            // The distance check covers points before index i and leaves out the point being
            // stepped from.
            while (!InRect(currentPoint, xMin, xMax, yMin, yMax) || MinimumPointToPointDistance(currentPoint, currentEnchantLinePoints, i) < pointMinDistance)
            {
                currentPoint = GetNewPointForSquiggle(oldPoint, distanceAvg);

                numIter++;

                if (numIter >= 100)
                {
                    pointMinDistance = 0;
                }
            }
        }

        enchantLine.SetPoints(currentEnchantLinePoints);

        tracingReady = true;
    }

    /// <summary>
    /// Checks only the first count points. With count 0 it returns infinity, so any spacing passes.
    /// </summary>
    private float MinimumPointToPointDistance(Vector2 compare, Vector2[] points, int count)
    {
        float min = float.PositiveInfinity;

        for (int i = 0; i < count; i++)
        {
            float distance = Vector2.Distance(compare, points[i]);

            if (distance < min)
            {
                min = distance;
            }
        }

        return min;
    }

    /// <summary>
    /// Strict comparisons, so a point exactly on the inset border is rejected.
    /// </summary>
    private bool InRect(Vector2 point, float xMin, float xMax, float yMin, float yMax)
    {
        if (point.x > xMin && point.x < xMax && point.y > yMin && point.y < yMax)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A random direction scaled to the given length, so every step is the same distance.
    /// </summary>
    private Vector2 GetNewPointForSquiggle(Vector2 current, float distance)
    {
        return current + new Vector2(UnityEngine.Random.Range(-UnityEngine.Random.value, UnityEngine.Random.value), UnityEngine.Random.Range(-UnityEngine.Random.value, UnityEngine.Random.value)).normalized * distance;
    }

    /// <summary>
    /// Walks the stroke along the target from whichever end the stroke began nearer. For each
    /// target vertex it follows the stroke while the distance keeps shrinking and adds the closest
    /// distance once it grows again. At the last stroke point it adds the distance to every vertex
    /// not reached. The average per vertex is then multiplied by (1 + length mismatch)². For
    /// example a sum of 120 over 8 vertices with a stroke 10% too long gives 15 × 1.21 ≈ 18.2,
    /// grade 4.
    /// </summary>
    float DetermineTracingAccuracy()
    {
        bool firstPointClosestToStart = FirstPointIsStart();
        float direct = 0;
        int firstPointIndex = firstPointClosestToStart ? 0 : currentEnchantLinePoints.Length - 1;
        float previousClosestDistance = float.PositiveInfinity;

        for (int i = 0; i < userTracePoints.Count; i++)
        {
            float dist = Vector2.Distance(userTracePoints[i], currentEnchantLinePoints[firstPointIndex]);

            if (i != userTracePoints.Count - 1)
            {
                if (dist < previousClosestDistance)
                {
                    previousClosestDistance = dist;
                }
                else
                {
                    direct += previousClosestDistance;

                    firstPointIndex += firstPointClosestToStart ? 1 : -1;
                    previousClosestDistance = float.PositiveInfinity;

                    if (firstPointClosestToStart)
                    {
                        if (firstPointIndex >= currentEnchantLinePoints.Length)
                        {
                            break;
                        }
                    }
                    else if (firstPointIndex < 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                if (firstPointClosestToStart)
                {
                    for (int j = firstPointIndex; j < currentEnchantLinePoints.Length; j++)
                    {
                        dist = Vector2.Distance(userTracePoints[userTracePoints.Count - 1], currentEnchantLinePoints[j]);
                        direct += dist;
                    }
                }
                else
                {
                    for (int j = firstPointIndex; j >= 0; j--)
                    {
                        dist = Vector2.Distance(userTracePoints[userTracePoints.Count - 1], currentEnchantLinePoints[j]);
                        direct += dist;
                    }
                }

                break;
            }
        }

        float lengthMismatch = Mathf.Abs((userLine.sumOfLength / enchantLine.sumOfLength) - 1);
        return (direct / currentEnchantLinePoints.Length) * (Mathf.Pow(1 + lengthMismatch, 2));
    }

    /// <summary>
    /// A tie counts as starting from the far end.
    /// </summary>
    private bool FirstPointIsStart()
    {
        Vector2 p = userTracePoints[0];

        if (Vector2.Distance(p, currentEnchantLinePoints[0]) < Vector2.Distance(p, currentEnchantLinePoints[currentEnchantLinePoints.Length - 1]))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lower accuracy values are better: 10 or less gives 5, above 85 gives 0.
    /// </summary>
    private int TraceGrade(float accuracy)
    {
        if (accuracy <= 10)
        {
            return 5;
        }
        else if (accuracy <= 25)
        {
            return 4;
        }
        else if (accuracy <= 40)
        {
            return 3;
        }
        else if (accuracy <= 60)
        {
            return 2;
        }
        else if (accuracy <= 85)
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Only weapons can be enchanted, and only with a free slot and the needed materials. The
    /// materials are taken up front, then the five-trace minigame starts with fresh counters.
    /// </summary>
    public void StartEnchant(Equipment toEnchant, Enchant enchant)
    {
        if (toEnchant is Weapon)
        {
            if (inTutorial)
            {
                if(tutorialState == TutorialState.SelectEnchant)
                {
                    ProgressTutorial();
                }
                else
                {
                    return;
                }
            }

            Weapon w = toEnchant as Weapon;

            if (w.enchants.Count < w.enchantSlots)
            {
                if (HasRequiredEnchantMaterials(enchant))
                {
                    RemoveRequiredEnchantMaterials(enchant);

                    currentlyEnchantingEquipment = toEnchant;
                    currentEnchant = enchant;
                    currentEnchantProgress = 0;
                    currentEnchantTotal = 0;

                    ui.HideEnchantList();

                    ui.ShowEnchantScreen();
                    ShowNewSquiggle();

                    ui.ToggleButtonsEnabled(false);
                }
                else
                {
                    ui.FadeMessage("You lack the required materials for this enchant.", 0.07f);
                }
            }
            else
            {
                ui.FadeMessage("No more enchant slots left on this weapon.", 0.07f);
            }
        }
    }

    /// <summary>
    /// Materials are matched by name through the lookup dictionary, so an unknown material name
    /// throws. Every required amount must be owned.
    /// </summary>
    private bool HasRequiredEnchantMaterials(Enchant e)
    {
        bool has = true;
        for (int i = 0; i < e.requiredMaterials.Count; i++)
        {
            EnchantMaterial m = GetEnchantMaterialByName(e.requiredMaterials[i].name);

            if (m.amountOwned < e.requiredMaterials[i].amount)
            {
                has = false;
                break;
            }
        }

        return has;
    }

    /// <summary>
    /// Relies on HasRequiredEnchantMaterials having passed. A removal that AddEnchantMaterial
    /// refused would be skipped without notice.
    /// </summary>
    private void RemoveRequiredEnchantMaterials(Enchant e)
    {
        for (int i = 0; i < e.requiredMaterials.Count; i++)
        {
            EnchantMaterial m = GetEnchantMaterialByName(e.requiredMaterials[i].name);

            AddEnchantMaterial(m, -e.requiredMaterials[i].amount);
        }
    }

    /// <summary>
    /// An enchant takes five traces. Each trace except the last clears the stroke and shows a new
    /// target.
    /// </summary>
    public void ProgressEnchant()
    {
        currentEnchantProgress++;

        if (currentEnchantProgress < 5)
        {
            ShowNewSquiggle();
            userTracePoints.Clear();
            userLine.ClearLine();

            tracingReady = true;
        }
        else
        {
            CompleteEnchant();
        }
    }

    /// <summary>
    /// Adds the finished enchant to the weapon and refreshes the enchant buttons only if that
    /// weapon is equipped.
    /// </summary>
    public void CompleteEnchant()
    {
        ui.enchant.SetActive(false);

        ui.FadeMessage("Enchanted " + currentlyEnchantingEquipment.name + "!", 0.1f);

        userTracePoints.Clear();
        userLine.ClearLine();

        ui.SwitchToOreInventory();
        ui.HideEnchantScreen();

        if (currentlyEnchantingEquipment is Weapon)
        {
            Weapon w = currentlyEnchantingEquipment as Weapon;
            w.enchants.Add(GetFinalEnchant(w));
            ui.RefreshSpecificWeapon(w);

            if (HasWeapon() && weaponSlot == w)
            {
                ui.RefreshEnchantButtons(w);
            }
        }

        if (!inTutorial)
        {
            ui.ToggleButtonsEnabled(true);
        }
        else
        {
            ProgressTutorial();
        }
    }

    /// <summary>
    /// Labels match the TraceGrade grades 0–5.
    /// </summary>
    private string GetNameOfEnchantGrade(int grade)
    {
        switch (grade)
        {
            case 0:
                return "Bad!";
            case 1:
                return "Try harder!";
            case 2:
                return "Okay!";
            case 3:
                return "Good!";
            case 4:
                return "Great!";
            case 5:
                return "Perfect!";
            default:
                return "Error.";
        }
    }

    private Enchant GetFinalEnchant(Weapon w)
    {
        // A total of 18 or more counts as full accuracy.
        float accuracy = Math.Min(currentEnchantTotal / 18f, 1f);

        // Accuracy is the trace total over 18, at most 1. For example a total of 12 gives about
        // 0.67. The tutorial always uses full accuracy.
        if (inTutorial)
        {
            accuracy = 1;
        }

        double basePower = currentEnchant.basePower * Math.Pow(2, w.craftLevel) * accuracy;
        // Example: enchant base 2 at craft level 3 with full accuracy gives 16. At level 2 with
        // quality 1 that becomes 16 * 1.3 = 20.8.
        double power = basePower * ((1 + w.level * 0.15f) * w.qualityMultiplier);

        // Power is computed before basePower is raised to at least 1, so each of the two floors
        // applies on its own.
        if (basePower < 1)
        {
            basePower = 1;
        }
        if (power < 1)
        {
            power = 1;
        }

        return new Enchant(currentEnchant, power, basePower);
    }
    #endregion

    #region Sword Sharpening

    /// <summary>
    /// Opens a 10-second sharpening round. The countdown starts with the first press, see
    /// ClockTick.
    /// </summary>
    public void StartSharpening(Weapon weapon, Utility sharpener)
    {
        currentlySharpeningWeapon = weapon;
        currentWeaponSharpener = sharpener;

        sharpeningSword = true;
        startedSharpening = false;
        maxSharpTime = 10;
        sharpenTimer = 0;
        totalDistanceSharpening = 0;
        ui.UpdateSharpText(maxSharpTime, 0);
    }

    /// <summary>
    /// The bonus is distance × 0.1 × sharpener effect / 100. For example 5 screen widths with
    /// effect 20 gives 0.1, which is +10% damage. The starting value is kept so AttackEnemy can
    /// wear it down in proportion.
    /// </summary>
    public void EndSharpening()
    {
        sharpeningSword = false;

        if (sparks.isPlaying)
        {
            sparks.Stop();
        }

        currentlySharpeningWeapon.currentSharpeningEffect = ((totalDistanceSharpening * 0.1f) * currentWeaponSharpener.effect) / 100;
        currentlySharpeningWeapon.currentMaxSharpeningEffect = currentlySharpeningWeapon.currentSharpeningEffect;

        ui.EndSwordSharpeningGame();

        ui.FadeMessage("Weapon sharpened!", 0.07f);

        ui.RefreshSpecificWeaponTextOnly(currentlySharpeningWeapon);
    }
    #endregion

    #region Damage Formula Helpers

    /// <summary>
    /// With armor, compares the weapon's power per second of swing time with and without the
    /// armor's weight and scales that loss by armor weight and the weapon's enchant slots. It
    /// subtracts 2% per slot and caps at 0.95. Without armor it returns -0.12. Enchants lose this
    /// fraction while melee gains it.
    /// </summary>
    public double GetEnchantPenaltyDueToArmor(Weapon weaponToTest)
    {
        bool weaponSlotHasWeapon = HasWeapon();

        if (HasArmor())
        {
            // If there was no armor equipped
            double withoutAttackSpeedChange = (weaponToTest.power / (currentAttackSpeed - armorSlot.weight * 0.1f - (weaponSlotHasWeapon ? weaponSlot.weight * 0.1f : 0) + weaponToTest.weight * 0.1f));
            // For example armor weight 10, weapon weight 2, power 100 and one slot: speed 1.7, so
            // 100/0.7 ≈ 142.9 and 100/1.7 ≈ 58.8, a loss fraction of 0.588. The armor ratio 0.0386
            // × 6 = 0.232, giving 0.136 − 0.02 ≈ 0.116.
            double withAttackSpeedChange = withoutAttackSpeedChange - (weaponToTest.power / (currentAttackSpeed - (weaponSlotHasWeapon ? weaponSlot.weight * 0.1f : 0) + weaponToTest.weight * 0.1f));

            double armorRatio = ((((armorSlot.weight / 25.9f) / (weaponToTest.enchantSlots + 1)) / 5)); //sweet spot

            double percent = (withAttackSpeedChange / withoutAttackSpeedChange) * (armorRatio * ((weaponToTest.enchantSlots + 1) * (weaponToTest.enchantSlots + 1) * 1.5f)) - (0.02f * weaponToTest.enchantSlots);
            if (percent >= 0.95f)
            {
                percent = 0.95f;
            }

            return percent;
        }

        return -0.12f;
    }

    /// <summary>
    /// Adjusted swing damage divided by seconds per swing. It leaves out the material and
    /// sharpening bonuses that AttackEnemy adds.
    /// </summary>
    public double GetMeleeDPS()
    {
        if (HasWeapon())
        {
            double adjustedWeaponDamage = weaponSlot.power;
            double armorPenalty = -GetEnchantPenaltyDueToArmor(weaponSlot);
            adjustedWeaponDamage -= (adjustedWeaponDamage * armorPenalty);

            return adjustedWeaponDamage / currentAttackSpeed;
        }

        return 0;
    }

    /// <summary>
    /// Sum of each enchant's adjusted power over its cooldown, assuming every enchant is cast the
    /// moment it is ready. Material bonuses are not included.
    /// </summary>
    public double GetEnchantDPS()
    {
        if (HasWeapon())
        {
            if (weaponSlot.enchants.Count > 0)
            {
                double armorPenalty = GetEnchantPenaltyDueToArmor(weaponSlot);

                double val = 0;
                for (int i = 0; i < weaponSlot.enchants.Count; i++)
                {
                    Enchant e = weaponSlot.enchants[i];

                    double adjustedEnchantDamage = e.power;
                    adjustedEnchantDamage -= (adjustedEnchantDamage * armorPenalty);
                    val += adjustedEnchantDamage / e.cooldown;
                }

                return val;
            }
        }

        return 0;
    }
    #endregion

    #region Quick Access/Post-Battle/Exp System

    /// <summary>
    /// Builds the stats panel text from the same DPS helpers, so it reflects the current gear and
    /// armor term.
    /// </summary>
    public string GetStatsString()
    {
        return "Exp: " + experience.currentAmount.MakeString() + "/" + experience.maxAmount.MakeString()
            + "\nMelee DPS: " + GetMeleeDPS().MakeString()
            + "\nMax Enchant DPS: " + GetEnchantDPS().MakeString()
            + "\nTotal DPS: " + (GetEnchantDPS() + GetMeleeDPS()).MakeString()
            + "\nEnemy Kill Count: " + totalEnemiesKilled.ToString("n0")
            + "\nTotal Gold Earned: " + totalGoldEarned.MakeString();
    }
    #endregion

    #region Ads

    /// <summary>
    /// Refused while busy or when the chosen bar is already full. The choice is kept in adForHP for
    /// the ad callback.
    /// </summary>
    public void AdForRefill(bool hp)
    {
        if (IsBusy())
        {
            ui.FadeMessage("You're currently busy.", 0.075f);
            return;
        }

        if (hp)
        {
            if(health.currentAmount >= health.maxAmount)
            {
                return;
            }
        }
        else
        {
            if (energy.currentAmount >= energy.maxAmount)
            {
                return;
            }
        }

        adForHP = hp;

        ui.Choice("Watch a short ad to refill " + (hp ? "health" : "energy") + " instantly?", 0.3f, () => ShowRewardedAd(), () => ui.CloseNotificationBox());
        
    }

    /// <summary>
    /// Closes the dialog. The ad is shown only if the rewarded placement is ready; otherwise
    /// nothing happens.
    /// </summary>
    public void ShowRewardedAd()
    {
        ui.CloseNotificationBox();

        if (Advertisement.IsReady("rewardedVideo"))
        {
            ShowOptions options = new ShowOptions { resultCallback = HandleShowResult };
            Advertisement.Show("rewardedVideo", options);
        }
    }

    /// <summary>
    /// Only a fully watched ad refills the bar, and the game is saved right away so the refill
    /// persists. Skipped or failed ads give nothing.
    /// </summary>
    void HandleShowResult(ShowResult result)
    {
        switch (result)
        {
            case ShowResult.Finished:
                Debug.Log("The ad was successfully shown.");

                if (adForHP)
                {
                    health.currentAmount = health.maxAmount;
                    health.currentRegenTime = 0;
                    ui.UpdateHP();
                }
                else
                {
                    energy.currentAmount = energy.maxAmount;
                    energy.currentRegenTime = 0;
                    ui.UpdateEnergy();
                }

                timeSinceLastSave = 0;
                SavePlayerData();

                break;
            case ShowResult.Skipped:
                Debug.Log("The ad was skipped before reaching the end.");
                break;
            case ShowResult.Failed:
                Debug.LogError("The ad failed to be shown.");
                break;
        }
    }
    #endregion

    #region IAPs

    /// <summary>
    /// Gold packs are a multiple of one stage's gold reward at the player's level. For example
    /// amount 10 at level 1 gives 2570. Stone packs give one +10 Equipment Stone. The game is saved
    /// at once in both cases.
    /// </summary>
    public void BuyProduct(InAppPurchase iap)
    {
        if (iap.type == InAppPurchase.Type.Gold)
        {
            double stageGold = GetGoldRewardForStage(level) * iap.amount;

            AddGold(stageGold);
        }
        if (iap.type == InAppPurchase.Type.WeaponStone)
        {
            AddToInventory(GetMaterialByName("+10 Equipment Stone"), 1);
        }

        timeSinceLastSave = 0;
        SavePlayerData();

        ui.FadeMessage("Thank you for your purchase!", 0.07f);

    }

    #endregion

    #region Application Pausing, Supension, Force Save, Save and Quit, Save Game

    /// <summary>
    /// Unity calls this with true when the app goes to the background and false when it returns. On
    /// return, the time away is credited to health, energy, ore cooldowns and the autosave timer.
    /// </summary>
    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            pausedTimeStamp = DateTime.UtcNow;
        }
        else
        {
            double timeDifference = (DateTime.UtcNow - pausedTimeStamp).TotalMilliseconds / 1000d;

            // Energy and health amounts
            if (health.currentAmount < health.maxAmount || energy.currentAmount < energy.maxAmount)
            {
                // Whole regen steps add 10% of max each, and the remainder becomes the new timer.
                // For example an 18 s step, 6 s already on the timer and 60 s away give 66/18 =
                // 3.67: three steps (40 → 70 of 100) and a 12 s timer.
                if (timeDifference > 0)
                {
                    double hpPercent = (timeDifference + health.currentRegenTime) / hpRegenTime;
                    double enPercent = (timeDifference + energy.currentRegenTime) / enRegenTime;

                    double wholeHP = Math.Floor(hpPercent);
                    double wholeEN = Math.Floor(enPercent);

                    float partialHP = (float)(hpPercent - wholeHP);
                    float partialEN = (float)(enPercent - wholeEN);

                    float hpTime = partialHP * hpRegenTime;
                    float enTime = partialEN * enRegenTime;

                    if (health.currentAmount + wholeHP * (health.maxAmount * 0.1) >= health.maxAmount)
                    {
                        health.currentAmount = health.maxAmount;
                        health.currentRegenTime = 0;
                    }
                    else
                    {
                        health.currentAmount += wholeHP * (health.maxAmount * 0.1);
                        health.currentRegenTime = hpTime;
                    }

                    if (energy.currentAmount + wholeEN * (energy.maxAmount * 0.1) >= energy.maxAmount)
                    {
                        energy.currentAmount = energy.maxAmount;
                        energy.currentRegenTime = 0;
                    }
                    else
                    {
                        energy.currentAmount += wholeEN * (energy.maxAmount * 0.1);
                        energy.currentRegenTime = enTime;
                    }

                    ui.UpdateHP();
                    ui.UpdateEnergy();
                }
            }

            for (int i = 0; i < oreCoolingDown.Count; i++)
            {
                Ore ore = oreCoolingDown[i];

                if (timeDifference > 0)
                {
                    // Only the progress is advanced. ClockTick finishes any ore that passed its
                    // time on its next tick.
                    ore.currentProgress += (float)timeDifference;
                }
            }

            // Time away counts toward the autosave, so coming back after 5 seconds or more saves
            // on the next tick.
            timeSinceLastSave += (float)timeDifference;
        }
    }

    public void ForceSave()
    {
        timeSinceLastSave = 0;
        SavePlayerData();

        ui.FadeMessage("Game saved!", 0.07f);
    }

    public void SaveAndQuit()
    {
        ui.Warning("This will save and close the application. Do you wish to proceed?", 0.35f, () => ProceedSaveAndQuit(), () => ui.CloseNotificationBox());
    }

    /// <summary>
    /// Saves right before quitting so no progress is lost.
    /// </summary>
    void ProceedSaveAndQuit()
    {
        timeSinceLastSave = 0;
        SavePlayerData();
        Application.Quit();
    }

    /// <summary>
    /// Copies the live state into playerData. The lists and Status objects are assigned by
    /// reference, so playerData shares them. Equipped items are stored as list indices, -1 for
    /// empty, and the timestamp uses the round-trip "o" format that LoadPlayerData parses.
    /// </summary>
    public void UpdatePlayerData()
    {
        playerData.currentExp = experience.currentAmount;
        playerData.currentLevel = level;

        playerData.gold = gold;
        playerData.totalGoldEarned = totalGoldEarned;
        playerData.totalEnemiesKilled = totalEnemiesKilled;
        playerData.maxBattleStage = maxBattleStage;

        playerData.health = health;
        playerData.energy = energy;

        playerData.weaponInventory = weaponInventory;
        playerData.armorInventory = armorInventory;
        playerData.utilityInventory = utilityInventory;

        playerData.potionInventory = potionInventory;
        playerData.materialInventory = materialInventory;

        if (HasWeapon())
        {
            playerData.equippedWeapon = weaponInventory.IndexOf(weaponSlot);
        }
        else
        {
            playerData.equippedWeapon = -1;
        }

        if (HasArmor())
        {
            playerData.equippedArmor = armorInventory.IndexOf(armorSlot);
        }
        else
        {
            playerData.equippedArmor = -1;
        }

        if (HasPickaxe())
        {
            playerData.equippedUtility = utilityInventory.IndexOf(pickAxeSlot);
        }
        else
        {
            playerData.equippedUtility = -1;
        }

        playerData.oreList = oreList;
        playerData.enchantMaterialList = enchantMaterialList;

        playerData.timeStamp = DateTime.UtcNow.ToString("o");

        playerData.autoAttack = autoAttack;
    }

    /// <summary>
    /// The snapshot must be refreshed before writing, otherwise SaveManager would write stale
    /// values.
    /// </summary>
    public void SavePlayerData()
    {
        UpdatePlayerData();
        save.SavePlayer(playerData);
    }

    /// <summary>
    /// Reads the primary or backup save and applies it inside a try block. Any exception leaves
    /// gameLoaded false. After a failed primary load Start tries the backup; a failed backup tells
    /// the player, deletes the data and suspends the clock. Fields set before the exception keep
    /// their new values.
    /// </summary>
    public void LoadPlayerData(bool fromBackUp)
    {
        if (!fromBackUp)
        {
            playerData = save.LoadPlayer();
        }
        else
        {
            playerData = save.LoadPlayerBackup();
        }

        try
        {
            level = playerData.currentLevel;
            experience.maxAmount = GetExpReqForLevel();
            experience.currentAmount = playerData.currentExp;

            gold = playerData.gold;
            totalGoldEarned = playerData.totalGoldEarned;
            totalEnemiesKilled = playerData.totalEnemiesKilled;
            maxBattleStage = playerData.maxBattleStage;

            health = playerData.health;
            energy = playerData.energy;

            DateTime timeStamp = DateTime.UtcNow;
            // If parsing fails, the out value is DateTime.MinValue, so the elapsed time is very
            // large and both bars refill below.
            DateTime.TryParse(playerData.timeStamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out timeStamp);

            double timeDifference = (DateTime.UtcNow - timeStamp).TotalMilliseconds / 1000d;

            // Energy and health amounts
            if (health.currentAmount < health.maxAmount || energy.currentAmount < energy.maxAmount)
            {
                // Same offline catch-up as OnApplicationPause, based on the time since the save
                // was written.
                if (timeDifference > 0)
                {
                    double hpPercent = (timeDifference + health.currentRegenTime) / hpRegenTime;
                    double enPercent = (timeDifference + energy.currentRegenTime) / enRegenTime;

                    double wholeHP = Math.Floor(hpPercent);
                    double wholeEN = Math.Floor(enPercent);

                    float partialHP = (float)(hpPercent - wholeHP);
                    float partialEN = (float)(enPercent - wholeEN);

                    float hpTime = partialHP * hpRegenTime;
                    float enTime = partialEN * enRegenTime;

                    if (health.currentAmount + wholeHP * (health.maxAmount * 0.1) >= health.maxAmount)
                    {
                        health.currentAmount = health.maxAmount;
                        health.currentRegenTime = 0;
                    }
                    else
                    {
                        health.currentAmount += wholeHP * (health.maxAmount * 0.1);
                        health.currentRegenTime = hpTime;
                    }

                    if (energy.currentAmount + wholeEN * (energy.maxAmount * 0.1) >= energy.maxAmount)
                    {
                        energy.currentAmount = energy.maxAmount;
                        energy.currentRegenTime = 0;
                    }
                    else
                    {
                        energy.currentAmount += wholeEN * (energy.maxAmount * 0.1);
                        energy.currentRegenTime = enTime;
                    }
                }
            }

            weaponInventory = playerData.weaponInventory;
            armorInventory = playerData.armorInventory;
            utilityInventory = playerData.utilityInventory;

            var loadedPotions = playerData.potionInventory;
            var loadedMaterials = playerData.materialInventory;

            // Initialize images for weapons, armors, shields because we can't save that
            for (int i = 0; i < weaponInventory.Count; i++)
            {
                // Images are restored from the template named by baseItem. A missing template
                // returns null here and throws, which sends the load to the catch block.
                weaponInventory[i].image = GetBaseWeaponByName(weaponInventory[i].baseItem).image;
            }
            for (int i = 0; i < armorInventory.Count; i++)
            {
                armorInventory[i].image = GetBaseArmorByName(armorInventory[i].baseItem).image;
            }
            for(int i = 0; i < utilityInventory.Count; i++)
            {
                utilityInventory[i].image = GetBaseUtilityByName(utilityInventory[i].baseItem).image;
            }

            // A primary load that failed may have filled these already, before this backup load.
            potionInventory.Clear();
            // Loaded potion keys are matched to template potions by name, so the inventory uses
            // the same Potion objects as the shop and UI. Potions whose name no longer exists are
            // dropped.
            materialInventory.Clear();
            var potionKeys = loadedPotions.Keys.ToList<Potion>();
            for (int i = 0; i < potionKeys.Count; i++)
            {
                Potion p = GetPotionByName(potionKeys[i].name);
                if (p != null)
                {
                    potionInventory.Add(p, loadedPotions[potionKeys[i]]);
                }
            }
            var matKeys = loadedMaterials.Keys.ToList<Material>();
            for (int i = 0; i < matKeys.Count; i++)
            {
                materialInventory.Add(GetMaterialByName(matKeys[i].name), loadedMaterials[matKeys[i]]);
            }


            // Initialize images for weapon enchants because we can't save that
            for (int i = 0; i < weaponInventory.Count; i++)
            {
                // Enchants keep their saved power and name. Their description, images, effect,
                // type and required materials are copied from the template of the same name, and
                // each one starts ready to cast.
                weaponInventory[i].image = GetBaseWeaponByName(weaponInventory[i].baseItem).image;

                if (weaponInventory[i].enchants.Count > 0)
                {
                    for (int j = 0; j < weaponInventory[i].enchants.Count; j++)
                    {
                        Enchant e = weaponInventory[i].enchants[j];
                        Enchant b = GetBaseEnchantByName(e.name);

                        e.timeSinceLast = e.cooldown;

                        e.description = b.description;
                        e.image = b.image;
                        e.thumbNail = b.thumbNail;
                        e.spellEffect = b.spellEffect;
                        e.type = b.type;
                        e.requiredMaterials = b.requiredMaterials;
                    }
                }
            }

            for (int i = 0; i < oreList.Count; i++)
            {
                // Ores are restored by list position, so the save must have at least as many ores
                // as oreList. Cooling ores get the offline time added; Initialize later queues
                // them again.
                Ore o = playerData.oreList[i];
                oreList[i].coolingDown = o.coolingDown;
                oreList[i].amountOwned = o.amountOwned;
                oreList[i].currentProgress = o.currentProgress;

                if (o.coolingDown)
                {
                    if(timeDifference > 0)
                    {
                        oreList[i].currentProgress += (float)timeDifference;
                    }
                }
                else
                {
                    oreList[i].currentProgress = 0;
                }
            }

            for (int i = 0; i < enchantMaterialList.Count; i++)
            {
                // Enchant material counts are also restored by position.
                enchantMaterialList[i].amountOwned = playerData.enchantMaterialList[i].amountOwned;
            }

            if (playerData.autoAttack)
            {
                // The UI toggle is used instead of setting the flag, so the button state matches.
                ui.ToggleAutoAttack();
            }
        }
        catch
        {
            if (fromBackUp)
            {
                ui.Notify("Data has been corrupted or lost! Data has been cleared. Please contact support@game-studio.example to refund any purchases. Very sorry. Please restart the application.", 0.4f);
                save.DeleteData();
                clock.suspend = true;
            }

            return;
        }

        // Reached only when every step above succeeded.
        gameLoaded = true;
    }

    #endregion
}
