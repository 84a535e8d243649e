/*
 * Builds and keeps current the game's Unity UI for mining, forging, enchanting, the shop, the
 * inventories, battles and the tutorial, reading every value it shows from the Master object. The
 * Populate and Refresh methods instantiate prefab rows into scroll contents and stack them at
 * fixed heights. They record each row in a dictionary or list keyed by the game object it shows,
 * so the later Update and RefreshSpecific calls can rewrite that row in place. Button listeners
 * created here call back into Master. The enemy animations run on string-named InvokeRepeating
 * timers that share the enemy size fields and the enemyTransitioning flag.
 * InitializeTutorialObjects and Initialize read Master's lists, so those lists must be filled
 * before either runs.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Xml.Serialization;
using SystemExtensions;
using UnityEngine.Purchasing;

/// <summary>
/// Derives from MonoBehaviour so it can use Instantiate, Destroy and the string-named Invoke
/// timers. The public fields are Inspector references that the methods below dereference without
/// null checks.
/// </summary>
public class UI : MonoBehaviour
{
    // External References
    public Master master;

    [Header("Mining")]
    public GameObject oreFab;
    public RectTransform oreContent;
    /// <summary>
    /// Height of one mining row; PopulateOre sizes the ore content to this times the ore count so
    /// the scroll range fits the rows exactly.
    /// </summary>
    public float       oreEntryHeight;
    /// <summary>
    /// Gold-cost badge prefab; it must carry an OreInventoryEntry because its amountText receives
    /// the formatted price.
    /// </summary>
    public GameObject moneyReqFab;

    /// <summary>
    /// Shared tile prefab used for ore and enchant inventory tiles and for every requirement icon
    /// in recipes, enchant entries and the upgrade box; it needs amountText, thumb and lockImage.
    /// </summary>
    public GameObject        oreInvFab;
    public RectTransform  oreInvContent;
    public RectTransform  enchantInvContent;
    /// <summary>
    /// Small image spawned over a weapon row's picture for each enchant drawn on that weapon.
    /// </summary>
    public GameObject enchantThumbPrefab;

    // Stat bars and texts
    public Image expBar;
    public Image HPBar;
    public Image energyBar;

    public Text levelText;
    public Text goldText;
    public Text HPText;
    public Text energyText;

    /// <summary>
    /// Flashes the HP display; UpdateHP runs it only outside battle while health is below maximum.
    /// </summary>
    public ColorFlasher hpFlasher;
    public ColorFlasher energyFlasher;

    // Forge Lists
    public RectTransform weaponsRecipeContent;
    public RectTransform armorRecipeContent;
    public RectTransform utilityRecipeContent;
    /// <summary>
    /// Its content is swapped between the weapon, armor and utility recipe contents by
    /// SwitchRecipeContent.
    /// </summary>
    public ScrollRect     recipeScroll;
    public GameObject     recipeEntryFab;
    /// <summary>
    /// Placeholder row prefab used when a list is empty; it needs an EquipmentInvEntry for its name
    /// and description texts.
    /// </summary>
    public GameObject emptySlotFab;

    public float recipeEntryHeight;

    public GameObject forgeRecipeButtons;

    // Forging Game
    public GameObject forge;
    public GameObject forgeFire;

    /// <summary>
    /// Filled straight from master.currentForgeTemp, so that value is read as a 0 to 1 fraction.
    /// </summary>
    public Image        forgeTempBar;
    public Image       forgeCompleteBar;
    public Slider       anvilSlider;
    public GameObject  anvilSliderBar;
    public Slider       oreGameSlider;

    // Play Panels
    public GameObject      battlePanel;
    public GameObject       minePanel;
    public GameObject    oreGamePanel;
    public GameObject        enchant;

    public GameObject forgeButtons;
    public GameObject inventoryButton;
    public GameObject    craftButton;
    public GameObject     backButton;

    [Header("Inventory")]
    public GameObject          equipmentFab;
    public GameObject inventoryEquipmentFab;

    /// <summary>
    /// Row height shared by the weapon, armor and utility inventory lists and their empty
    /// placeholders.
    /// </summary>
    public float  equipmentEntryHeight;

    public RectTransform weaponsInvContent;
    public RectTransform  armorInvContent;
    public RectTransform utilityInvContent;
    /// <summary>
    /// Its content is swapped among the three equipment inventory contents, kept in step with
    /// recipeScroll.
    /// </summary>
    public ScrollRect     forgeInvScroll;
    public GameObject     forgeInventoryButtons;

    /// <summary>
    /// Visibility of this list decides in ClickMainButton whether the ore inventory is shown again.
    /// </summary>
    public GameObject     enchantScroll;
    public RectTransform  enchantContent;

    /// <summary>
    /// Row height for enchant entries; PopulateEnchantments sizes enchantContent to this times the
    /// number of matching enchants.
    /// </summary>
    public float enchantEntryHeight;

    // Shop Gameobjects
    public GameObject shopButtons;
    public GameObject itemInvButton;
    public GameObject buyItemsButton;
    public RectTransform buyPotionsContent;
    public RectTransform  potionInvContent;
    public RectTransform buyMaterialsContent;
    public RectTransform  materialInvContent;
    public RectTransform   cashShopContent;
    public ScrollRect          shopInvScroll;
    public ScrollRect          shopBuyScroll;
    public GameObject          shopInvButtons;
    public GameObject          shopBuyButtons;
    public GameObject          shopEntryFab;
    public GameObject          itemInvFab;
    public GameObject          iapEntryFab;
    /// <summary>
    /// Row height for the potion, material and cash shop buy lists.
    /// </summary>
    public float   shopEntryHeight;
    /// <summary>
    /// Row height for the potion and material inventory lists and their placeholders.
    /// </summary>
    public float   itemInvHeight;

    [Header("Battle Page")]

    public GameObject battleStuff;

    public Image enemyHPFill;
    public Text enemyNameText;
    public Text battleStageText;
    public Text enemyHPText;
    public RectTransform enemyRectTransform;
    public Image enemyImage;

    public RectTransform attackCDObject;
    public Image attackCDFill;
    public Text attackAutoText;

    /// <summary>
    /// Prefab for a battle enchant button; it must carry a SpecialAttackOrganizer.
    /// </summary>
    public GameObject enchantButtonPrefab;

    /// <summary>
    /// Normal enemy height set by InitializeEnemy; every animation starts and ends by snapping back
    /// to it.
    /// </summary>
    float enemyOriginalSize;
    /// <summary>
    /// Height the current animation heads toward: 110% for an attack, 90% for a hit, 0 for death.
    /// </summary>
    float enemyTargetSize;
    /// <summary>
    /// True during the first phase of an animation (moving toward the target); false while
    /// returning to the normal height.
    /// </summary>
    bool enemyTransitioning;

    public RectTransform stagesContent;
    public GameObject stageFab;
    public Vector2 stageButtonSize;
    public GameObject stagePicker;

    /// <summary>
    /// One shared dialog reused by Notify, Warning and Choice, so opening one replaces whatever it
    /// was showing.
    /// </summary>
    public NoticeWarningOrganizer notificationBox;
    public FadeOrangizer fadeMessageBox;

    public GameObject damageTextFab;
    /// <summary>
    /// Parent for floating damage texts, so they render within the background's hierarchy.
    /// </summary>
    public Transform BG;

    /// <summary>
    /// Lists weapon names in weaponInventory order; its selected index is used directly as an index
    /// into that list.
    /// </summary>
    public Dropdown weaponPickDD;
    public NoticeWarningOrganizer weaponPickNotice;

    /// <summary>
    /// Same index contract as weaponPickDD, used to choose the weapon to sharpen.
    /// </summary>
    public Dropdown weaponSharpenPickDD;
    public NoticeWarningOrganizer weaponSharpenPickNotice;


    // Equipment Action Box
    public EquipmentActionBoxOrganizer equipmentActionBox;
    /// <summary>
    /// Equipment whose action box was last opened; the box's listeners and ConfirmRecycle read it
    /// at click time, not when the box was built.
    /// </summary>
    WeaponCrafter.Equipment currentModifyingEquipment;

    /// <summary>
    /// Material chosen in the item inventory; set by OpenWeaponChooseNotice and consumed by
    /// ConfirmMaterialWeaponPick.
    /// </summary>
    WeaponCrafter.Material currentlyAttachingMaterial;

    /// <summary>
    /// Number of stage buttons already created; RefreshStages only appends buttons from this count
    /// up to master.maxBattleStage and never rebuilds earlier ones.
    /// </summary>
    int stageFabCount = 0;

    public RectTransform oreGameCircle;
    public Image oreGameMine;

    public GameObject battleNextStageButton;

    /// <summary>
    /// Root of the sharpening mini-game, shown by ShowSharpeningGame and hidden by
    /// EndSwordSharpeningGame.
    /// </summary>
    public GameObject weaponSharpeningGame;
    public Image weaponSharpeningImage;
    public RectTransform daggerRect;
    public RectTransform shortSwordRect;
    public RectTransform scimitarRect;
    public RectTransform battleAxeRect;
    public RectTransform greatAxeRect;
    public RectTransform greatSwordRect;
    public RectTransform spearRect;
    public RectTransform morningStarRect;
    public RectTransform wandRect;
    public Text sharpTimeText;
    public Text sharpPercentText;

    /// <summary>
    /// Filled from master.GetStatsString by UpdateStatsText.
    /// </summary>
    public Text statsText;
    public Text battleStageProgressText;

    [Header("Tutorial Pages")]
    public CanvasGroup tutorialGroup;

    /// <summary>
    /// Each object's name must exactly match a Master.TutorialState member, because
    /// InitializeTutorialObjects parses the name with Enum.Parse, which throws on an unknown name.
    /// </summary>
    public GameObject[] tutorialObjects;
    /// <summary>
    /// Compared by GameObject name in DisableAllTutorialButtons to choose the one button left
    /// usable.
    /// </summary>
    public Button[] tutorialButtons;

    public GameObject tutorialForgeButtons;
    public GameObject tutorialShopButtons;

    public GameObject tutFI;
    public GameObject tutCRAFT;
    public GameObject tutBACK;
    public GameObject tutSI;
    public GameObject tutBUY;

    /// <summary>
    /// Maps a tutorial state to the panel shown for it; a state with no entry ends the tutorial in
    /// SwitchTutorialState.
    /// </summary>
    Dictionary<Master.TutorialState, GameObject> tutorialObjectNameDictionary = new Dictionary<Master.TutorialState, GameObject>();
    /// <summary>
    /// Panel currently shown; Initialize marks that no panel has been shown yet.
    /// </summary>
    Master.TutorialState lastTutorialState;

    #region Dictionaries for Reference

    /// <summary>
    /// Main navigation buttons switched together by ToggleButtonsEnabled, for example while
    /// sharpening or after the tutorial.
    /// </summary>
    public List<Button> mainButtons                          = new List<Button>();
    /// <summary>
    /// Filled once by PopulateOre from master.oreList; UpdateSpecificOre and related calls index it
    /// directly and throw KeyNotFoundException for an ore that was not populated.
    /// </summary>
    Dictionary<WeaponCrafter.Ore              , OreEntry>     oreEntries = new Dictionary<WeaponCrafter.Ore              , OreEntry>();
    /// <summary>
    /// Ore inventory tiles, filled alongside oreEntries and used by UpdateSpecificOreInvEntry and
    /// UnlockOre.
    /// </summary>
    Dictionary<WeaponCrafter.Ore              , OreInventoryEntry>     oreInvEntries = new Dictionary<WeaponCrafter.Ore              , OreInventoryEntry>();
    /// <summary>
    /// Enchant material tiles from PopulateEnchantInventory, updated by
    /// UpdateSpecificEnchantInventoryEntry.
    /// </summary>
    Dictionary<WeaponCrafter.EnchantMaterial              , OreInventoryEntry>     enchantInvEntries = new Dictionary<WeaponCrafter.EnchantMaterial              , OreInventoryEntry>();
    /// <summary>
    /// Recipe rows kept only so PopulateForgeRecipes can destroy them before rebuilding.
    /// </summary>
    List<GameObject>                                           recipeEntries   = new List<GameObject>();
    /// <summary>
    /// Enchant rows destroyed and rebuilt on each PopulateEnchantments call.
    /// </summary>
    List<GameObject>                                           enchantEntries  = new List<GameObject>();

    /// <summary>
    /// Rebuilt wholesale by RefreshWeapons. When the inventory is empty it holds one entry keyed by
    /// a new Weapon for the placeholder row, so the next refresh destroys that row as well.
    /// </summary>
    Dictionary<WeaponCrafter.Weapon           , EquipmentInvEntry> weaponInvEntries  = new Dictionary<WeaponCrafter.Weapon, EquipmentInvEntry>();
    Dictionary<WeaponCrafter.Armor            , EquipmentInvEntry> armorInvEntries   = new Dictionary<WeaponCrafter.Armor, EquipmentInvEntry>();
    Dictionary<WeaponCrafter.Utility          , EquipmentInvEntry> utilityInvEntries = new Dictionary<WeaponCrafter.Utility, EquipmentInvEntry>();

    List<GameObject>                                             shopEntries = new List<GameObject>();
    /// <summary>
    /// Potion rows keyed by the potions in master.potionInventory, plus a fresh Potion key for the
    /// placeholder when empty.
    /// </summary>
    Dictionary<WeaponCrafter.Potion           , EquipmentInvEntry> potionInvEntries   = new Dictionary<WeaponCrafter.Potion, EquipmentInvEntry>();
    Dictionary<WeaponCrafter.Material         , EquipmentInvEntry> materialInvEntries = new Dictionary<WeaponCrafter.Material, EquipmentInvEntry>();

    /// <summary>
    /// Battle enchant buttons keyed by enchant, rebuilt by RefreshEnchantButtons and read by
    /// UpdateEnchantCDFill.
    /// </summary>
    Dictionary<WeaponCrafter.Enchant, SpecialAttackOrganizer> enchantButtons = new Dictionary<WeaponCrafter.Enchant, SpecialAttackOrganizer>();

    #endregion

    /// <summary>
    /// Builds the state-to-panel map from the tutorial objects' names and marks that no panel is
    /// shown yet. Dictionary.Add throws on a repeated key, so a second call, or two objects with
    /// the same name, raises ArgumentException.
    /// </summary>
    public void InitializeTutorialObjects()
    {
        for (int i = 0; i < tutorialObjects.Length; i++)
        {
            // The cast is valid only because Enum.Parse returns a boxed Master.TutorialState when
            // given that enum type.
            tutorialObjectNameDictionary.Add((Master.TutorialState)Enum.Parse(typeof(Master.TutorialState), tutorialObjects[i].name), tutorialObjects[i]);
        }

        lastTutorialState = Master.TutorialState.Initialize;
    }

    /// <summary>
    /// Disables all tutorial buttons on the UI except the exception.
    /// Use when you want to disable all but one.
    /// </summary>
    /// <param name="exception">The name of the exception object.</param>
    public void DisableAllTutorialButtons(string exception)
    {
        // Walks every tutorial button and sets each one's interactable state, so a call with a
        // name that matches no button leaves all of them disabled.
        for (int i = 0; i < tutorialButtons.Length; i++)
        {
            // The match is an exact, case-sensitive comparison against the GameObject's name.
            if (tutorialButtons[i].gameObject.name != exception)
            {
                tutorialButtons[i].interactable = false;
            }
            else
            {
                tutorialButtons[i].interactable = true;
            }
        }
    }

    /// <summary>
    /// Shows the panel for the new state and hides the one shown before it. A state without a
    /// registered panel instead ends the tutorial and resets Master's tutorial flags.
    /// </summary>
    public void SwitchTutorialState(Master.TutorialState state)
    {
        // A null result, not an exception, means the state has no panel; the else branch relies on
        // this.
        GameObject go = GetTutorialObject(state);

        if (go != null)
        {
            // On the first switch there is no earlier panel to hide. After that, lastTutorialState
            // only ever holds a state that had a panel, so lastGo is found.
            if (lastTutorialState != Master.TutorialState.Initialize)
            {
                GameObject lastGo = GetTutorialObject(lastTutorialState);
                lastGo.SetActive(false);
                go.SetActive(true);
            }
            else
            {
                go.SetActive(true);
            }

            // Updated only when a panel exists, so a state that ends the tutorial is never
            // remembered here.
            lastTutorialState = state;
        }
        else
        {
            // Ends the tutorial: stops the overlay from catching clicks, hides it, gives the main
            // buttons back and marks Master as out of the tutorial.
            tutorialGroup.blocksRaycasts = false;
            tutorialGroup.gameObject.SetActive(false);
            ToggleButtonsEnabled(true);
            master.inTutorial = false;
            master.tutorialState = Master.TutorialState.Off;
        }
    }

    /// <summary>
    /// Uses ContainsKey before reading so an unknown state returns null instead of throwing.
    /// </summary>
    private GameObject GetTutorialObject(Master.TutorialState state)
    {
        if (tutorialObjectNameDictionary.ContainsKey(state))
        {
            return tutorialObjectNameDictionary[state];
        }

        return null;
    }

    /// <summary>
    /// Needs an Image on the tutorial group's object. Color is a struct, so a new color with the
    /// old RGB and the new alpha is built and assigned back; changing the copy alone would have no
    /// effect.
    /// </summary>
    public void ChangeTutorialPanelAlpha(float a)
    {
        Color col = tutorialGroup.gameObject.GetComponent<Image>().color;
        tutorialGroup.gameObject.GetComponent<Image>().color = new Color(col.r, col.g, col.b, a);
    }

    /// <summary>
    /// The Populate steps create the rows and fill the dictionaries that the later refresh and
    /// update calls look into. PopulateOre and PopulateEnchantInventory never clear their
    /// dictionaries, so a second Initialize throws from Dictionary.Add.
    /// </summary>
    public void Initialize()
    {
        PopulateOre();
        PopulateEnchantInventory();
        PopulateForgeRecipes();
        PopulateShop();

        // Rebuilds all five inventory lists, which clear their own old rows first.
        RefreshAllInventory();

        RefreshStages();

        UpdateAllStatBars();
        UpdateLevel();
        UpdateGold();
    }

    /// <summary>
    /// Spawns one floating text under BG. Its direction has a random component in -1 to 1 on each
    /// axis, scaled by 20, so each axis gets at most 20 units; the FadeOrangizer's Fling then moves
    /// the text.
    /// </summary>
    public void DamageText(string text)
    {
        GameObject go = Instantiate(damageTextFab, BG);
        FadeOrangizer f = go.GetComponent<FadeOrangizer>();
        f.messageText.text = text;
        f.group.alpha = 1;
        f.direction = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * 20;
        f.Fling();
    }

    /// <summary>
    /// Shows the fade box at full opacity and starts the fade after a delay that grows with the
    /// message length. For a 20-character message the wait is 20 × 0.02 = 0.4 s; then alpha falls
    /// 0.04 every 0.02 s, about 25 ticks or 0.5 s until hidden.
    /// </summary>
    public void FadeMessage(string message, float heightRatio)
    {
        // Cancels any running fade first, so a new message restarts the delay instead of being
        // faded by the previous timer.
        CancelInvoke("FadeOutMessage");
        RectTransform rt = fadeMessageBox.GetComponent<RectTransform>();
        // Height is a fraction of 1920 units; for example 0.05 gives a box 96 units tall while the
        // width is kept.
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1920 * heightRatio);
        fadeMessageBox.messageText.text = message;
        fadeMessageBox.gameObject.SetActive(true);
        fadeMessageBox.group.alpha = 1;

        InvokeRepeating("FadeOutMessage", message.Length * 0.02f, 0.02f);
    }

    /// <summary>
    /// Repeating tick started by FadeMessage; it lowers alpha until it is no longer above zero,
    /// then pins it to 0, hides the box and stops its own timer.
    /// </summary>
    void FadeOutMessage()
    {
        if (fadeMessageBox.group.alpha > 0)
        {
            fadeMessageBox.group.alpha -= 0.04f;
        }
        else
        {
            // Repeated float subtraction may not land exactly on zero, so the alpha is set to 0
            // explicitly before hiding.
            fadeMessageBox.group.alpha = 0;
            fadeMessageBox.gameObject.SetActive(false);
            CancelInvoke("FadeOutMessage");
        }
    }

    /// <summary>
    /// Shows a one-button notice in the shared box, with the close button wired to hide it again.
    /// </summary>
    public void Notify(string message, float heightRatio)
    {
        notificationBox.gameObject.SetActive(true);
        notificationBox.InitializeNotificationBox();
        // RemoveAllListeners clears only listeners added at runtime, so the close handlers from
        // earlier calls do not pile up while Inspector-assigned ones stay.
        notificationBox.closeButton.onClick.RemoveAllListeners();
        notificationBox.closeButton.onClick.AddListener(delegate
        {
            notificationBox.gameObject.SetActive(false);
        });
        notificationBox.mainText.text = message;
        RectTransform rt = notificationBox.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1920 * heightRatio);
    }

    /// <summary>
    /// Same wiring as Choice except for the box layout it initializes. Neither confirm nor deny
    /// hides the box on its own; the actions passed in must close it, as CloseNotificationBox and
    /// ConfirmRecycle do.
    /// </summary>
    public void Warning(string message, float heightRatio, UnityAction confirm , UnityAction deny)
    {
        notificationBox.gameObject.SetActive(true);
        notificationBox.InitializeWarningBox();
        // Both buttons are cleared before new handlers are added, so a confirm from an earlier
        // dialog cannot fire for this one.
        notificationBox.denyButton.onClick.RemoveAllListeners();
        notificationBox.confirmButton.onClick.RemoveAllListeners();
        notificationBox.denyButton.onClick.AddListener(deny);
        notificationBox.confirmButton.onClick.AddListener(confirm);

        notificationBox.mainText.text = message;
        RectTransform rt = notificationBox.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1920 * heightRatio);
    }

    /// <summary>
    /// Two-button dialog set up with InitializeChoiceBox; the rest matches Warning, including that
    /// the callbacks must close the box themselves.
    /// </summary>
    public void Choice(string message, float heightRatio, UnityAction confirm, UnityAction deny)
    {
        notificationBox.gameObject.SetActive(true);
        notificationBox.InitializeChoiceBox();
        notificationBox.denyButton.onClick.RemoveAllListeners();
        notificationBox.confirmButton.onClick.RemoveAllListeners();
        notificationBox.denyButton.onClick.AddListener(deny);
        notificationBox.confirmButton.onClick.AddListener(confirm);

        notificationBox.mainText.text = message;
        RectTransform rt = notificationBox.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1920 * heightRatio);
    }

    /// <summary>
    /// Replaces the stats text with the string Master builds; nothing here formats it.
    /// </summary>
    public void UpdateStatsText()
    {
        statsText.text = master.GetStatsString();
    }

    /// <summary>
    /// The denominator is fixed at 10; for example a progress of 3 shows "3/10".
    /// </summary>
    public void UpdateStageProgText(int progress)
    {
        battleStageProgressText.text = "Stage Progress:\n" + progress + "/10";
    }

    /// <summary>
    /// Widens the stage strip to fit master.maxBattleStage buttons and appends buttons only for
    /// stages not yet created, so stages are added as the maximum grows but never removed.
    /// </summary>
    public void RefreshStages()
    {
        // Content width is one button width per stage; for example 12 stages of 200 units give
        // 2400.
        stagesContent.sizeDelta = new Vector2(stageButtonSize.x * master.maxBattleStage, stagesContent.sizeDelta.y);

        while (stageFabCount < master.maxBattleStage)
        {
            // A fresh local per loop pass, so each button's closure keeps its own stage number. A
            // lambda reading stageFabCount would see the field's value at click time instead.
            int actualStage = stageFabCount + 1;
            GameObject go = Instantiate(stageFab, stagesContent);
            Text t = go.GetComponentInChildren<Text>();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = stageButtonSize;
            // Buttons sit side by side from the left edge, centered at w/2 + w × index; with w =
            // 200 stage 1 is at x = 100 and stage 2 at x = 300.
            rt.anchoredPosition = new Vector2((stageButtonSize.x / 2) + stageButtonSize.x * stageFabCount, 0);
            t.text = "Stage\n" + actualStage;

            // Clicking a stage starts that battle through Master with the stage captured above.
            go.GetComponent<Button>().onClick.AddListener(delegate
            {
                master.StartBattle(actualStage);
            });

            // Advancing the counter after each button is what keeps later RefreshStages calls from
            // duplicating buttons.
            stageFabCount++;
        }
    }

    /// <summary>
    /// Shifts the strip left by the whole width of all stage buttons, for example 200 × 12 = -2400,
    /// to bring the highest stages toward view; the vertical position is kept.
    /// </summary>
    public void JumpToLastStage()
    {
        stagesContent.anchoredPosition = new Vector2(-stageButtonSize.x * master.maxBattleStage, stagesContent.anchoredPosition.y);
    }

    #region Shop

    /// <summary>
    /// Destroys and rebuilds the three shop buy lists. Prices are multiples of the gold reward for
    /// a stage equal to the player's level, so the list must be rebuilt for shown prices to follow
    /// a level change.
    /// </summary>
    public void PopulateShop()
    {
        // clear previous entries
        for (int i = 0; i < shopEntries.Count; i++)
        {
            // shopEntries holds the rows of all three buy lists, so this one loop clears potions,
            // materials and cash shop together.
            Destroy(shopEntries[i]);
        }
        
        shopEntries.Clear();

        // buy potions content
        double currentPrice = master.GetGoldRewardForStage(master.level);

        // The unit price, currentPrice, is the gold reward for a stage equal to master.level; each
        // item's price field multiplies it. The content is sized to one shopEntryHeight per
        // potion.
        buyPotionsContent.sizeDelta = new Vector2(buyPotionsContent.sizeDelta.x, master.basePotionList.Count * shopEntryHeight);

        for (int i = 0; i < master.basePotionList.Count; i++)
        {
            // Copied into a per-iteration local so the buy button's closure buys this potion
            // rather than whatever the loop variable last referred to.
            WeaponCrafter.Potion currentPotion = master.basePotionList[i];
            GameObject go = Instantiate(shopEntryFab, buyPotionsContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, shopEntryHeight);
            rt.anchoredPosition = new Vector2(0, -shopEntryHeight/2 - shopEntryHeight * i);

            inv.image.sprite = currentPotion.image;
            // Health potions are tinted red and any other type yellow, on top of the same sprite
            // field.
            inv.image.color = currentPotion.type == WeaponCrafter.Potion.Type.Health ? Color.red : Color.yellow;
            inv.nameText.text = currentPotion.name;
            inv.descriptionText.text = "Instantly restores " + currentPotion.effectAmount + "% of maximum" + (currentPotion.type                == WeaponCrafter.Potion.Type.Health ? " health."                                                         : " energy.");
            // Buying goes through Master; this class does not change gold or inventory itself.
            inv.equipButton.onClick.AddListener(delegate
            {
                master.BuyItem(currentPotion);
            });

            // The cost badge is sized from its holder: height is reqRect height / 1.2 and width
            // half of reqRect, so a 120 × 400 holder gives a 100 × 200 badge.
            float reqSize = inv.reqRect.rect.size.y / 1.2f;
            float reqWidth = inv.reqRect.rect.size.x / 2;

            GameObject goCost = Instantiate(moneyReqFab, inv.reqRect);
            OreInventoryEntry invCost = goCost.GetComponent<OreInventoryEntry>();
            RectTransform rtReq = goCost.GetComponent<RectTransform>();

            rtReq.anchoredPosition = new Vector2(0, 0);
            rtReq.sizeDelta = new Vector2(reqWidth, reqSize);

            // Shown cost is the stage gold reward times the potion's price multiplier; a reward of
            // 500 and a multiplier of 2 shows 1000, formatted by MakeString.
            invCost.amountText.text = (currentPrice * currentPotion.price).MakeString();

            // add to shopEntries so we can clear it later.
            shopEntries.Add(inv.gameObject);
        }

        // buy materials content
        buyMaterialsContent.sizeDelta = new Vector2(buyMaterialsContent.sizeDelta.x, master.baseMaterialList.Count * shopEntryHeight);

        // Rows are placed by list index i even though IAP materials are skipped, so a skipped
        // material leaves its slot blank, and the content height counts every material in the
        // list.
        for (int i = 0; i < master.baseMaterialList.Count; i++)
        {
            WeaponCrafter.Material currentMaterial = master.baseMaterialList[i];

            // Materials flagged isIAP are not sold here; a material reaches the player's inventory
            // through other paths such as BuyProduct.
            if (!currentMaterial.isIAP)
            {
                GameObject go = Instantiate(shopEntryFab, buyMaterialsContent);
                EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
                RectTransform rt = go.GetComponent<RectTransform>();

                rt.sizeDelta = new Vector2(rt.sizeDelta.x, shopEntryHeight);
                // Each row's center is half a row below the top plus one row per index; with
                // height 150, index 2 sits at y = -375.
                rt.anchoredPosition = new Vector2(0, -shopEntryHeight / 2 - shopEntryHeight * i);

                inv.image.sprite = currentMaterial.image;

                inv.nameText.text = currentMaterial.name;
                // The material type's enum name, lowercased, becomes the stat named in the
                // description.
                inv.descriptionText.text = "Increases the " + (currentMaterial.type.ToString().ToLower()) + " stat of a weapon. One use only.";
                inv.equipButton.onClick.AddListener(delegate
                {
                    master.BuyItem(currentMaterial);
                });

                float reqSize = inv.reqRect.rect.size.y / 1.2f;
                float reqWidth = inv.reqRect.rect.size.x / 2;

                GameObject goCost = Instantiate(moneyReqFab, inv.reqRect);
                OreInventoryEntry invCost = goCost.GetComponent<OreInventoryEntry>();
                RectTransform rtReq = goCost.GetComponent<RectTransform>();

                rtReq.anchoredPosition = new Vector2(0, 0);
                rtReq.sizeDelta = new Vector2(reqWidth, reqSize);

                invCost.amountText.text = (currentMaterial.price * currentPrice).MakeString();

                // add to shopEntries so we can clear it later.
                shopEntries.Add(inv.gameObject);
            }
        }

        // buy cash shop content
        cashShopContent.sizeDelta = new Vector2(cashShopContent.sizeDelta.x, master.baseIAPList.Count * shopEntryHeight);

        // Builds one IAPButton row per entry in master.baseIAPList; purchases are handled by Unity
        // IAP, not by a gold check here.
        for (int i = 0; i < master.baseIAPList.Count; i++)
        {
            WeaponCrafter.InAppPurchase currentIAP = master.baseIAPList[i];

            GameObject go = Instantiate(iapEntryFab, cashShopContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();
            // The IAPButton sits on the row's equip button object, so that prefab part must carry
            // the component.
            IAPButton iap = inv.equipButton.gameObject.GetComponent<IAPButton>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, shopEntryHeight);
            rt.anchoredPosition = new Vector2(0, -shopEntryHeight / 2 - shopEntryHeight * i);

            inv.image.sprite = currentIAP.image;

            inv.nameText.text = currentIAP.displayName;
            // The IAP entry's name is used as the store product id, so it must match a product
            // defined in the IAP catalog.
            iap.productId = currentIAP.name;

            // Gold packs show an amount scaled by the same level-based unit price as the other buy
            // lists. Types other than Gold and WeaponStone keep the prefab's description text.
            if (currentIAP.type == WeaponCrafter.InAppPurchase.Type.Gold)
            {
                inv.descriptionText.text = (currentPrice * currentIAP.amount).MakeString() + " coins.";
            }

            if (currentIAP.type == WeaponCrafter.InAppPurchase.Type.WeaponStone)
            {
                inv.descriptionText.text = "Use on a weapon to make it +10 instantly.";
            }

            // Master grants the contents only after Unity IAP reports a completed purchase; the
            // Product argument is ignored and the captured entry is passed instead.
            iap.onPurchaseComplete.AddListener(delegate (Product productData) { master.BuyProduct(currentIAP); });
            
            // Kept in shopEntries so the next PopulateShop destroys it along with the other rows.
            shopEntries.Add(inv.gameObject);
        }
    }

    #endregion

    #region Minery

    /// <summary>
    /// Populate the Ore UI content.
    /// </summary>
    void PopulateOre()
    {
        // Stacks one mining row per ore and fills a two-row inventory grid from the same list. The
        // content is exactly tall enough for all rows.
        oreContent.sizeDelta = new Vector2(oreContent.sizeDelta.x, oreEntryHeight * master.oreList.Count);

        // Each grid tile is half the content height, and the columns come from dividing the width
        // by ceil(count / 2).
        float yh = oreInvContent.rect.size.y / 2;
        // Seven ores need ceil(3.5) = 4 columns, so an 800-unit-wide content gives 200-unit tiles.
        float xw = oreInvContent.rect.size.x / Mathf.CeilToInt((float)master.oreList.Count / 2);

        // Left edge of the content rect in its own local space; column centers are measured from
        // here.
        float startX = oreInvContent.rect.center.x - oreInvContent.rect.size.x / 2;
        bool goUp = true;
        // Column index starts at half a column so tiles are placed by their centers: column 0 at
        // startX + 0.5 × xw.
        float countX = 0.5f;

        for (int i = 0; i < master.oreList.Count; i++)
        {
            WeaponCrafter.Ore currentOre = master.oreList[i];
            GameObject go = Instantiate(oreFab, oreContent);
            OreEntry oreEntry = go.GetComponent<OreEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();
            
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, oreEntryHeight);
            // Rows stack downward from the top, centered at -h/2 - h × i.
            rt.anchoredPosition = new Vector2(0, (-oreEntryHeight / 2) - (oreEntryHeight * i));

            oreEntry.oreImage.sprite = currentOre.image;
            oreEntry.nameText.text = currentOre.name;
            oreEntry.statusText.text = "Ready to mine!";
            oreEntry.descriptionText.text = "Cooldown: " + currentOre.baseTime.ToString("n1") + " seconds.\nEnergy: " + currentOre.energyCost;
            // The mining button passes its own captured ore to Master.MineOre.
            oreEntry.oreButton.onClick.AddListener(delegate
            {
                master.MineOre(currentOre);
            });

            // Ores the player's level already reaches start unlocked; higher ones keep the lock
            // panel with the required level until UnlockOre hides it.
            if (master.level >= currentOre.level)
            {
                oreEntry.lockPanel.SetActive(false);
            }
            else
            {
                oreEntry.lockText.text = "Unlocks at level " + currentOre.level + ".";
            }

            // Registered so UpdateSpecificOre, UpdateSpecificOreTime and UnlockOre can find this
            // row by ore.
            oreEntries.Add(currentOre, oreEntry);

            // inventory stuff
            GameObject goInv = Instantiate(oreInvFab, oreInvContent);
            OreInventoryEntry oreInvEntry = goInv.GetComponent<OreInventoryEntry>();
            RectTransform rtInv = goInv.GetComponent<RectTransform>();

            // Tiles fill each column top then bottom. With yh = 100, ore 0 is at (startX + 0.5xw,
            // 50), ore 1 at (startX + 0.5xw, -50) and ore 2 at (startX + 1.5xw, 50).
            rtInv.anchoredPosition = new Vector2(startX + (countX * xw), goUp ? yh/2 : -yh/2);
            rtInv.sizeDelta = new Vector2(xw, yh);

            oreInvEntry.amountText.text = currentOre.amountOwned.MakeString();
            oreInvEntry.thumb.sprite = currentOre.thumbnailImage;

            // Same level test as the mining row, applied to the inventory tile's lock image.
            if (master.level >= currentOre.level)
            {
                oreInvEntry.lockImage.SetActive(false);
            }

            // Keyed by the same ore object as oreEntries, so both are found from one ore.
            oreInvEntries.Add(currentOre, oreInvEntry);

            // logic for row placement
            goUp = !goUp;

            // goUp has just flipped back to true only after a bottom tile, so the column advances
            // after every second tile.
            if (goUp)
            {
                countX++;
            }
        }
    }

    /// <summary>
    /// Lays out enchant material tiles in the same two-row, column-filling grid as the ore
    /// inventory, reusing the ore tile prefab.
    /// </summary>
    void PopulateEnchantInventory()
    {
        // Same tile sizing as PopulateOre: half the height by width / ceil(count / 2).
        float yh = enchantInvContent.rect.size.y / 2;
        float xw = enchantInvContent.rect.size.x / Mathf.CeilToInt((float)master.enchantMaterialList.Count / 2);

        float startX = enchantInvContent.rect.center.x - enchantInvContent.rect.size.x / 2;
        bool goUp = true;
        float countX = 0.5f;

        for (int i = 0; i < master.enchantMaterialList.Count; i++)
        {
            WeaponCrafter.EnchantMaterial currentMaterial = master.enchantMaterialList[i];

            // inventory stuff
            GameObject goInv = Instantiate(oreInvFab, enchantInvContent);
            OreInventoryEntry oreInvEntry = goInv.GetComponent<OreInventoryEntry>();
            RectTransform rtInv = goInv.GetComponent<RectTransform>();

            rtInv.anchoredPosition = new Vector2(startX + (countX * xw), goUp ? yh / 2 : -yh / 2);
            rtInv.sizeDelta = new Vector2(xw, yh);

            oreInvEntry.amountText.text = currentMaterial.amountOwned.MakeString();
            oreInvEntry.thumb.sprite = currentMaterial.thumbNail;
            // Enchant materials have no level gate, so every tile's lock image is hidden.
            oreInvEntry.lockImage.SetActive(false);

            // Keyed by material so UpdateSpecificEnchantInventoryEntry can refresh a single count.
            enchantInvEntries.Add(currentMaterial, oreInvEntry);

            // logic for row placement
            goUp = !goUp;

            if (goUp)
            {
                countX++;
            }
        }
    }

    /// <summary>
    /// Populates the enchant list with the enchants available for the equipment.
    /// </summary>
    /// <param name="e">The equipment to enchant.</param>
    void PopulateEnchantments(WeaponCrafter.Equipment e)
    {
        // clear previous entries
        for (int i = 0; i < enchantEntries.Count; i++)
        {
            // Old enchant rows are destroyed before rebuilding so the list shows only enchants for
            // the equipment just chosen.
            Destroy(enchantEntries[i].gameObject);
        }

        enchantEntries.Clear();

        // Armor is the fallback when the equipment is none of the three known subclasses, which
        // filters in armor enchants.
        WeaponCrafter.Enchant.Type enchantType = WeaponCrafter.Enchant.Type.Armor;

        if (e is WeaponCrafter.Weapon)
        {
            enchantType = WeaponCrafter.Enchant.Type.Weapon;
        }
        else if (e is WeaponCrafter.Armor)
        {
            enchantType = WeaponCrafter.Enchant.Type.Armor;
        }
        else if (e is WeaponCrafter.Utility)
        {
            enchantType = WeaponCrafter.Enchant.Type.Utility;
        }

        // Counts only the enchants that pass the type filter, so rows stack with no gaps and the
        // content height matches.
        int entryCount = 0;

        for (int i = 0; i < master.baseEnchantList.Count; i++)
        {
            WeaponCrafter.Enchant currentEnchant = master.baseEnchantList[i];

            // Only enchants whose type matches the equipment's kind get a row.
            if (currentEnchant.type == enchantType)
            {
                GameObject go = Instantiate(recipeEntryFab, enchantContent);
                RecipeEntry recipeEntry = go.GetComponent<RecipeEntry>();
                RectTransform rt = go.GetComponent<RectTransform>();

                rt.sizeDelta = new Vector2(rt.sizeDelta.x, enchantEntryHeight);
                rt.anchoredPosition = new Vector2(0, -enchantEntryHeight / 2 - enchantEntryHeight * entryCount);

                recipeEntry.image.sprite = currentEnchant.image;
                recipeEntry.nameText.text = currentEnchant.name;
                recipeEntry.descriptionText.text = currentEnchant.description;
                // Clicking starts the enchant through Master with both the equipment and this
                // enchant captured.
                recipeEntry.clickButton.onClick.AddListener(delegate
                {
                    master.StartEnchant(e, currentEnchant);
                });

                // Requirement icons go left to right from x = -200 in steps of 100; two materials
                // land at -200 and -100, and the Monster Soul icon at 0.
                float reqX = -200;
                float reqSize = recipeEntry.reqRect.rect.size.y / 1.2f;

                // required materials, then the monster souls
                for (int j = 0; j <= currentEnchant.requiredMaterials.Count; j++)
                {
                    // The loop runs once more than the material count; that extra pass adds the
                    // Monster Soul requirement.
                    WeaponCrafter.EnchantMaterial mat;
                    bool isSoul = false;

                    // Material requirements are looked up by name, so each required material's
                    // name must match an entry known to Master.
                    if (j < currentEnchant.requiredMaterials.Count)
                    {
                        mat = master.GetEnchantMaterialByName(currentEnchant.requiredMaterials[j].name);
                    }
                    else
                    {
                        // Every enchant also asks for Monster Souls, looked up by the fixed name
                        // "Monster Soul".
                        mat = master.GetEnchantMaterialByName("Monster Soul");
                        isSoul = true;
                    }

                    GameObject goReq = Instantiate(oreInvFab, recipeEntry.reqRect);
                    OreInventoryEntry matReq = goReq.GetComponent<OreInventoryEntry>();
                    RectTransform rtReq = goReq.GetComponent<RectTransform>();

                    rtReq.anchoredPosition = new Vector2(reqX, 0);
                    rtReq.sizeDelta = new Vector2(reqSize, reqSize);

                    matReq.lockImage.SetActive(false);
                    matReq.thumb.sprite = mat.thumbNail;

                    if (!isSoul)
                    {
                        matReq.amountText.text = currentEnchant.requiredMaterials[j].amount.ToString();
                    }
                    else
                    {
                        // The soul amount shown equals the player's level, for example 12 souls at
                        // level 12.
                        matReq.amountText.text = master.level.ToString();
                    }

                    // Step size matches the 100-unit spacing of the ore icons in the forge
                    // recipes.
                    reqX += 100;
                }

                // Tracked so the next call can destroy the row.
                enchantEntries.Add(recipeEntry.gameObject);
                entryCount++;
            }
        }

        // Sized after the loop because the number of matching enchants is only known once
        // filtering is done.
        enchantContent.sizeDelta = new Vector2(enchantContent.sizeDelta.x, entryCount * enchantEntryHeight);
    }

    /// <summary>
    /// Initialize the Forge window, creating equipment recipe entries.
    /// </summary>
    public void PopulateForgeRecipes()
    {
        // clear previous entries
        for (int i = 0; i < recipeEntries.Count; i++)
        {
            // Destroys the rows of all three recipe lists before rebuilding them.
            Destroy(recipeEntries[i]);
        }

        recipeEntries.Clear();

        // handle requirement creation
        WeaponCrafter.Ore coal = master.GetOreByName("Coal");
        // Every recipe uses Coal and Tin, looked up by name; a missing ore would fail when its
        // thumbnail is read below.
        WeaponCrafter.Ore tin = master.GetOreByName("Tin");
        // Base ore amount for the player's level, truncated to a whole number by the cast to long;
        // it is the Tin count, and Coal is derived from it.
        long recipeAmount = (long)master.GetOreReqForEquipment(master.level, 0);

        // we need to add a foreach for each type of equipment as they will draw from different dictionaries
        weaponsRecipeContent.sizeDelta = new Vector2(weaponsRecipeContent.sizeDelta.x, master.baseWeaponList.Count * recipeEntryHeight);

        // Each list gets its own loop because the three kinds come from different base lists and
        // use different description text.
        for (int i = 0; i < master.baseWeaponList.Count; i++)
        {
            WeaponCrafter.Weapon currentWeapon = master.baseWeaponList[i];

            GameObject go = Instantiate(recipeEntryFab, weaponsRecipeContent);
            RecipeEntry recipeEntry = go.GetComponent<RecipeEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, recipeEntryHeight);
            rt.anchoredPosition = new Vector2(0, -recipeEntryHeight/2 - recipeEntryHeight * i);

            recipeEntry.image.sprite = currentWeapon.image;
            recipeEntry.nameText.text = currentWeapon.name;
            // Power comes from Master.GetBaseEquipmentStat, not from the weapon's own power field.
            recipeEntry.descriptionText.text = "Power: " + master.GetBaseEquipmentStat(currentWeapon).MakeString() + "\nWeight: " + currentWeapon.weight.ToString("n1") + "\nEnchant Slots: " + currentWeapon.enchantSlots;
            recipeEntry.clickButton.onClick.AddListener(delegate
            {
                // The last argument is false here and true on the upgrade path in
                // OpenEquipmentActionBox.
                master.StartForge(currentWeapon, coal, tin, false);
            });

            // Requirement icons are square at reqRect height / 1.2.
            float reqSize = recipeEntry.reqRect.rect.size.y / 1.2f;


            // coal
            GameObject goOre = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReq = goOre.GetComponent<OreInventoryEntry>();
            RectTransform rtReq = goOre.GetComponent<RectTransform>();

            // Coal sits at x = -200 and Tin at -100; the gold badge goes in the right half at
            // reqWidth / 2.
            rtReq.anchoredPosition = new Vector2(-200, 0);
            rtReq.sizeDelta = new Vector2(reqSize, reqSize);

            oreReq.lockImage.SetActive(false);
            oreReq.thumb.sprite = coal.thumbnailImage;
            // Coal needs 1.5 times the Tin amount, rounded up: 10 Tin needs 15 Coal and 7 Tin
            // needs ceil(10.5) = 11.
            oreReq.amountText.text = Math.Ceiling(recipeAmount * 1.5).MakeString();

            // tin
            GameObject goOreTwo = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReqTwo = goOreTwo.GetComponent<OreInventoryEntry>();
            RectTransform rtReqTwo = goOreTwo.GetComponent<RectTransform>();

            rtReqTwo.anchoredPosition = new Vector2(-100, 0);
            rtReqTwo.sizeDelta = new Vector2(reqSize, reqSize);

            oreReqTwo.lockImage.SetActive(false);
            oreReqTwo.thumb.sprite = tin.thumbnailImage;
            oreReqTwo.amountText.text = recipeAmount.MakeString();

            // money
            float reqWidth = recipeEntry.reqRect.rect.size.x / 2;

            // The same gold formula appears in OpenEquipmentActionBox, called there with the
            // item's craftLevel and level instead of the player's level and -10.
            double recipePrice = master.GetCraftGoldCost(master.level, -10);

            GameObject goCost = Instantiate(moneyReqFab, recipeEntry.reqRect);
            OreInventoryEntry inv = goCost.GetComponent<OreInventoryEntry>();
            RectTransform rt2 = goCost.GetComponent<RectTransform>();

            // Placing the badge center at half its width puts it in the right half of a reqRect
            // centered at its pivot.
            rt2.anchoredPosition = new Vector2(reqWidth / 2, 0);
            rt2.sizeDelta = new Vector2(reqWidth, reqSize);

            inv.amountText.text = recipePrice.MakeString();

            recipeEntries.Add(recipeEntry.gameObject);
        }

        // armor
        armorRecipeContent.sizeDelta = new Vector2(armorRecipeContent.sizeDelta.x, master.baseArmorList.Count * recipeEntryHeight);

        // Armor rows repeat the weapon layout and requirements; only the description and forge
        // target differ.
        for (int i = 0; i < master.baseArmorList.Count; i++)
        {
            WeaponCrafter.Armor currentArmor = master.baseArmorList[i];

            GameObject go = Instantiate(recipeEntryFab, armorRecipeContent);
            RecipeEntry recipeEntry = go.GetComponent<RecipeEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, recipeEntryHeight);
            rt.anchoredPosition = new Vector2(0, -recipeEntryHeight/2 - recipeEntryHeight * i);

            recipeEntry.image.sprite = currentArmor.image;
            recipeEntry.nameText.text = currentArmor.name;
            // Weight is shown unformatted here, while weapons use "n1".
            recipeEntry.descriptionText.text = "Weight: " + currentArmor.weight + "\nDefense: " + master.GetBaseEquipmentStat(currentArmor).MakeString();
            recipeEntry.clickButton.onClick.AddListener(delegate
            {
                master.StartForge(currentArmor, coal, tin, false);
            });

            float reqSize = recipeEntry.reqRect.rect.size.y / 1.2f;

            // coal
            GameObject goOre = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReq = goOre.GetComponent<OreInventoryEntry>();
            RectTransform rtReq = goOre.GetComponent<RectTransform>();

            rtReq.anchoredPosition = new Vector2(-200, 0);
            rtReq.sizeDelta = new Vector2(reqSize, reqSize);

            oreReq.lockImage.SetActive(false);
            oreReq.thumb.sprite = coal.thumbnailImage;
            oreReq.amountText.text = Math.Ceiling(recipeAmount * 1.5).MakeString();

            // tin
            GameObject goOreTwo = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReqTwo = goOreTwo.GetComponent<OreInventoryEntry>();
            RectTransform rtReqTwo = goOreTwo.GetComponent<RectTransform>();

            rtReqTwo.anchoredPosition = new Vector2(-100, 0);
            rtReqTwo.sizeDelta = new Vector2(reqSize, reqSize);

            oreReqTwo.lockImage.SetActive(false);
            oreReqTwo.thumb.sprite = tin.thumbnailImage;
            oreReqTwo.amountText.text = recipeAmount.MakeString();

            // money
            float reqWidth = recipeEntry.reqRect.rect.size.x / 2;

            double recipePrice = master.GetCraftGoldCost(master.level, -10);

            GameObject goCost = Instantiate(moneyReqFab, recipeEntry.reqRect);
            OreInventoryEntry inv = goCost.GetComponent<OreInventoryEntry>();
            RectTransform rt2 = goCost.GetComponent<RectTransform>();

            rt2.anchoredPosition = new Vector2(reqWidth/2, 0);
            rt2.sizeDelta = new Vector2(reqWidth, reqSize);

            inv.amountText.text = recipePrice.MakeString();

            recipeEntries.Add(recipeEntry.gameObject);
        }

        // Utilities
        utilityRecipeContent.sizeDelta = new Vector2(utilityRecipeContent.sizeDelta.x, master.baseUtilityList.Count * recipeEntryHeight);

        // Utility rows share the same Coal, Tin and gold requirements as weapons and armor.
        for (int i = 0; i < master.baseUtilityList.Count; i++)
        {
            WeaponCrafter.Utility currentUtility = master.baseUtilityList[i];

            GameObject go = Instantiate(recipeEntryFab, utilityRecipeContent);
            RecipeEntry recipeEntry = go.GetComponent<RecipeEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, recipeEntryHeight);
            rt.anchoredPosition = new Vector2(0, -recipeEntryHeight / 2 - recipeEntryHeight * i);

            recipeEntry.image.sprite = currentUtility.image;
            recipeEntry.nameText.text = currentUtility.name;

            // This stat is shown only for Weapon Sharpener rows; pickaxes show an ore percentage
            // instead.
            double stat = master.GetBaseEquipmentStat(currentUtility);

            // The description depends on a substring of the name; a utility whose name has neither
            // substring keeps the prefab's description.
            if (currentUtility.name.Contains("Pickaxe"))
            {
                // Recipe preview uses the player's level, upgrade level 0 and quality 1, whereas
                // inventory rows pass the item's own craftLevel, level and qualityMultiplier.
                double oreP = master.GetExtraOrePercentFromPickAxe(master.level, 0, 1f);
                recipeEntry.descriptionText.text = "Extra Ore: " + oreP.ToString("n2") + "%";
            }

            // Checked after the Pickaxe test, so a name with both substrings would show the
            // sharpener text.
            if (currentUtility.name.Contains("Weapon Sharpener"))
            {
                recipeEntry.descriptionText.text = "Potential: +" + stat.ToString("n0");
            }

            recipeEntry.clickButton.onClick.AddListener(delegate
            {
                master.StartForge(currentUtility, coal, tin, false);
            });

            float reqSize = recipeEntry.reqRect.rect.size.y / 1.2f;

            // coal
            GameObject goOre = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReq = goOre.GetComponent<OreInventoryEntry>();
            RectTransform rtReq = goOre.GetComponent<RectTransform>();

            rtReq.anchoredPosition = new Vector2(-200, 0);
            rtReq.sizeDelta = new Vector2(reqSize, reqSize);

            oreReq.lockImage.SetActive(false);
            oreReq.thumb.sprite = coal.thumbnailImage;
            oreReq.amountText.text = Math.Ceiling(recipeAmount * 1.5).MakeString();

            // tin
            GameObject goOreTwo = Instantiate(oreInvFab, recipeEntry.reqRect);
            OreInventoryEntry oreReqTwo = goOreTwo.GetComponent<OreInventoryEntry>();
            RectTransform rtReqTwo = goOreTwo.GetComponent<RectTransform>();

            rtReqTwo.anchoredPosition = new Vector2(-100, 0);
            rtReqTwo.sizeDelta = new Vector2(reqSize, reqSize);

            oreReqTwo.lockImage.SetActive(false);
            oreReqTwo.thumb.sprite = tin.thumbnailImage;
            oreReqTwo.amountText.text = recipeAmount.MakeString();

            // money
            float reqWidth = recipeEntry.reqRect.rect.size.x / 2;

            double recipePrice = master.GetCraftGoldCost(master.level, -10);

            GameObject goCost = Instantiate(moneyReqFab, recipeEntry.reqRect);
            OreInventoryEntry inv = goCost.GetComponent<OreInventoryEntry>();
            RectTransform rt2 = goCost.GetComponent<RectTransform>();

            rt2.anchoredPosition = new Vector2(reqWidth / 2, 0);
            rt2.sizeDelta = new Vector2(reqWidth, reqSize);

            inv.amountText.text = recipePrice.MakeString();

            recipeEntries.Add(recipeEntry.gameObject);
        }
    }

    #endregion

    #region Inventory

    /// <summary>
    /// Destroys every potion row and rebuilds one row per entry in master.potionInventory, or a
    /// single placeholder when it is empty.
    /// </summary>
    public void RefreshPotions()
    {
        // Keys are copied to a list first, then each row's object is destroyed through its
        // dictionary entry.
        List<WeaponCrafter.Potion> keysForAction = potionInvEntries.Keys.ToList();

        for (int i = 0; i < keysForAction.Count; i++)
        {
            Destroy(potionInvEntries[keysForAction[i]].gameObject);
        }

        // Clearing drops the placeholder key too, so no stale entry survives a refresh.
        potionInvEntries.Clear();

        // set content height first
        potionInvContent.sizeDelta = new Vector2(potionInvContent.sizeDelta.x, master.potionInventory.Count * itemInvHeight);

        // Row order follows the dictionary's enumeration order, not the order the potions were
        // bought.
        List<WeaponCrafter.Potion> keys = master.potionInventory.Keys.ToList();

        for (int i = 0; i < keys.Count; i++)
        {
            WeaponCrafter.Potion currentPotion = keys[i];

            GameObject go = Instantiate(itemInvFab, potionInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, itemInvHeight);
            rt.anchoredPosition = new Vector2(0, -itemInvHeight / 2 - itemInvHeight * i);

            inv.image.sprite = currentPotion.image;
            inv.image.color = currentPotion.type == WeaponCrafter.Potion.Type.Health ? Color.red : Color.yellow;
            // Shows the count held, for example "Health Potion x3", read from
            // master.potionInventory.
            inv.nameText.text = currentPotion.name + " x" + master.potionInventory[currentPotion];
            inv.descriptionText.text = "Instantly restores " + currentPotion.effectAmount + "% of maximum" + (currentPotion.type == WeaponCrafter.Potion.Type.Health ? " health." : " energy.");
            inv.equipButton.onClick.AddListener(delegate
            {
                master.UsePotion(currentPotion);
            });

            potionInvEntries.Add(currentPotion, inv);
        }

        // With no potions, the content shrinks to one row and shows a placeholder keyed by a new
        // Potion so the next refresh destroys it.
        if (keys.Count == 0)
        {
            potionInvContent.sizeDelta = new Vector2(potionInvContent.sizeDelta.x, itemInvHeight);

            GameObject go = Instantiate(emptySlotFab, potionInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, itemInvHeight);
            rt.anchoredPosition = new Vector2(0, -itemInvHeight / 2);

            inv.nameText.text = "No potions yet!";
            inv.descriptionText.text = "You don't have any potions in your inventory.";

            // The placeholder's key is a fresh object, so RefreshSpecificPotion can never match
            // it.
            potionInvEntries.Add(new WeaponCrafter.Potion(), inv);
        }
    }

    /// <summary>
    /// Updates only the count in the name. The potion must already have a row and an entry in
    /// master.potionInventory; otherwise the indexer throws KeyNotFoundException and a full
    /// RefreshPotions is needed.
    /// </summary>
    public void RefreshSpecificPotion(WeaponCrafter.Potion potion)
    {
        // Looks the row up by the same potion object used as the key in RefreshPotions.
        EquipmentInvEntry inv = potionInvEntries[potion];

        inv.nameText.text = potion.name + " x" + master.potionInventory[potion];
    }

    /// <summary>
    /// Rebuilds the material rows the same way RefreshPotions does, from master.materialInventory.
    /// </summary>
    public void RefreshMaterials()
    {
        List<WeaponCrafter.Material> keysForAction = materialInvEntries.Keys.ToList();

        for (int i = 0; i < keysForAction.Count; i++)
        {
            Destroy(materialInvEntries[keysForAction[i]].gameObject);
        }

        materialInvEntries.Clear();

        // set content height first
        materialInvContent.sizeDelta = new Vector2(materialInvContent.sizeDelta.x, master.materialInventory.Count * itemInvHeight);

        List<WeaponCrafter.Material> keys = master.materialInventory.Keys.ToList();

        for (int i = 0; i < keys.Count; i++)
        {
            WeaponCrafter.Material currentMaterial = keys[i];

            GameObject go = Instantiate(itemInvFab, materialInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, itemInvHeight);
            rt.anchoredPosition = new Vector2(0, -itemInvHeight / 2 - itemInvHeight * i);

            inv.image.sprite = currentMaterial.image;
            inv.nameText.text = currentMaterial.name + " x" + master.materialInventory[currentMaterial];

            // PlusTen materials get a fixed text; other types name their stat from the lowercased
            // enum name.
            if (currentMaterial.type != WeaponCrafter.Material.Type.PlusTen)
            {
                inv.descriptionText.text = "Increases the " + (currentMaterial.type.ToString().ToLower()) + " stat of a weapon. One use only.";
            }
            else
            {
                inv.descriptionText.text = "Instantly upgrades a weapon to +10.";
            }

            // Using a material first asks which weapon receives it.
            inv.equipButton.onClick.AddListener(delegate
            {
                OpenWeaponChooseNotice(currentMaterial);
            });

            materialInvEntries.Add(currentMaterial, inv);
        }

        // Placeholder keyed by a new Material for the empty case, destroyed by the next refresh
        // like any row.
        if (keys.Count == 0)
        {
            materialInvContent.sizeDelta = new Vector2(materialInvContent.sizeDelta.x, itemInvHeight);

            GameObject go = Instantiate(emptySlotFab, materialInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, itemInvHeight);
            rt.anchoredPosition = new Vector2(0, -itemInvHeight / 2);

            inv.nameText.text = "No materials yet!";
            inv.descriptionText.text = "You don't have any materials in your inventory.";

            materialInvEntries.Add(new WeaponCrafter.Material(), inv);
        }
    }

    /// <summary>
    /// Same precondition as RefreshSpecificPotion: the material must have a row and a count in
    /// master.materialInventory.
    /// </summary>
    public void RefreshSpecificMaterial(WeaponCrafter.Material material)
    {
        EquipmentInvEntry inv = materialInvEntries[material];

        inv.nameText.text = material.name + " x" + master.materialInventory[material];
    }

    /// <summary>
    /// Full rebuild of every inventory list, each clearing its own old rows first.
    /// </summary>
    void RefreshAllInventory()
    {
        RefreshWeapons();
        RefreshArmors();
        RefreshUtilities();
        RefreshPotions();
        RefreshMaterials();
    }

    /// <summary>
    /// Rewrites text only; each weapon in master.weaponInventory must already have a row, so call
    /// RefreshWeapons first after the inventory changes.
    /// </summary>
    public void RefreshAllWeaponsText()
    {
        for (int i = 0; i < master.weaponInventory.Count; i++)
        {
            RefreshSpecificWeaponTextOnly(master.weaponInventory[i]);
        }
    }

    /// <summary>
    /// Destroys and rebuilds one row per weapon in inventory order, drawing enchant thumbnails,
    /// power with penalty and bonus, sharpening and the equip label.
    /// </summary>
    public void RefreshWeapons()
    {
        List<WeaponCrafter.Weapon> keysForAction = weaponInvEntries.Keys.ToList();

        for (int i = 0; i < keysForAction.Count; i++)
        {
            Destroy(weaponInvEntries[keysForAction[i]].gameObject);
        }

        // Clearing here also drops a placeholder key from an earlier empty state.
        weaponInvEntries.Clear();

        // set content height first
        weaponsInvContent.sizeDelta = new Vector2(weaponsInvContent.sizeDelta.x, master.weaponInventory.Count * equipmentEntryHeight);
        
        // Rows follow master.weaponInventory order, which is the same order the weapon pick
        // dropdowns use.
        for (int i = 0; i < master.weaponInventory.Count; i++)
        {
            WeaponCrafter.Weapon currentWeapon = master.weaponInventory[i];
            
            GameObject go = Instantiate(inventoryEquipmentFab, weaponsInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight/2 - equipmentEntryHeight * i);

            inv.image.sprite = currentWeapon.image;

            // Thumbnails are added at most once per enchant name, tracked in the row's
            // enchantsDrawn list.
            if (currentWeapon.enchants.Count > 0)
            {
                for (int j = 0; j < currentWeapon.enchants.Count; j++)
                {
                    WeaponCrafter.Enchant currentEnchant = currentWeapon.enchants[j];

                    // A repeated enchant name is drawn once, but j still advances, so later
                    // thumbnails keep their index-based spot.
                    if (!inv.enchantsDrawn.Contains(currentEnchant.name))
                    {
                        GameObject goTwo = Instantiate(enchantThumbPrefab, inv.image.rectTransform);
                        Image enchantThumb = goTwo.GetComponent<Image>();
                        RectTransform rt2 = goTwo.GetComponent<RectTransform>();

                        // x = 40(j + 1) + 40j = 80j + 40, so 80-wide thumbnails sit edge to edge
                        // at 40, 120, 200 and so on, all 40 units up.
                        rt2.anchoredPosition = new Vector2( (40 * (j + 1) + 40 * (j)), 40);
                        rt2.sizeDelta = Vector2.one * 80;

                        enchantThumb.sprite = currentEnchant.thumbNail;

                        inv.enchantsDrawn.Add(currentEnchant.name);
                    }
                }
            }

            
            inv.nameText.text = currentWeapon.name + " +" + currentWeapon.level;

            // pen is the negated penalty and pow = power × (1 - pen); with power 100 and a penalty
            // of -0.2, pen is 0.2 and pow is 80.
            double pen = -master.GetEnchantPenaltyDueToArmor(currentWeapon);
            // The same computation appears in both RefreshSpecificWeapon methods, so all three
            // must change together to stay consistent.
            double pow = (currentWeapon.power - (currentWeapon.power * (pen)));

            // The bonus is rounded to a whole number and appended as "(+n)" only when above zero.
            double bonus = Math.Round(master.GetExtraPower(currentWeapon, pow), 0);
            inv.descriptionText.text = "Power: " + pow.MakeString() + (bonus > 0 ? " (+" + bonus.MakeString() + ")" : string.Empty) + "\nWeight: " + currentWeapon.weight.ToString("n1") + "\nEnchant Slots: " + currentWeapon.enchantSlots;

            inv.craftLevelText.text = "cLvl: " + currentWeapon.craftLevel;

            // The effect is a fraction shown as a percent: 0.125 shows "Sharpened: 12.5%".
            if (currentWeapon.currentSharpeningEffect > 0)
            {
                inv.descriptionText.text += "\nSharpened: " + (currentWeapon.currentSharpeningEffect * 100).ToString("n1") + "%";
            }

            // The upgrade button opens the action box for this weapon, which then offers upgrade,
            // enchant and recycle.
            inv.upgradeButton.onClick.AddListener(delegate
            {
                OpenEquipmentActionBox(currentWeapon);
            });
            inv.equipButton.onClick.AddListener(delegate
            {
                master.EquipWeapon(currentWeapon);
            });
            // The label reads Unequip only for the weapon in master.weaponSlot.
            inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.weaponSlot == currentWeapon ? "Unequip" : "Equip";

            weaponInvEntries.Add(currentWeapon, inv);
        }

        // Empty inventory gets one placeholder row and a one-row content height.
        if (master.weaponInventory.Count == 0)
        {
            weaponsInvContent.sizeDelta = new Vector2(weaponsInvContent.sizeDelta.x, (equipmentEntryHeight));

            GameObject go = Instantiate(emptySlotFab, weaponsInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight / 2);

            inv.nameText.text = "No weapons yet!";
            inv.descriptionText.text = "You don't have any weapons in your inventory.";

            // The new Weapon key exists only so the placeholder is destroyed on the next refresh.
            weaponInvEntries.Add(new WeaponCrafter.Weapon(), inv);
        }
    }

    /// <summary>
    /// Rewrites a weapon row's texts without touching its enchant thumbnails; RefreshSpecificWeapon
    /// also adds missing thumbnails.
    /// </summary>
    public void RefreshSpecificWeaponTextOnly(WeaponCrafter.Weapon weapon)
    {
        // Throws KeyNotFoundException if the weapon has no row, for example right after being
        // added to the inventory before RefreshWeapons.
        EquipmentInvEntry inv = weaponInvEntries[weapon];

        inv.nameText.text = weapon.name + " +" + weapon.level;
        double pen = -master.GetEnchantPenaltyDueToArmor(weapon);
        double pow = (weapon.power - (weapon.power * (pen)));

        double bonus = Math.Round(master.GetExtraPower(weapon, pow), 0);
        inv.descriptionText.text = "Power: " + pow.MakeString() + (bonus > 0 ? " (+" + bonus.MakeString() + ")" : string.Empty) + "\nWeight: " + weapon.weight.ToString("n1") + "\nEnchant Slots: " + weapon.enchantSlots;

        // The label is recomputed here because it depends on which weapon is in the slot.
        inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.weaponSlot == weapon ? "Unequip" : "Equip";

        inv.craftLevelText.text = "cLvl: " + weapon.craftLevel;

        if (weapon.currentSharpeningEffect > 0)
        {
            inv.descriptionText.text += "\nSharpened: " + (weapon.currentSharpeningEffect * 100).ToString("n1") + "%";
        }
    }

    /// <summary>
    /// Same text update as RefreshSpecificWeaponTextOnly, then draws thumbnails for any enchant
    /// names not yet on the row.
    /// </summary>
    public void RefreshSpecificWeapon(WeaponCrafter.Weapon weapon)
    {
        EquipmentInvEntry inv = weaponInvEntries[weapon];

        inv.nameText.text = weapon.name + " +" + weapon.level;
        double pen = -master.GetEnchantPenaltyDueToArmor(weapon);
        double pow = (weapon.power - (weapon.power * (pen)));

        double bonus = Math.Round(master.GetExtraPower(weapon, pow), 0);
        inv.descriptionText.text = "Power: " + pow.MakeString() + (bonus > 0 ? " (+" + bonus.MakeString() + ")" : string.Empty) + "\nWeight: " + weapon.weight.ToString("n1") + "\nEnchant Slots: " + weapon.enchantSlots;

        inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.weaponSlot == weapon ? "Unequip" : "Equip";

        inv.craftLevelText.text = "cLvl: " + weapon.craftLevel;

        if (weapon.currentSharpeningEffect > 0)
        {
            inv.descriptionText.text += "\nSharpened: " + (weapon.currentSharpeningEffect * 100).ToString("n1") + "%";
        }

        // Thumbnails are only ever added here, so calling this repeatedly is harmless, and an
        // enchant removed from the weapon keeps its thumbnail until RefreshWeapons rebuilds the
        // row.
        if (weapon.enchants.Count > 0)
        {
            for (int j = 0; j < weapon.enchants.Count; j++)
            {
                WeaponCrafter.Enchant currentEnchant = weapon.enchants[j];

                // Uses the same name check and 80j + 40 spacing as RefreshWeapons so new
                // thumbnails line up with earlier ones.
                if (!inv.enchantsDrawn.Contains(currentEnchant.name))
                {
                    GameObject go = Instantiate(enchantThumbPrefab, inv.image.rectTransform);
                    Image enchantThumb = go.GetComponent<Image>();
                    RectTransform rt2 = go.GetComponent<RectTransform>();

                    rt2.anchoredPosition = new Vector2((40 * (j + 1) + 40 * (j)), 40);
                    rt2.sizeDelta = Vector2.one * 80;

                    enchantThumb.sprite = currentEnchant.thumbNail;

                    inv.enchantsDrawn.Add(currentEnchant.name);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds armor rows like RefreshWeapons but with no enchant thumbnails and no penalty math.
    /// </summary>
    public void RefreshArmors()
    {
        List<WeaponCrafter.Armor> keysForAction = armorInvEntries.Keys.ToList();

        for (int i = 0; i < keysForAction.Count; i++)
        {
            Destroy(armorInvEntries[keysForAction[i]].gameObject);
        }

        armorInvEntries.Clear();

        // set content height first
        armorInvContent.sizeDelta = new Vector2(armorInvContent.sizeDelta.x, master.armorInventory.Count * equipmentEntryHeight);

        for (int i = 0; i < master.armorInventory.Count; i++)
        {
            WeaponCrafter.Armor currentArmor = master.armorInventory[i];

            GameObject go = Instantiate(inventoryEquipmentFab, armorInvContent);

            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight / 2 - equipmentEntryHeight * i);

            inv.image.sprite = currentArmor.image;
            inv.nameText.text = currentArmor.name + " +" + currentArmor.level;
            // Defense comes from the armor's own defense field, while the recipe list shows
            // GetBaseEquipmentStat.
            inv.descriptionText.text = "Weight: " + currentArmor.weight + "\nDefense: " + currentArmor.defense.MakeString();
            inv.craftLevelText.text = "cLvl: " + currentArmor.craftLevel;
            
            inv.upgradeButton.onClick.AddListener(delegate
            {
                OpenEquipmentActionBox(currentArmor);
            });
            inv.equipButton.onClick.AddListener(delegate
            {
                master.EquipArmor(currentArmor);
            });
            // Unequip shows only for the armor in master.armorSlot.
            inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.armorSlot == currentArmor ? "Unequip" : "Equip";

            armorInvEntries.Add(currentArmor, inv);
        }

        if (master.armorInventory.Count == 0)
        {
            armorInvContent.sizeDelta = new Vector2(armorInvContent.sizeDelta.x, (equipmentEntryHeight));
            
            GameObject go = Instantiate(emptySlotFab, armorInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight / 2);

            inv.nameText.text = "No armor yet!";
            inv.descriptionText.text = "You don't have any armor in your inventory.";

            armorInvEntries.Add(new WeaponCrafter.Armor(), inv);
        }
    }

    /// <summary>
    /// Text-only update; the armor must already have a row or the indexer throws.
    /// </summary>
    public void RefreshSpecificArmor(WeaponCrafter.Armor armor)
    {
        EquipmentInvEntry inv = armorInvEntries[armor];

        inv.nameText.text = armor.name + " +" + armor.level;
        inv.descriptionText.text = "Weight: " + armor.weight + "\nDefense: " + armor.defense.MakeString();
        inv.craftLevelText.text = "cLvl: " + armor.craftLevel;
        inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.armorSlot == armor ? "Unequip" : "Equip";
    }

    /// <summary>
    /// Rebuilds utility rows; only Pickaxe and Weapon Sharpener names get button listeners, so
    /// other utilities show buttons with no runtime action.
    /// </summary>
    public void RefreshUtilities()
    {
        List<WeaponCrafter.Utility> keysForAction = utilityInvEntries.Keys.ToList();

        for (int i = 0; i < keysForAction.Count; i++)
        {
            Destroy(utilityInvEntries[keysForAction[i]].gameObject);
        }

        utilityInvEntries.Clear();

        // set content height first
        utilityInvContent.sizeDelta = new Vector2(utilityInvContent.sizeDelta.x, master.utilityInventory.Count * equipmentEntryHeight);

        for (int i = 0; i < master.utilityInventory.Count; i++)
        {
            WeaponCrafter.Utility currentUtility = master.utilityInventory[i];

            GameObject go = Instantiate(inventoryEquipmentFab, utilityInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight / 2 - equipmentEntryHeight * i);

            inv.image.sprite = currentUtility.image;
            inv.nameText.text = currentUtility.name + " +" + currentUtility.level;

            // Pickaxes show their extra ore percentage from their own craft level, level and
            // quality, and can be upgraded or equipped into master.pickAxeSlot.
            if (currentUtility.name.Contains("Pickaxe"))
            {
                // Uses the item's own stats, unlike the recipe preview, which uses the player's
                // level and level 0.
                double oreP = master.GetExtraOrePercentFromPickAxe(currentUtility.craftLevel, currentUtility.level, currentUtility.qualityMultiplier);
                inv.descriptionText.text = "Extra Ore: " + oreP.ToString("n2") + "%";

                inv.upgradeButton.onClick.AddListener(delegate
                {
                    OpenEquipmentActionBox(currentUtility);
                });

                inv.equipButton.onClick.AddListener(delegate
                {
                    master.EquipUtility(currentUtility);
                });
                inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.pickAxeSlot == currentUtility ? "Unequip" : "Equip";
            }

            // Sharpeners are not equipped: the equip button is relabelled Use/Modify and opens the
            // action box, where Sharpen Weapon becomes available.
            if (currentUtility.name.Contains("Weapon Sharpener"))
            {
                inv.descriptionText.text = "Potential: +" + currentUtility.effect.ToString("n0");
                inv.equipButton.gameObject.GetComponentInChildren<Text>().text = "Use/Modify";
                // Hidden because the relabelled equip button already opens the same action box.
                inv.upgradeButton.gameObject.SetActive(false);

                inv.equipButton.onClick.AddListener(delegate
                {
                    OpenEquipmentActionBox(currentUtility);
                });
            }
            
            // Set for every utility, including names that match neither branch.
            inv.craftLevelText.text = "cLvl: " + currentUtility.craftLevel;

            utilityInvEntries.Add(currentUtility, inv);
        }

        // Placeholder row for an empty utility inventory, keyed by a new Utility.
        if (master.utilityInventory.Count == 0)
        {
            utilityInvContent.sizeDelta = new Vector2(utilityInvContent.sizeDelta.x, (equipmentEntryHeight));

            GameObject go = Instantiate(emptySlotFab, utilityInvContent);
            EquipmentInvEntry inv = go.GetComponent<EquipmentInvEntry>();
            RectTransform rt = go.GetComponent<RectTransform>();

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, equipmentEntryHeight);
            rt.anchoredPosition = new Vector2(0, -equipmentEntryHeight / 2);

            inv.nameText.text = "No utility items yet!";
            inv.descriptionText.text = "You don't have any utility items in your inventory.";

            utilityInvEntries.Add(new WeaponCrafter.Utility(), inv);
        }
    }

    /// <summary>
    /// Refreshes a utility row's texts by name-based branch; the equip label is recomputed only for
    /// pickaxes.
    /// </summary>
    public void RefreshSpecificUtility(WeaponCrafter.Utility utility)
    {
        EquipmentInvEntry inv = utilityInvEntries[utility];

        inv.nameText.text = utility.name + " +" + utility.level;

        // Same pickaxe formula as RefreshUtilities with the item's own stats.
        if (utility.name.Contains("Pickaxe"))
        {
            double oreP = master.GetExtraOrePercentFromPickAxe(utility.craftLevel, utility.level, utility.qualityMultiplier);
            inv.descriptionText.text = "Extra Ore: " + oreP.ToString("n2") + "%";
            inv.equipButton.gameObject.GetComponentInChildren<Text>().text = master.pickAxeSlot == utility ? "Unequip" : "Equip";
        }

        // Sharpener rows keep the "Use/Modify" label set at build time.
        if (utility.name.Contains("Weapon Sharpener"))
        {
            inv.descriptionText.text = "Potential: +" + utility.effect.ToString("n0");
        }

        inv.craftLevelText.text = "cLvl: " + utility.craftLevel;
    }

    /// <summary>
    /// Opens the upgrade, enchant and recycle box for one item. The Ore requirements and gold cost
    /// are rebuilt each time, and the button listeners depend on tutorial state and item kind.
    /// </summary>
    void OpenEquipmentActionBox(WeaponCrafter.Equipment equipment)
    {
        // During the ModifyToEnchant and ModifyToUpgrade steps only an item whose name contains
        // "Short Sword" opens; any other item returns here, and a match advances the tutorial.
        if (master.inTutorial)
        {
            if (master.tutorialState == Master.TutorialState.ModifyToEnchant
               || master.tutorialState == Master.TutorialState.ModifyToUpgrade)
            {
                // The return happens before any requirement icons are rebuilt, so the box is left
                // as it was.
                if (!equipment.name.Contains("Short Sword")) { return; }
                master.ProgressTutorial();
            }
        }

        // Only one of these flags can be true for a single object, and they pick the enchant
        // button's role below.
        bool isWeapon = equipment is WeaponCrafter.Weapon;
        bool isArmor = equipment is WeaponCrafter.Armor;
        bool isUtility = equipment is WeaponCrafter.Utility;
        
        // ClearAllButtons runs before any listener is added, so the box starts from its cleared
        // state each time it opens.
        equipmentActionBox.ClearAllButtons();

        // remake requirements to new one
        for (int i = 0; i < equipmentActionBox.upgradeReq.childCount; i++)
        {
            // Destroy takes effect at the end of the frame, so childCount does not shrink during
            // the loop and indexing by i reaches every old child.
            Destroy(equipmentActionBox.upgradeReq.GetChild(i).gameObject);
        }

        // The upgrade cost maps ores to amounts; only the first two keys in enumeration order are
        // shown and passed to StartForge.
        Dictionary<WeaponCrafter.Ore, long> r = master.GetUpgradeCost(equipment);

        List<WeaponCrafter.Ore> oresToCheck = r.Keys.ToList();

        // Needs at least two entries in the cost; with fewer, the list indexer throws
        // ArgumentOutOfRangeException.
        WeaponCrafter.Ore one = oresToCheck[0];
        WeaponCrafter.Ore two = oresToCheck[1];

        long reqAmountOne = r[one];
        long reqAmountTwo = r[two];

        // Same sizing as the recipe rows: square icons at height / 1.2 and a gold badge half the
        // width.
        float reqSize = equipmentActionBox.upgradeReq.rect.size.y / 1.2f;
        float reqWidth = equipmentActionBox.upgradeReq.rect.size.x / 2;

        GameObject go = Instantiate(oreInvFab, equipmentActionBox.upgradeReq);
        OreInventoryEntry oreReq = go.GetComponent<OreInventoryEntry>();
        RectTransform rt = go.GetComponent<RectTransform>();

        // First ore at x = -200 and second at -100, matching the forge recipe layout.
        rt.anchoredPosition = new Vector2(-200, 0);
        rt.sizeDelta = new Vector2(reqSize, reqSize);

        oreReq.lockImage.SetActive(false);
        oreReq.thumb.sprite = one.thumbnailImage;
        oreReq.amountText.text = reqAmountOne.MakeString();

        GameObject goTwo = Instantiate(oreInvFab, equipmentActionBox.upgradeReq);
        OreInventoryEntry oreReqTwo = goTwo.GetComponent<OreInventoryEntry>();
        RectTransform rtReqTwo = goTwo.GetComponent<RectTransform>();

        rtReqTwo.anchoredPosition = new Vector2(-100, 0);
        rtReqTwo.sizeDelta = new Vector2(reqSize, reqSize);

        oreReqTwo.lockImage.SetActive(false);
        oreReqTwo.thumb.sprite = two.thumbnailImage;
        oreReqTwo.amountText.text = reqAmountTwo.MakeString();

        // Upgrade gold depends on this item's craftLevel and current level rather than the
        // player's level.
        double recipePrice = master.GetCraftGoldCost(equipment.craftLevel, equipment.level);

        GameObject goMoney = Instantiate(moneyReqFab, equipmentActionBox.upgradeReq);
        OreInventoryEntry inv = goMoney.GetComponent<OreInventoryEntry>();
        RectTransform rtMoney = goMoney.GetComponent<RectTransform>();

        // Gold badge centered at a quarter of the width, inside the right half.
        rtMoney.anchoredPosition = new Vector2(reqWidth/2, 0);
        rtMoney.sizeDelta = new Vector2(reqWidth, reqSize);

        inv.amountText.text = recipePrice.MakeString();
        
        // In the tutorial only the ClickEnchant step with a weapon and the ClickUpgrade step wire
        // and show the box; in any other step the box's visibility is left unchanged.
        if (master.inTutorial)
        {
            if (master.tutorialState == Master.TutorialState.ClickEnchant)
            {
                if (isWeapon)
                {
                    // Stored before the listeners are added because they read this field when
                    // clicked, not when wired.
                    currentModifyingEquipment = equipment;
                    equipmentActionBox.SetEnchantText("Enchant");
                    equipmentActionBox.enchant.onClick.AddListener(delegate
                    {
                        ShowEnchantList(currentModifyingEquipment);
                    });
                    equipmentActionBox.enchant.onClick.AddListener(delegate
                    {
                        equipmentActionBox.gameObject.SetActive(false);
                    });
                    equipmentActionBox.enchant.onClick.AddListener(delegate
                    {
                        master.ProgressTutorial();
                    });
                    equipmentActionBox.enchant.interactable = true;
                    equipmentActionBox.gameObject.SetActive(true);
                }
            }

            // The tutorial upgrade path runs the forge with the two cost ores, hides the box and
            // advances the tutorial, in listener order.
            if (master.tutorialState == Master.TutorialState.ClickUpgrade)
            {
                currentModifyingEquipment = equipment;
                // The last StartForge argument is true here, unlike the recipe buttons.
                equipmentActionBox.upgrade.onClick.AddListener(delegate
                {
                    master.StartForge(currentModifyingEquipment, one, two, true);
                });
                equipmentActionBox.upgrade.onClick.AddListener(delegate
                {
                    equipmentActionBox.gameObject.SetActive(false);
                });
                equipmentActionBox.upgrade.onClick.AddListener(delegate
                {
                    master.ProgressTutorial();
                });
                equipmentActionBox.gameObject.SetActive(true);
            }
        }
        else
        {
            // Outside the tutorial, every item gets upgrade and recycle, and the enchant button's
            // role depends on the item kind.
            currentModifyingEquipment = equipment;
            equipmentActionBox.gameObject.SetActive(true);
            // Reads currentModifyingEquipment at click time, so it always forges the item whose
            // box is showing.
            equipmentActionBox.upgrade.onClick.AddListener(delegate
            {
                master.StartForge(currentModifyingEquipment, one, two, true);
            });
            equipmentActionBox.upgrade.onClick.AddListener(delegate
            {
                equipmentActionBox.gameObject.SetActive(false);
            });

            // Weapons get an Enchant button that opens the enchant list; ShowEnchantList itself
            // refuses when no slots are free.
            if (isWeapon)
            {
                equipmentActionBox.SetEnchantText("Enchant");
                equipmentActionBox.enchant.onClick.AddListener(delegate
                {
                    ShowEnchantList(currentModifyingEquipment);
                });
                equipmentActionBox.enchant.onClick.AddListener(delegate
                {
                    equipmentActionBox.gameObject.SetActive(false);
                });
                equipmentActionBox.enchant.interactable = true;
            }

            // Armor has no enchant action; the button is disabled and shows "-".
            if (isArmor)
            {
                equipmentActionBox.enchant.interactable = false;
                equipmentActionBox.SetEnchantText("-");
            }

            // Among utilities, only sharpeners get an action, Sharpen Weapon; other utilities get
            // the same disabled "-" as armor.
            if (isUtility)
            {
                if (equipment.name.Contains("Weapon Sharpener"))
                {
                    equipmentActionBox.SetEnchantText("Sharpen Weapon");
                    equipmentActionBox.enchant.onClick.AddListener(delegate
                    {
                        OpenWeaponSharpenChooseNotice();
                    });
                    equipmentActionBox.enchant.onClick.AddListener(delegate
                    {
                        equipmentActionBox.gameObject.SetActive(false);
                    });
                    // Remembered so ShowSharpeningGame can hand this sharpener to Master after a
                    // weapon is picked.
                    currentSharpeningTool = equipment as WeaponCrafter.Utility;
                    equipmentActionBox.enchant.interactable = true;
                }
                else
                {
                    equipmentActionBox.enchant.interactable = false;
                    equipmentActionBox.SetEnchantText("-");
                }
            }

            // The warning's text uses the name captured now, but ConfirmRecycle recycles whatever
            // currentModifyingEquipment holds when Yes is pressed.
            equipmentActionBox.recycle.onClick.AddListener(delegate
            {
                Warning("Are you sure you want to recycle " + equipment.name + "?\nThis cannot be undone.", 0.4f, ConfirmRecycle, CloseNotificationBox);
            });
            equipmentActionBox.recycle.onClick.AddListener(delegate
            {
                equipmentActionBox.gameObject.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Recycles the item whose action box was opened last, then closes the warning.
    /// </summary>
    void ConfirmRecycle()
    {
        master.RecycleEquipment(currentModifyingEquipment);
        CloseNotificationBox();
    }

    #endregion

    #region Updates

    /// <summary>
    /// Updates the mining status of a specific Ore UI panel.
    /// </summary>
    /// <param name="ore">Ore.</param>
    public void UpdateSpecificOre(WeaponCrafter.Ore ore)
    {
        // Zero progress means idle. Otherwise the bar is progress / time and the text shows the
        // seconds left: time 5 and progress 2 give a 0.4 fill and "3.0 sec.".
        OreEntry entry = oreEntries[ore];

        // Only a positive currentProgress counts as mining in progress.
        if (ore.currentProgress > 0)
        {
            entry.bar.fillAmount = ore.currentProgress/ore.currentTime;
            entry.statusText.text = (ore.currentTime-ore.currentProgress).ToString("n1") + " sec.";
        }
        else
        {
            entry.bar.fillAmount = 0;
            entry.statusText.text = "Ready to mine!";
        }
    }

    /// <summary>
    /// Rewrites the cooldown line from ore.currentTime, which can differ from the baseTime shown
    /// when the row was built.
    /// </summary>
    public void UpdateSpecificOreTime(WeaponCrafter.Ore ore)
    {
        OreEntry entry = oreEntries[ore];
        entry.descriptionText.text = "Cooldown: " + ore.currentTime.ToString("n1") + " seconds.\nEnergy: " + ore.energyCost;
    }

    /// <summary>
    /// Updates an ore inventory entry.
    /// </summary>
    /// <param name="ore">Ore.</param>
    public void UpdateSpecificOreInvEntry(WeaponCrafter.Ore ore)
    {
        // Throws if the ore was not populated into the inventory grid.
        OreInventoryEntry inv = oreInvEntries[ore];
        inv.amountText.text = ore.amountOwned.MakeString();
    }

    /// <summary>
    /// Removes both lock visuals for an ore; it does not recheck the level.
    /// </summary>
    public void UnlockOre(WeaponCrafter.Ore ore)
    {
        OreInventoryEntry inv = oreInvEntries[ore];
        OreEntry entry = oreEntries[ore];

        inv.lockImage.SetActive(false);
        entry.lockPanel.SetActive(false);
    }

    /// <summary>
    /// Updates the enchant inventory entry.
    /// </summary>
    /// <param name="mat">Enchant material.</param>
    public void UpdateSpecificEnchantInventoryEntry(WeaponCrafter.EnchantMaterial mat)
    {
        // Only the count changes; the thumbnail and lock state set in PopulateEnchantInventory
        // stay.
        OreInventoryEntry inv = enchantInvEntries[mat];
        inv.amountText.text = mat.amountOwned.MakeString();
    }

    /// <summary>
    /// Fills the HP bar and text. Outside battle, while damaged, it appends the next regen amount
    /// and time and flashes; in battle, or at full health, the flashing stops.
    /// </summary>
    public void UpdateHP()
    {
        bool hasDamage = master.health.currentAmount < master.health.maxAmount;
        // True when the missing health is under 10% of max, since max < current + 0.1 × max is the
        // same as max - current < 0.1 × max.
        bool underTenPercentDamage = master.health.maxAmount < master.health.currentAmount + master.health.maxAmount * 0.1;

        HPBar.fillAmount = (float)(master.health.currentAmount / master.health.maxAmount);

        // The regen shown is the smaller of the missing amount and 10% of max: with max 1000,
        // current 950 shows +50 and current 500 shows +100. The time left is hpRegenTime minus
        // currentRegenTime.
        HPText.text = master.health.currentAmount.MakeString()
                       + "/" + master.health.maxAmount.MakeString()
                       + (!master.inBattle ?
                          (hasDamage ? "<size=36f> (+" + (underTenPercentDamage ? (master.health.maxAmount - master.health.currentAmount).MakeString() : (master.health.maxAmount * 0.1).MakeString()) + " in " + (master.hpRegenTime-master.health.currentRegenTime).ToString("n0") + " sec.)\nTap to refill instantly!</size>" : string.Empty) 
                          : string.Empty);

        // Flashing is tied to the same out-of-battle and damaged condition as the regen hint.
        if (!master.inBattle && hasDamage)
        {
            hpFlasher.StartFlash();
        }
        else
        {
            hpFlasher.StopFlash();
        }
    }

    public void UpdateExp()
    {
        // The double ratio is cast to float for the fill.
        expBar.fillAmount = (float)(master.experience.currentAmount / master.experience.maxAmount);
    }

    public void UpdateEnergy()
    {
        // Energy counts as missing whenever it is below max, in or out of battle, unlike HP.
        bool hasDamage = master.energy.currentAmount < master.energy.maxAmount;

        energyBar.fillAmount = (float)(master.energy.currentAmount / master.energy.maxAmount);
        
        // Energy always regenerates one point per tick; the seconds shown are enRegenTime minus
        // currentRegenTime.
        energyText.text = master.energy.currentAmount.ToString("n0")
                           + "/" + master.energy.maxAmount.ToString("n0")
                           + (hasDamage ? "<size=36f> (+1 in " + (master.enRegenTime-master.energy.currentRegenTime).ToString("n0") + " sec.)\nTap to refill instantly!</size>" : string.Empty);

        // Flashes whenever energy is below max, with no battle check.
        if (hasDamage)
        {
            energyFlasher.StartFlash();
        }
        else
        {
            energyFlasher.StopFlash();
        }
    }

    /// <summary>
    /// Refreshes the HP, experience and energy displays together.
    /// </summary>
    public void UpdateAllStatBars()
    {
        UpdateHP();
        UpdateExp();
        UpdateEnergy();
    }

    public void UpdateLevel()
    {
        levelText.text = master.level.ToString();
    }

    public void UpdateGold()
    {
        goldText.text = master.gold.MakeString();
    }

    #endregion

    #region  Switches

    /// <summary>
    /// Switches the recipe content to a subsection: weapons, armor, or utility.
    /// </summary>
    /// <param name="whichRecipes">Which recipes.</param>
    public void SwitchRecipeContent(string whichRecipes)
    {
        // Accepts "wep", "arm" or "uti"; any other string changes nothing. It calls
        // SwitchForgeInventoryContent for the same tab, and the recursion stops because each
        // method sets its own scroll content before calling the other, whose guard then finds a
        // match.
        if (whichRecipes == "wep")
        {
            weaponsRecipeContent.gameObject.SetActive(true);
            utilityRecipeContent.gameObject.SetActive(false);
            armorRecipeContent.gameObject.SetActive(false);

            // Must be set before the check below so the other method's matching guard ends the
            // mutual calls.
            recipeScroll.content = weaponsRecipeContent;

            // Keeps the inventory tab in step with the recipe tab.
            if (forgeInvScroll.content != weaponsInvContent)
            {
                SwitchForgeInventoryContent(whichRecipes);
            }
        }
        else if (whichRecipes == "arm")
        {
            armorRecipeContent.gameObject.SetActive(true);
            weaponsRecipeContent.gameObject.SetActive(false);
            utilityRecipeContent.gameObject.SetActive(false);

            recipeScroll.content = armorRecipeContent;

            if (forgeInvScroll.content != armorInvContent)
            {
                SwitchForgeInventoryContent(whichRecipes);
            }
        }
        else if (whichRecipes == "uti")
        {
            utilityRecipeContent.gameObject.SetActive(true);
            weaponsRecipeContent.gameObject.SetActive(false);
            armorRecipeContent.gameObject.SetActive(false);

            recipeScroll.content = utilityRecipeContent;

            if (forgeInvScroll.content != utilityInvContent)
            {
                SwitchForgeInventoryContent(whichRecipes);
            }
        }
    }

    /// <summary>
    /// Mirror of SwitchRecipeContent for the inventory side, with the same tab strings and the same
    /// stop condition.
    /// </summary>
    public void SwitchForgeInventoryContent(string whichRecipes)
    {
        if (whichRecipes == "wep")
        {
            weaponsInvContent.gameObject.SetActive(true);
            utilityInvContent.gameObject.SetActive(false);
            armorInvContent.gameObject.SetActive(false);

            forgeInvScroll.content = weaponsInvContent;

            if (recipeScroll.content != weaponsRecipeContent)
            {
                SwitchRecipeContent(whichRecipes);
            }
        }
        else if (whichRecipes == "arm")
        {
            armorInvContent.gameObject.SetActive(true);
            weaponsInvContent.gameObject.SetActive(false);
            utilityInvContent.gameObject.SetActive(false);

            forgeInvScroll.content = armorInvContent;

            if (recipeScroll.content != armorRecipeContent)
            {
                SwitchRecipeContent(whichRecipes);
            }
        }
        else if (whichRecipes == "uti")
        {
            utilityInvContent.gameObject.SetActive(true);
            weaponsInvContent.gameObject.SetActive(false);
            armorInvContent.gameObject.SetActive(false);

            forgeInvScroll.content = utilityInvContent;

            if (recipeScroll.content != utilityRecipeContent)
            {
                SwitchRecipeContent(whichRecipes);
            }
        }
    }

    public void SwitchShopContent(string whichRecipes)
    {
        // Accepts "pot", "mat" or "cas". The cash shop has no inventory counterpart, so that tab
        // leaves the inventory scroll as it was.
        if (whichRecipes == "pot")
        {
            cashShopContent.gameObject.SetActive(false);
            buyPotionsContent.gameObject.SetActive(true);
            buyMaterialsContent.gameObject.SetActive(false);

            shopBuyScroll.content = buyPotionsContent;

            if (shopInvScroll.content != potionInvContent)
            {
                SwitchItemInventoryContent(whichRecipes);
            }
        }
        else if (whichRecipes == "mat")
        {
            cashShopContent.gameObject.SetActive(false);
            buyPotionsContent.gameObject.SetActive(false);
            buyMaterialsContent.gameObject.SetActive(true);

            shopBuyScroll.content = buyMaterialsContent;

            if (shopInvScroll.content != materialInvContent)
            {
                SwitchItemInventoryContent(whichRecipes);
            }
        }
        else if (whichRecipes == "cas")
        {
            // The cash shop tab does not touch shopInvScroll, so no recursion happens here.
            buyPotionsContent.gameObject.SetActive(false);
            buyMaterialsContent.gameObject.SetActive(false);
            cashShopContent.gameObject.SetActive(true);

            // Only the buy scroll's content changes for the cash shop.
            shopBuyScroll.content = cashShopContent;
        }
    }

    public void SwitchItemInventoryContent(string whichRecipes)
    {
        // Accepts only "pot" and "mat"; each syncs the buy tab through SwitchShopContent, which
        // stops for the same reason as the forge tabs.
        if (whichRecipes == "pot")
        {
            potionInvContent.gameObject.SetActive(true);
            materialInvContent.gameObject.SetActive(false);

            shopInvScroll.content = potionInvContent;

            if (shopBuyScroll.content != buyPotionsContent)
            {
                SwitchShopContent(whichRecipes);
            }
        }
        else if (whichRecipes == "mat")
        {
            potionInvContent.gameObject.SetActive(false);
            materialInvContent.gameObject.SetActive(true);

            shopInvScroll.content = materialInvContent;

            if (shopBuyScroll.content != buyMaterialsContent)
            {
                SwitchShopContent(whichRecipes);
            }
        }
    }

    #endregion

    #region  Forge Stuff

    /// <summary>
    /// Shows the forge mini-game and hides the recipe and inventory lists and their tab buttons,
    /// which ExitForge later restores.
    /// </summary>
    public void EnterForge()
    {
        forge.SetActive(true);
        forgeFire.SetActive(true);

        recipeScroll.gameObject.SetActive(false);
        forgeRecipeButtons.SetActive(false);
        forgeInvScroll.gameObject.SetActive(false);
        forgeInventoryButtons.SetActive(false);
    }

    /// <summary>
    /// Both values are used as 0 to 1 fill fractions.
    /// </summary>
    public void UpdateForgeBars()
    {
        forgeTempBar.fillAmount = master.currentForgeTemp;
        forgeCompleteBar.fillAmount = master.currentForgeCompletion;
    }

    /// <summary>
    /// Syncs the slider to Master's value right after showing the bar so it does not display a
    /// stale value.
    /// </summary>
    public void ShowAnvilSlider()
    {
        anvilSliderBar.SetActive(true);
        UpdateAnvilSlider();
    }

    /// <summary>
    /// Also syncs the value so the slider is current the next time it is shown.
    /// </summary>
    public void HideAnvilSlider()
    {
        anvilSliderBar.SetActive(false);
        UpdateAnvilSlider();
    }

    /// <summary>
    /// The slider has no input handling here; it only mirrors master.currentAnvilSliderValue.
    /// </summary>
    public void UpdateAnvilSlider()
    {
        anvilSlider.value = master.currentAnvilSliderValue;
    }

    /// <summary>
    /// Hides the forge and restores the lists: outside the tutorial the inventory view opens; in
    /// the tutorial the view depends on the step.
    /// </summary>
    public void ExitForge()
    {
        forge.SetActive(false);
        forgeFire.SetActive(false);

        // After normal forging the player lands on the inventory, with the Craft button offered to
        // go back to recipes.
        if (!master.inTutorial)
        {
            forgeInventoryButtons.SetActive(true);
            forgeInvScroll.gameObject.SetActive(true);
            inventoryButton.SetActive(false);
            craftButton.SetActive(true);
        }
        else
        {
            // ArmorExplain and CraftList open the inventory view; any tutorial step not listed
            // here leaves all lists hidden.
            if (master.tutorialState == Master.TutorialState.ArmorExplain)
            {
                forgeInventoryButtons.SetActive(true);
                forgeInvScroll.gameObject.SetActive(true);
                inventoryButton.SetActive(false);
                craftButton.SetActive(true);
            }

            // In the EquipmentInventory step the recipe view returns instead, with the Inventory
            // button enabled.
            if (master.tutorialState == Master.TutorialState.EquipmentInventory)
            {
                forgeRecipeButtons.SetActive(true);
                recipeScroll.gameObject.SetActive(true);
                inventoryButton.SetActive(true);
                craftButton.SetActive(false);
                inventoryButton.GetComponent<Button>().interactable = true;
            }

            // CraftList also makes the Craft button clickable again.
            if (master.tutorialState == Master.TutorialState.CraftList)
            {
                forgeInventoryButtons.SetActive(true);
                forgeInvScroll.gameObject.SetActive(true);
                inventoryButton.SetActive(false);
                craftButton.SetActive(true);
                craftButton.GetComponent<Button>().interactable = true;
            }
        }
    }

    /// <summary>
    /// The ore game slider only mirrors master.currentOreGameSliderValue.
    /// </summary>
    public void UpdateOreGameSlider()
    {
        oreGameSlider.value = master.currentOreGameSliderValue;
    }

    /// <summary>
    /// Marker prefab placed where the ore game slider handle was at the moment of a hit.
    /// </summary>
    public GameObject oreGameHitMarker;
    /// <summary>
    /// At most one marker exists at a time; it is reused until RemoveOreGameHit destroys it.
    /// </summary>
    GameObject currentOreGameHitMarker;
    public RectTransform oreGameSliderHandle;

    /// <summary>
    /// Copies the handle's anchors and anchored position onto a single marker, creating it on first
    /// use, so the marker freezes at the handle's current place.
    /// </summary>
    public void PlaceOreGameHitMarker()
    {
        // After RemoveOreGameHit, Unity's overloaded == reports the destroyed object as null, so a
        // fresh marker is made here.
        if (currentOreGameHitMarker == null)
        {
            // Parented to the slider's first child so it shares the handle's coordinate space; the
            // slider's child order must keep that area first.
            currentOreGameHitMarker = Instantiate(oreGameHitMarker, oreGameSlider.transform.GetChild(0).transform);
            RectTransform rtHitMarker = currentOreGameHitMarker.GetComponent<RectTransform>();

            // A slider positions its handle through anchors, so copying them plus the anchored
            // position reproduces the spot.
            rtHitMarker.anchorMin = oreGameSliderHandle.anchorMin;
            rtHitMarker.anchorMax = oreGameSliderHandle.anchorMax;

            rtHitMarker.anchoredPosition = oreGameSliderHandle.anchoredPosition;
        }
        else
        {
            // Reuse path: moves the existing marker with the same three assignments as creation.
            RectTransform rtHitMarker = currentOreGameHitMarker.GetComponent<RectTransform>();

            rtHitMarker.anchorMin = oreGameSliderHandle.anchorMin;
            rtHitMarker.anchorMax = oreGameSliderHandle.anchorMax;

            rtHitMarker.anchoredPosition = oreGameSliderHandle.anchoredPosition;

        }

    }

    /// <summary>
    /// Destroying the marker makes the next PlaceOreGameHitMarker create a new one.
    /// </summary>
    public void RemoveOreGameHit()
    {
        // Destroy accepts a null argument, so calling this with no marker present does nothing.
        Destroy(currentOreGameHitMarker);
    }

    #endregion

    #region Battle

    /// <summary>
    /// Handles the main tab buttons "for", "sho" and "bat". The three checks are independent, so
    /// each tab sets up its own view and tears down the other two.
    /// </summary>
    public void ClickMainButton(string which)
    {
        // Leaving the forge tab resets to the ore inventory, hides the enchant list and action
        // box.
        if (which == "for")
        {
            forgeButtons.SetActive(true);
        }
        else
        {
            // These resets run for every tab except "for".
            SwitchToOreInventory();
            HideEnchantList();
            forgeButtons.SetActive(false);
            equipmentActionBox.gameObject.SetActive(false);
        }

        // The weapon pick notice is closed whenever the shop is not the selected tab.
        if (which == "sho")
        {
            shopButtons.SetActive(true);
        }
        else
        {
            // Hiding the pick notice stops a material attach from being confirmed from another
            // tab.
            weaponPickNotice.gameObject.SetActive(false);
            shopButtons.SetActive(false);
        }

        // The battle tab opens the stage picker with the battle view hidden until InitializeEnemy
        // shows it.
        if (which == "bat")
        {
            oreInvContent.gameObject.SetActive(false);
            battleStuff.SetActive(false);
            stagePicker.SetActive(true);
        }
        else
        {
            // The enchant list was just hidden for every tab but "for", so this check matters only
            // when entering the forge with the enchant list open.
            if (!enchantScroll.activeSelf)
            {
                oreInvContent.gameObject.SetActive(true);
            }
            battleStuff.SetActive(false);
            // Leaving the battle tab always calls ExitBattle, even when no battle is running.
            master.ExitBattle();
        }
    }

    /// <summary>
    /// Enables or disables the item inventory button.
    /// </summary>
    public void ToggleItemInventoryInteract(bool interact)
    {
        itemInvButton.GetComponent<Button>().interactable = interact;
    }

    /// <summary>
    /// Shows the battle view, resets the enemy to full health and sets its size; bosses are 1.5
    /// times taller, so height 400 becomes 600.
    /// </summary>
    public void InitializeEnemy(WeaponCrafter.Enemy enemy, long stage, bool boss)
    {
        battleStuff.SetActive(true);
        stagePicker.SetActive(false);

        battleStageText.text = "Stage " + stage;

        // Writes currentHealth onto the enemy object itself, so every start of a fight begins from
        // full health.
        enemy.currentHealth = enemy.health;
        enemyImage.sprite = enemy.image;
        enemyNameText.text = enemy.name + (boss ? " (BOSS)" : string.Empty);
        enemyHPText.text = enemy.currentHealth.MakeString() + "/" + enemy.health.MakeString();
        enemyHPFill.fillAmount = 1;

        // Stored as the base for all animation sizes until the next enemy.
        enemyOriginalSize = enemy.height * (boss ? 1.5f : 1);
        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);
    }

    #region Enemy Animations
    /// <summary>
    /// Grows the enemy to 110% height, applies damage to the player at the peak, then shrinks back.
    /// Each step is 0.02 s apart, so each half takes about 10 ticks or 0.2 s.
    /// </summary>
    public void EnemyAttack()
    {
        // Stops any other animation and snaps to the base height so the step math starts from a
        // known size.
        CancelInvoke("EnemyGrow");
        CancelInvoke("EnemyShrink");

        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);

        // Target height: 400 × 1.1 = 440.
        enemyTargetSize = enemyOriginalSize * 1.1f;

        // Marks the grow phase; enemyAttacking stays true until the peak is reached.
        enemyTransitioning = true;
        master.enemyAttacking = true;
        // EnemyGrow runs both the grow and return phases on this one timer.
        InvokeRepeating("EnemyGrow", 0.02f, 0.02f);
    }

    /// <summary>
    /// One tick of the attack animation; enemyTransitioning chooses grow or return.
    /// </summary>
    void EnemyGrow()
    {
        if (enemyTransitioning)
        {
            if (enemyRectTransform.sizeDelta.y < enemyTargetSize)
            {
                // Step = (target - original) / 10, one tenth of the growth: from 400 toward 440 in
                // steps of 4.
                enemyRectTransform.sizeDelta += new Vector2(0, enemyTargetSize - enemyOriginalSize) / 10;
            }
            else
            {
                // Damage is dealt only at the peak of the grow, and the flag then switches to the
                // return phase.
                master.TakeDamage();
                master.enemyAttacking = false;
                enemyTransitioning = false;
            }
        }
        else
        {
            // Return phase uses the same step size back to the base height.
            if (enemyRectTransform.sizeDelta.y > enemyOriginalSize)
            {
                enemyRectTransform.sizeDelta -= new Vector2(0, enemyTargetSize - enemyOriginalSize) / 10;
            }
            else
            {
                // Called once the height is back at or below the base; DoneAttacking stops the
                // timer.
                DoneAttacking();
            }
        }
    }

    /// <summary>
    /// Stops the attack timer and snaps to the exact base height, removing any overshoot from the
    /// last step.
    /// </summary>
    void DoneAttacking()
    {
        CancelInvoke("EnemyGrow");

        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);
    }

    /// <summary>
    /// Shrinks the enemy to 90% then back. Because it cancels EnemyGrow, an attack interrupted
    /// before its peak never reaches its TakeDamage call.
    /// </summary>
    public void EnemyGetHit()
    {
        // Cancels both animations so hits and attacks never run two timers at once.
        CancelInvoke("EnemyGrow");
        CancelInvoke("EnemyShrink");

        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);

        // Target height: 400 × 0.9 = 360.
        enemyTargetSize = enemyOriginalSize * 0.9f;

        enemyTransitioning = true;
        InvokeRepeating("EnemyShrink", 0.02f, 0.02f);
    }

    /// <summary>
    /// One tick of the hit animation, mirroring EnemyGrow with shrink first.
    /// </summary>
    void EnemyShrink()
    {
        if (enemyTransitioning)
        {
            if (enemyRectTransform.sizeDelta.y > enemyTargetSize)
            {
                // Step = (original - target) / 10, for example 4 per tick from 400 toward 360.
                enemyRectTransform.sizeDelta -= new Vector2(0, enemyOriginalSize - enemyTargetSize) / 10;
            }
            else
            {
                // Reaching the target flips to the return phase without any game callback.
                enemyTransitioning = false;
            }
        }
        else
        {
            if (enemyRectTransform.sizeDelta.y < enemyOriginalSize)
            {
                // Grows back by the same step until the base height is reached.
                enemyRectTransform.sizeDelta += new Vector2(0, enemyOriginalSize - enemyTargetSize) / 10;
            }
            else
            {
                DoneGettingHit();
            }
        }
    }

    /// <summary>
    /// Stops the hit timer and snaps to the exact base height.
    /// </summary>
    void DoneGettingHit()
    {
        CancelInvoke("EnemyShrink");

        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);
    }

    /// <summary>
    /// Shrinks the enemy to zero height, then tells Master it is dead. Steps are one fifteenth of
    /// the base height, about 15 ticks or 0.3 s.
    /// </summary>
    public void EnemyStartDie()
    {
        CancelInvoke("EnemyGrow");
        CancelInvoke("EnemyShrink");

        enemyRectTransform.sizeDelta = new Vector2(enemyRectTransform.sizeDelta.x, enemyOriginalSize);

        // A target of 0 makes the step original / 15, for example 400 / 15 ≈ 26.7 per tick.
        enemyTargetSize = 0;

        enemyTransitioning = true;
        // Cancels the other animations first so nothing grows the enemy back during death.
        InvokeRepeating("EnemyDie", 0.02f, 0.02f);
    }

    /// <summary>
    /// Only shrinks; it has no return phase.
    /// </summary>
    void EnemyDie()
    {
        if (enemyTransitioning)
        {
            if (enemyRectTransform.sizeDelta.y > enemyTargetSize)
            {
                // The last step may go below zero before the check ends the animation.
                enemyRectTransform.sizeDelta -= new Vector2(0, enemyOriginalSize - enemyTargetSize) / 15;
            }
            else
            {
                // DoneDying cancels this timer before the flag is cleared, so EnemyDead is reached
                // once per death.
                DoneDying();
                enemyTransitioning = false;
            }
        }
    }

    /// <summary>
    /// Master.EnemyDead runs only after the shrink completes.
    /// </summary>
    void DoneDying()
    {
        CancelInvoke("EnemyDie");
        master.EnemyDead();
    }
    #endregion

    /// <summary>
    /// Bar fill is currentHealth / health cast to float.
    /// </summary>
    public void UpdateEnemyHP(WeaponCrafter.Enemy enemy)
    {
        enemyHPFill.fillAmount = (float)(enemy.currentHealth / enemy.health);
        enemyHPText.text = enemy.currentHealth.MakeString() + "/" + enemy.health.MakeString();
    }

    /// <summary>
    /// Returns from a battle to the stage picker. In the tutorial this works only at the ExitBattle
    /// step, which also advances the tutorial.
    /// </summary>
    public void ClickBackToStageSelect()
    {
        // Any other tutorial step returns early, leaving the battle running.
        if (master.inTutorial)
        {
            if (master.tutorialState == Master.TutorialState.ExitBattle)
            {
                master.ProgressTutorial();
            }
            else
            {
                return;
            }
        }
        // Hides the battle, shows the stage picker and ends the battle through Master.
        battleStuff.SetActive(false);
        stagePicker.SetActive(true);
        master.ExitBattle();
    }

    /// <summary>
    /// Amount is used as a 0 to 1 fill for the attack cooldown.
    /// </summary>
    public void UpdateWeaponCDBar(float amount)
    {
        attackCDFill.fillAmount = amount;
    }

    /// <summary>
    /// Flips auto attack and its label. In the tutorial it works only at the ToggleAutoAttack step
    /// and only to turn it on.
    /// </summary>
    public void ToggleAutoAttack()
    {
        // The tutorial gate blocks both the wrong step and turning auto attack off.
        if (master.inTutorial)
        {
            if (master.tutorialState != Master.TutorialState.ToggleAutoAttack
                || master.autoAttack == true)
            {
                return;
            }
        }

        // Master.autoAttack holds the state; the label just follows it.
        if (master.autoAttack)
        {
            master.autoAttack = false;
            attackAutoText.text = "AUTO\nOFF";
        }
        else
        {
            master.autoAttack = true;
            attackAutoText.text = "AUTO\nON";
        }
    }

    /// <summary>
    /// Lists the weapons in a dropdown and arms the confirm button to ask for confirmation before
    /// attaching the material. With no weapons it only shows a short message.
    /// </summary>
    public void OpenWeaponChooseNotice(WeaponCrafter.Material material)
    {
        // An empty inventory never opens the notice, so ConfirmMaterialWeaponPick always has a
        // weapon at the chosen index.
        if (master.weaponInventory.Count > 0)
        {
            weaponPickNotice.gameObject.SetActive(true);
            currentlyAttachingMaterial = material;

            // Options are rebuilt from weaponInventory each time, so dropdown index i is
            // weaponInventory[i]; the inventory must not change while the notice is open.
            weaponPickDD.options.Clear();

            for (int i = 0; i < master.weaponInventory.Count; i++)
            {
                weaponPickDD.options.Add(new Dropdown.OptionData(master.weaponInventory[i].name));
            }

            // RefreshShownValue is needed because the options list was edited directly.
            weaponPickDD.value = 0;
            weaponPickDD.RefreshShownValue();
            // Clears the previous handler so a confirm cannot apply an earlier material.
            weaponPickNotice.confirmButton.onClick.RemoveAllListeners();

            // Only the warning text differs for IAP materials; both paths call
            // ConfirmMaterialWeaponPick on Yes.
            if (!material.isIAP)
            {
                weaponPickNotice.confirmButton.onClick.AddListener(delegate
                {
                    Warning("Are you sure? This cannot be removed later.", 0.4f, ConfirmMaterialWeaponPick, CloseNotificationBox);
                });
            }
            else
            {
                weaponPickNotice.confirmButton.onClick.AddListener(delegate
                {
                    Warning("Are you sure? This can only be used once.", 0.4f, ConfirmMaterialWeaponPick, CloseNotificationBox);
                });
            }
        }
        else
        {
            // 0.05 of 1920 gives a 96-unit-tall fade box.
            FadeMessage("You have no weapons.", 0.05f);
        }
    }
    
    /// <summary>
    /// Attaches the stored material to the weapon at the dropdown's index, then closes both
    /// dialogs.
    /// </summary>
    void ConfirmMaterialWeaponPick()
    {
        // Uses the index into weaponInventory, relying on the option order built in
        // OpenWeaponChooseNotice.
        master.AttachMaterial(master.weaponInventory[weaponPickDD.value], currentlyAttachingMaterial);
        CloseNotificationBox();
        weaponPickNotice.gameObject.SetActive(false);
    }

    /// <summary>
    /// Same dropdown setup as OpenWeaponChooseNotice, but confirming goes straight to the
    /// sharpening game with no extra warning.
    /// </summary>
    public void OpenWeaponSharpenChooseNotice()
    {
        if (master.weaponInventory.Count > 0)
        {
            weaponSharpenPickNotice.gameObject.SetActive(true);

            weaponSharpenPickDD.options.Clear();

            for (int i = 0; i < master.weaponInventory.Count; i++)
            {
                weaponSharpenPickDD.options.Add(new Dropdown.OptionData(master.weaponInventory[i].name));
            }

            weaponSharpenPickDD.value = 0;
            weaponSharpenPickDD.RefreshShownValue();
            weaponSharpenPickNotice.confirmButton.onClick.RemoveAllListeners();
            // The weapon is picked from the dropdown value at click time.
            weaponSharpenPickNotice.confirmButton.onClick.AddListener(delegate
            {
                ConfirmSharpenWeaponPick(master.weaponInventory[weaponSharpenPickDD.value]);
            });
        }
        else
        {
            FadeMessage("You have no weapons.", 0.05f);
        }
    }

    /// <summary>
    /// Closes the pick notice and starts sharpening the chosen weapon with the sharpener stored
    /// earlier.
    /// </summary>
    void ConfirmSharpenWeaponPick(WeaponCrafter.Weapon toSharpen)
    {
        weaponSharpenPickNotice.gameObject.SetActive(false);
        ShowSharpeningGame(toSharpen);
    }

    /// <summary>
    /// Hides the shared notice box whatever it was showing.
    /// </summary>
    public void CloseNotificationBox()
    {
        notificationBox.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the enchant screen object.
    /// </summary>
    public void ShowEnchantScreen()
    {
        enchant.SetActive(true);
    }

    public void HideEnchantScreen()
    {
        enchant.SetActive(false);
    }

    /// <summary>
    /// The ore and enchant inventories take turns in the same area; exactly one is shown.
    /// </summary>
    public void SwitchToEnchantInventory()
    {
        oreInvContent.gameObject.SetActive(false);
        enchantInvContent.gameObject.SetActive(true);
    }

    /// <summary>
    /// Reverse of SwitchToEnchantInventory; ClickMainButton calls it for every tab except "for".
    /// </summary>
    public void SwitchToOreInventory()
    {
        oreInvContent.gameObject.SetActive(true);
        enchantInvContent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the enchant list only for a weapon that has a free slot; other equipment is ignored
    /// without a message.
    /// </summary>
    public void ShowEnchantList(WeaponCrafter.Equipment e)
    {
        if (e is WeaponCrafter.Weapon)
        {
            WeaponCrafter.Weapon w = e as WeaponCrafter.Weapon;
            // A weapon with 2 slots and 2 enchants gets the "no slots" message instead of the
            // list.
            if (w.enchantSlots > 0 && w.enchants.Count < w.enchantSlots)
            {
                SwitchToEnchantInventory();
                PopulateEnchantments(e);
                enchantScroll.SetActive(true);

                // During the tutorial the back button stays hidden so the player cannot leave the
                // enchant step.
                if (!master.inTutorial)
                {
                    backButton.SetActive(true);
                }
            }
            else
            {
                FadeMessage("No more enchant slots left on this weapon.", 0.07f);
            }
        }
    }

    /// <summary>
    /// Hides the enchant list and its back button together.
    /// </summary>
    public void HideEnchantList()
    {
        enchantScroll.SetActive(false);
        backButton.SetActive(false);
    }
    
    /// <summary>
    /// Rebuilds the battle enchant buttons for a weapon, one per enchant, placed in the battle
    /// panel next to the attack cooldown. The weapon must already have an inventory row, since the
    /// lookup below throws otherwise.
    /// </summary>
    public void RefreshEnchantButtons(WeaponCrafter.Equipment equipment)
    {
        if (equipment is WeaponCrafter.Weapon)
        {

            WeaponCrafter.Weapon w = equipment as WeaponCrafter.Weapon;
            // Indexing throws KeyNotFoundException if RefreshWeapons has not yet created this
            // weapon's row.
            EquipmentInvEntry inv = weaponInvEntries[w];

            // The old buttons are destroyed even if the new weapon has no enchants.
            List<SpecialAttackOrganizer> keysForAction = enchantButtons.Values.ToList();

            for (int i = 0; i < keysForAction.Count; i++)
            {
                Destroy(keysForAction[i].gameObject);
            }

            enchantButtons.Clear();

            // When Master reports no weapon, no buttons are created after the old ones are
            // cleared.
            if (master.HasWeapon())
            {
                for (int k = 0; k < w.enchants.Count; k++)
                {
                    WeaponCrafter.Enchant e = w.enchants[k];

                    GameObject go = Instantiate(enchantButtonPrefab, battlePanel.transform);
                    SpecialAttackOrganizer sao = go.GetComponent<SpecialAttackOrganizer>();
                    RectTransform rt = go.GetComponent<RectTransform>();

                    // The index is stored on the button and read at click time by UseEnchant, so
                    // it must match the enchant's position in w.enchants.
                    sao.enchantIndex = k;

                    sao.enchantImage.sprite = e.thumbNail;

                    // The closure reads sao.enchantIndex, not k, so it keeps the index set for
                    // this button.
                    sao.enchantButton.onClick.AddListener(delegate
                    {
                        master.UseEnchant(sao.enchantIndex);
                    });

                    sao.fill.fillAmount = 1;

                    // x = 115(k + 1) + 95k = 210k + 115, so buttons sit at 115, 325, 535 and so
                    // on, all at y = 115.
                    rt.anchoredPosition = new Vector2(115 * (k + 1) + 95 * (k), 115);
                    // Placed just after the attack cooldown object in sibling order, which sets
                    // the draw order among the panel's children.
                    rt.SetSiblingIndex(attackCDObject.GetSiblingIndex() + 1);

                    // Keyed by enchant; the same enchant object appearing twice in w.enchants
                    // would make Add throw ArgumentException.
                    enchantButtons.Add(e, sao);
                }
            }
        }
    }

    public void UpdateEnchantCDFill(WeaponCrafter.Enchant e)
    {
        // Fill grows from 0 toward 1 as the cooldown elapses. A zero cooldown divides by zero.
        // An enchant whose button is not shown keeps cooling down with no fill to update.
        if (enchantButtons.ContainsKey(e))
        {
            enchantButtons[e].fill.fillAmount = e.timeSinceLast/e.cooldown;
        }
    }
    
    /// <summary>
    /// Returns a random point in the rect's local space with each side moved inward by padding; a
    /// rect from -100 to 100 with padding 10 gives -90 to 90 on each axis.
    /// </summary>
    public Vector2 GetRandomPointOnRectTransform(RectTransform rectTransform, float padding)
    {
        var yMin = rectTransform.rect.yMin + padding;
        var yMax = rectTransform.rect.yMax - padding;
        var xMin = rectTransform.rect.xMin + padding;
        var xMax = rectTransform.rect.xMax - padding;

        // Random.Range with floats includes both ends of the range.
        return new Vector2(UnityEngine.Random.Range(xMin, xMax), UnityEngine.Random.Range(yMin, yMax));
    }

    /// <summary>
    /// Replaces the mine list with the ore mini-game, showing the ore's picture and the target
    /// circle.
    /// </summary>
    public void ShowOreGame(WeaponCrafter.Ore ore)
    {
        minePanel.SetActive(false);
        oreGamePanel.SetActive(true);
        oreGameMine.sprite = ore.image;
        oreGameCircle.gameObject.SetActive(true);
    }

    /// <summary>
    /// Position is in the circle's anchored space, for example a point from
    /// GetRandomPointOnRectTransform.
    /// </summary>
    public void MoveOreGameCircle(Vector2 pos)
    {
        oreGameCircle.anchoredPosition = pos;
    }

    /// <summary>
    /// Set only when the action box opens for a Weapon Sharpener; ShowSharpeningGame passes
    /// whatever was stored last.
    /// </summary>
    WeaponCrafter.Utility currentSharpeningTool;

    /// <summary>
    /// Shows the sharpening game for a weapon, locks the main buttons and starts sharpening in
    /// Master.
    /// </summary>
    public void ShowSharpeningGame(WeaponCrafter.Weapon weapon)
    {
        weaponSharpeningImage.sprite = weapon.image;
        // The weapon outline must be chosen and handed to Master before StartSharpening runs; it
        // is null for a name that matches no outline.
        master.swordRect = SwitchSharpeningRect(weapon);
        weaponSharpeningGame.SetActive(true);
        // Main buttons stay locked until EndSwordSharpeningGame re-enables them.
        ToggleButtonsEnabled(false);

        // Uses the sharpener stored when its action box was last opened.
        master.StartSharpening(weapon, currentSharpeningTool);
    }

    /// <summary>
    /// Hides the sharpening game and gives the main buttons back.
    /// </summary>
    public void EndSwordSharpeningGame()
    {
        weaponSharpeningGame.SetActive(false);
        ToggleButtonsEnabled(true);
    }

    /// <summary>
    /// Both values are formatted with one decimal; percent is already a percentage, for example
    /// 42.5 shows "42.5%".
    /// </summary>
    public void UpdateSharpText(float timeLeft, double percent)
    {
        sharpTimeText.text = timeLeft.ToString("n1") + " sec.";
        sharpPercentText.text = percent.ToString("n1") + "%";
    }

    /// <summary>
    /// Hides every weapon outline, then shows and returns the first one whose keyword appears in
    /// the weapon's name, checked in the order below. A name with no keyword leaves all outlines
    /// hidden and returns null.
    /// </summary>
    RectTransform SwitchSharpeningRect(WeaponCrafter.Weapon weapon)
    {
        daggerRect.gameObject.SetActive(false);
        shortSwordRect.gameObject.SetActive(false);
        scimitarRect.gameObject.SetActive(false);
        battleAxeRect.gameObject.SetActive(false);
        greatAxeRect.gameObject.SetActive(false);
        greatSwordRect.gameObject.SetActive(false);
        spearRect.gameObject.SetActive(false);
        morningStarRect.gameObject.SetActive(false);
        wandRect.gameObject.SetActive(false);

        // Substring checks in this order mean the first match wins, so a name containing two
        // keywords gets the earlier one.
        if (weapon.name.Contains("Dagger"))
        {
            daggerRect.gameObject.SetActive(true);
            return daggerRect;
        }
        else if (weapon.name.Contains("Short"))
        {
            // Matched by "Short" alone, so any weapon name containing that word uses the short
            // sword outline.
            shortSwordRect.gameObject.SetActive(true);
            return shortSwordRect;
        }
        else if (weapon.name.Contains("Scimitar"))
        {
            scimitarRect.gameObject.SetActive(true);
            return scimitarRect;
        }
        else if (weapon.name.Contains("Battleaxe"))
        {
            battleAxeRect.gameObject.SetActive(true);
            return battleAxeRect;
        }
        else if (weapon.name.Contains("Greataxe"))
        {
            greatAxeRect.gameObject.SetActive(true);
            return greatAxeRect;
        }
        else if (weapon.name.Contains("Greatsword"))
        {
            greatSwordRect.gameObject.SetActive(true);
            return greatSwordRect;
        }
        else if (weapon.name.Contains("Spear"))
        {
            spearRect.gameObject.SetActive(true);
            return spearRect;
        }
        else if (weapon.name.Contains("Morningstar"))
        {
            morningStarRect.gameObject.SetActive(true);
            return morningStarRect;
        }
        else if (weapon.name.Contains("Wand"))
        {
            wandRect.gameObject.SetActive(true);
            return wandRect;
        }
        
        // Reached only when no keyword matched; every outline was hidden above.
        return null;
    }

    /// <summary>
    /// Reverse of ShowOreGame: the mine list returns and the mini-game and its circle are hidden.
    /// </summary>
    public void ShowMinePanel()
    {
        minePanel.SetActive(true);
        oreGamePanel.SetActive(false);
        oreGameCircle.gameObject.SetActive(false);
    }

    /// <summary>
    /// Axis-aligned screen test: converts the rect's bottom-left and top-right corners to screen
    /// space through Camera.main and checks the point between them, edges included.
    /// </summary>
    public bool LocalRectContainsScreenPoint(Vector2 screenPoint, RectTransform localRect)
    {
        Vector3[] worldCorners = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 and 2
        // are opposite corners.
        localRect.GetWorldCorners(worldCorners);

        // Uses Camera.main for both corners; the result depends on that camera matching the
        // canvas's rendering.
        Vector2 corner1 = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[0]);
        Vector2 corner2 = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[2]);

        // Correct only while the rect is not rotated, since just two opposite corners are
        // compared.
        if (screenPoint.x >= corner1.x && screenPoint.x <= corner2.x && screenPoint.y >= corner1.y && screenPoint.y <= corner2.y)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tests a point against a possibly rotated rect using its two diagonals. The point's
    /// projections on each diagonal, divided by that diagonal's half length, must sum to at most 1.
    /// For a square this region is the square itself at any rotation: the center gives 0 and a
    /// corner gives exactly 1.
    /// </summary>
    public bool LocalDiagonalRectContainsScreenPoint(Vector2 screenPoint, RectTransform localRect)
    {
        Vector3[] worldCorners = new Vector3[4];
        localRect.GetWorldCorners(worldCorners);

        // All four corners are converted, in GetWorldCorners order, because each diagonal needs
        // its own pair.
        Vector2 bottomLeftCorner = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[0]);
        Vector2 topLeftCorner = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[1]);
        Vector2 topRightCorner = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[2]);
        Vector2 bottomRightCorner = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[3]);

        // Compute the center of the rect.
        Vector2 center = (bottomLeftCorner + topRightCorner) * 0.5f;

        // Get half lengths of the diagonals.
        float width = 0.5f * Vector2.Distance(bottomLeftCorner, topRightCorner);
        float height = 0.5f * Vector2.Distance(topLeftCorner, bottomRightCorner);

        // Compute unit vectors along the diagonals.
        Vector2 horzUnit = (topRightCorner - bottomLeftCorner) / (2 * width);
        // The second diagonal runs top-left to bottom-right; with the first it forms the two axes
        // used for the projections.
        Vector2 vertUnit = (topLeftCorner - bottomRightCorner) / (2 * height);

        // Move origin to the center of the rectangle
        Vector2 p = screenPoint - center;

        // Project vector rp to each unit vector
        float h = Mathf.Abs(Vector2.Dot(p, horzUnit));
        float v = Mathf.Abs(Vector2.Dot(p, vertUnit));

        // Points on the boundary, where the sum equals 1, count as inside.
        return ((h / width) + (v / height) <= 1.0f);
    }

    /// <summary>
    /// Sets interactable on every button in mainButtons to the same value.
    /// </summary>
    public void ToggleButtonsEnabled(bool enable)
    {
        for (int i = 0; i < mainButtons.Count; i++)
        {
            mainButtons[i].interactable = enable;
        }
    }
    #endregion
}
