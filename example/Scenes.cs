// The two scenes Unity would load, built in code: what the inspector held (objects, fields,
// prefabs, button wiring) and the base data from GameData.json. No game rule lives here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WeaponCrafter;

/// <summary>
/// Shares master, ui and pointerActions with Host; Open clears them all before any scene is built,
/// so a new game never sees objects from an earlier one.
/// </summary>
public static class Scenes
{
	/// <summary>
	/// Null from Open until BuildMain runs, which happens when the loader opens the Main scene.
	/// </summary>
	public static Master master;
	public static UI ui;
	/// <summary>Pointer-down and pointer-up actions, as the scene's event triggers held them.</summary>
	public static Dictionary<GameObject, UnityAction[]> pointerActions = new Dictionary<GameObject, UnityAction[]>();

	/// <summary>
	/// An inactive root for templates, so neither Host's Show and Find nor its taps ever reach
	/// them.
	/// </summary>
	static Transform prefabs;

	/// <summary>Forgets any earlier game, registers the main scene and opens the loading scene.</summary>
	public static void Open()
	{
		Engine.Reset();
		pointerActions.Clear();
		master = null;
		ui = null;
		// The name registered here must match the loader's scene string below, or BuildMain is
		// never called.
		SceneManager.Register("Main", BuildMain);

		Loader loader = new GameObject("Loading").AddComponent<Loader>();
		loader.scene = "Main";
		// Named loadingBar, which is among Host's filled images, so Show prints its progress from
		// 0.00.
		loader.loadingBar = Make("loadingBar", loader.transform, 800, 40).AddComponent<Image>();
		loader.loadingBar.fillAmount = 0;
		loader.percentText = Label("percentText", loader.transform, "0%");
	}

	static void BuildMain()
	{
		Transform canvas = Make("Canvas", null, 1080, 1920).transform;
		((RectTransform)canvas).anchoredPosition = new Vector2(540, 960);
		prefabs = Make("Prefabs", null, 0, 0, false).transform;

		// Master, UI and Clock are linked to each other by hand here, just as inspector fields
		// would link them.
		master = new GameObject("Master").AddComponent<Master>();
		ui = new GameObject("UI").AddComponent<UI>();
		Clock clock = new GameObject("Clock").AddComponent<Clock>();
		master.ui = ui;
		master.clock = clock;
		master.save = new GameObject("SaveManager").AddComponent<SaveManager>();
		master.playerData = new PlayerData();
		ui.master = master;
		clock.master = master;
		// Fill writes into master's fields and walks its lists, so this must come after master
		// exists and before anything reads that data.
		LoadData(clock);

		// BuildTutorial comes last because it looks up M, F, S and B from BuildHud, FI from
		// BuildForge and SI from BuildShop by name.
		BuildHud(canvas);
		BuildMine(canvas);
		BuildForge(Put(ui, "forgeButtons", canvas, 1080, 1400, false).transform);
		BuildShop(Put(ui, "shopButtons", canvas, 1080, 1400, false).transform);
		BuildBattle(canvas);
		BuildBoxes(canvas);
		BuildPrefabs();
		BuildTutorial(canvas);

		// mainButtons lock navigation; tutorialButtons are the ones the tutorial unlocks by name
		string[] tutorialNames = { "M", "F", "FI", "B", "S", "SI" };
		ui.tutorialButtons = new Button[tutorialNames.Length];
		for (int i = 0; i < tutorialNames.Length; i++)
		{
			// Find returns the first object of that name anywhere under the canvas.
			ui.tutorialButtons[i] = Find(canvas, tutorialNames[i]).GetComponent<Button>();
			ui.mainButtons.Add(ui.tutorialButtons[i]);
		}
		// Recipes and Buy Items join mainButtons but not tutorialButtons, so the tutorial never
		// unlocks them by name.
		ui.mainButtons.Add(ui.craftButton.GetComponent<Button>());
		ui.mainButtons.Add(ui.buyItemsButton.GetComponent<Button>());
	}

	static void BuildHud(Transform canvas)
	{
		// 800 above the canvas centre, at the top of the 1920-high screen.
		Transform hud = Make("HUD", canvas, 1080, 300, true, 0, 800).transform;
		Put(ui, "levelText", hud, 100, 60);
		Put(ui, "goldText", hud, 300, 60);
		Put(ui, "expBar", hud, 1000, 20);
		Put(ui, "HPBar", hud, 500, 60);
		Put(ui, "energyBar", hud, 500, 60);
		// Each bar takes its flasher's colour as its own colour, red for HP and yellow for energy.
		ui.hpFlasher = Flasher(ui.HPBar, new Color(1, 0, 0, 1));
		ui.energyFlasher = Flasher(ui.energyBar, new Color(1, 0.92f, 0.016f, 1));
		// Added with no label, so Host taps these by object name: tap HPBar asks for an HP refill,
		// tap energyBar for an energy one.
		AddButton(ui.HPBar.gameObject, null, delegate { master.AdForRefill(true); });
		AddButton(ui.energyBar.gameObject, null, delegate { master.AdForRefill(false); });
		Put(ui, "HPText", hud, 500, 60);
		Put(ui, "energyText", hud, 500, 60);
		Put(ui, "statsText", hud, 500, 200);
		Put(ui, "BG", canvas, 1080, 1920);

		MainButton(canvas, "M", "min", "MineMenu");
		// F hands both forge tutorial state names to ProgressTutorialOnState, one per click, in
		// this order.
		MainButton(canvas, "F", "for", "ForgeMenu", "ForgeMenuAfterBattle");
		MainButton(canvas, "S", "sho", "ShopMenu");
		MainButton(canvas, "B", "bat", "BattleMenu");
		MakeButton("save", hud, "Save", master.ForceSave);
		MakeButton("quit", hud, "Save & Quit", master.SaveAndQuit);
		MakeButton("stats", hud, "Stats", ui.UpdateStatsText);
	}

	static void BuildMine(Transform canvas)
	{
		Transform mine = Put(ui, "minePanel", canvas, 1080, 1200).transform;
		Put(ui, "oreContent", mine, 1000, 1200);
		// Both inventory strips take the same place at the foot of the screen; only the ore one
		// starts active.
		Put(ui, "oreInvContent", canvas, 1000, 300, true, 0, -750);
		Put(ui, "enchantInvContent", canvas, 1000, 300, false, 0, -750);
		ui.oreEntryHeight = 150;

		Transform game = Put(ui, "oreGamePanel", canvas, 1080, 1200, false).transform;
		Transform rock = Put(ui, "oreGameMine", game, 800, 800).transform;
		Put(ui, "oreGameCircle", rock, 128, 128, false);
		Transform slider = Put(ui, "oreGameSlider", game, 800, 60, true, 0, -500).transform;
		// The handle sits inside a slide-area object that no UI field refers to, so it is made
		// with Make rather than Put.
		Put(ui, "oreGameSliderHandle", Make("Handle Slide Area", slider, 800, 60).transform, 40, 60);
		master.rockBits = Make("rockBits", game, 10, 10).AddComponent<ParticleSystem>();
		master.rockBitsMat = new UnityEngine.Material();
	}

	static void BuildForge(Transform page)
	{
		Transform recipeTabs = Put(ui, "forgeRecipeButtons", page, 1080, 100, true, 0, 600).transform;
		Transform inventoryTabs = Put(ui, "forgeInventoryButtons", page, 1080, 100, false, 0, 600).transform;
		// The same three tabs are built into both rows; the inventory row starts hidden, so a tap
		// on Weapons reaches the recipe row until FI swaps them.
		foreach (Transform tabs in new[] { recipeTabs, inventoryTabs })
		{
			MakeButton("Weapons", tabs, "Weapons", delegate { ui.SwitchRecipeContent("wep"); });
			MakeButton("Armor", tabs, "Armor", delegate
			{
				ui.SwitchRecipeContent("arm");
				// The Armor tab also reports ClickArmor to the tutorial, after it switches the
				// content.
				master.ProgressTutorialOnState("ClickArmor");
			});
			MakeButton("Utility", tabs, "Utility", delegate { ui.SwitchRecipeContent("uti"); });
		}

		// Recipes start shown with the weapons content; the forge inventory starts hidden.
		Scroll(page, "recipeScroll", true, "weaponsRecipeContent", "armorRecipeContent", "utilityRecipeContent");
		Scroll(page, "forgeInvScroll", false, "weaponsInvContent", "armorInvContent", "utilityInvContent");
		ui.recipeEntryHeight = 200;
		ui.equipmentEntryHeight = 200;

		ui.inventoryButton = MakeButton("FI", page, "FI", delegate
		{
			// The delegate reads ui.craftButton when clicked, so it is fine that the field is set
			// only further down.
			ShowInventory(true, ui.forgeInvScroll, ui.forgeInventoryButtons, ui.craftButton, ui.recipeScroll, ui.forgeRecipeButtons, ui.inventoryButton);
			master.ProgressTutorialOnState("EquipmentInventory");
		}).gameObject;
		ui.craftButton = MakeButton("craftButton", page, "Recipes", delegate
		{
			ShowInventory(false, ui.forgeInvScroll, ui.forgeInventoryButtons, ui.craftButton, ui.recipeScroll, ui.forgeRecipeButtons, ui.inventoryButton);
			master.ProgressTutorialOnState("CraftList");
		}).gameObject;
		// Hidden at first, because the recipe lists are what shows first; FI makes it appear.
		ui.craftButton.SetActive(false);

		Transform forge = Put(ui, "forge", page, 400, 400, false, -250, 0).transform;
		// Host's press on forge calls ClickForge and its release calls UnclickForge, in that order
		// of the array.
		pointerActions[forge.gameObject] = new UnityAction[] { master.ClickForge, master.UnclickForge };
		Put(ui, "forgeFire", page, 400, 100, false);
		Put(ui, "forgeTempBar", forge, 400, 40);
		Put(ui, "forgeCompleteBar", forge, 400, 40);
		MakeButton("anvil", forge, "Anvil", master.ClickAnvil);
		// The slider lies inside its bar object, which starts hidden.
		Put(ui, "anvilSlider", Put(ui, "anvilSliderBar", forge, 600, 60, false).transform, 600, 60);

		Transform enchantScroll = Put(ui, "enchantScroll", page, 1080, 1000, false).transform;
		Put(ui, "enchantContent", enchantScroll, 1000, 1000);
		ui.enchantEntryHeight = 200;
		AddButton(Put(ui, "backButton", page, 200, 100, false), "Back", ui.HideEnchantList);

		Transform enchant = Put(ui, "enchant", page, 1080, 1000, false).transform;
		// Set before the two lines below, because Line parents each one to master.enchantRect.
		master.enchantRect = Make("enchantRect", enchant, 900, 900).GetComponent<RectTransform>();
		// Lives under the inactive prefabs root, so the segment template is never listed itself.
		Image segment = Make("segment", prefabs, 10, 10).AddComponent<Image>();
		master.enchantLine = Line("enchantLine", segment, new Color(1, 1, 1, 1));
		master.userLine = Line("userLine", segment, new Color(0, 0.5f, 1, 1));
		master.starTrail = Make("starTrail", enchant, 20, 20, false);

		Transform sharpening = Put(ui, "weaponSharpeningGame", page, 1080, 1000, false).transform;
		Put(ui, "weaponSharpeningImage", sharpening, 800, 800);
		foreach (string rect in new[] { "daggerRect", "shortSwordRect", "scimitarRect", "battleAxeRect", "greatAxeRect", "greatSwordRect", "spearRect", "morningStarRect", "wandRect" })
		{
			// One hidden area for each weapon shape, all in the same place and size.
			Put(ui, rect, sharpening, 600, 150, false);
		}
		Put(ui, "sharpTimeText", sharpening, 300, 60);
		Put(ui, "sharpPercentText", sharpening, 300, 60);
		master.sparks = Make("sparks", sharpening, 10, 10).AddComponent<ParticleSystem>();
	}

	static void BuildShop(Transform page)
	{
		Transform buyTabs = Put(ui, "shopBuyButtons", page, 1080, 100, true, 0, 600).transform;
		Transform inventoryTabs = Put(ui, "shopInvButtons", page, 1080, 100, false, 0, 600).transform;
		MakeButton("Potions", buyTabs, "Potions", delegate { ui.SwitchShopContent("pot"); });
		MakeButton("Materials", buyTabs, "Materials", delegate { ui.SwitchShopContent("mat"); });
		MakeButton("Cash Shop", buyTabs, "Cash Shop", delegate { ui.SwitchShopContent("cas"); });
		// The inventory row repeats Potions and Materials but has no Cash Shop tab.
		MakeButton("Potions", inventoryTabs, "Potions", delegate { ui.SwitchShopContent("pot"); });
		MakeButton("Materials", inventoryTabs, "Materials", delegate { ui.SwitchShopContent("mat"); });

		Scroll(page, "shopBuyScroll", true, "buyPotionsContent", "buyMaterialsContent", "cashShopContent");
		Scroll(page, "shopInvScroll", false, "potionInvContent", "materialInvContent");
		ui.shopEntryHeight = 200;
		ui.itemInvHeight = 200;

		ui.itemInvButton = MakeButton("SI", page, "SI", delegate
		{
			ShowInventory(true, ui.shopInvScroll, ui.shopInvButtons, ui.buyItemsButton, ui.shopBuyScroll, ui.shopBuyButtons, ui.itemInvButton);
			master.ProgressTutorialOnState("ItemInventory");
		}).gameObject;
		ui.buyItemsButton = MakeButton("buyItemsButton", page, "Buy Items", delegate
		{
			// Unlike the forge's Recipes button, Buy Items reports nothing to the tutorial.
			ShowInventory(false, ui.shopInvScroll, ui.shopInvButtons, ui.buyItemsButton, ui.shopBuyScroll, ui.shopBuyButtons, ui.itemInvButton);
		}).gameObject;
		ui.buyItemsButton.SetActive(false);
	}

	static void BuildBattle(Transform canvas)
	{
		// Hidden until B is tapped, since MainButton shows it only on the bat page.
		Transform picker = Put(ui, "stagePicker", canvas, 1080, 300, false).transform;
		Put(ui, "stagesContent", picker, 1000, 200);
		ui.stageButtonSize = new Vector2(200, 200);
		MakeButton("last stage", picker, "Last Stage", ui.JumpToLastStage);

		Transform stuff = Put(ui, "battleStuff", canvas, 1080, 1200, false).transform;
		Transform panel = Put(ui, "battlePanel", stuff, 1080, 1200).transform;
		Put(ui, "enemyImage", panel, 400, 400, true, 0, 200);
		// Copied from enemyImage, so it must follow the Put that sets that field.
		ui.enemyRectTransform = ui.enemyImage.rectTransform;
		// No label, so Host taps the enemy by its name, enemyImage.
		AddButton(ui.enemyImage.gameObject, null, master.AttackEnemy);
		Put(ui, "enemyHPFill", panel, 600, 40);
		Put(ui, "enemyNameText", panel, 600, 60);
		Put(ui, "enemyHPText", panel, 600, 60);
		Put(ui, "battleStageText", panel, 300, 60);
		Put(ui, "battleStageProgressText", panel, 300, 60);
		Transform cooldown = Put(ui, "attackCDObject", panel, 200, 40).transform;
		Put(ui, "attackCDFill", cooldown, 200, 40);
		// The field keeps the button's label Text, which Host shows as AUTO OFF.
		ui.attackAutoText = MakeButton("auto", panel, "AUTO\nOFF", ui.ToggleAutoAttack).GetComponentInChildren<Text>();
		AddButton(Put(ui, "battleNextStageButton", panel, 200, 100, false), "Next Stage", master.AdvanceBattleStage);
		MakeButton("back", panel, "Back", ui.ClickBackToStageSelect);
	}

	static void BuildBoxes(Transform canvas)
	{
		// Put has already added the field's component, which Notice fetches and fills, so
		// notificationBox must be typed as a NoticeWarningOrganizer.
		Notice(Put(ui, "notificationBox", canvas, 900, 600, false), "Yes");
		// Close and No are built with no listener attached.
		ui.notificationBox.closeButton = MakeButton("closeButton", ui.notificationBox.transform, "Close", null);
		ui.notificationBox.denyButton = MakeButton("denyButton", ui.notificationBox.transform, "No", null);
		Notice(Put(ui, "weaponPickNotice", canvas, 900, 600, false), "OK");
		Put(ui, "weaponPickDD", ui.weaponPickNotice.transform, 600, 80);
		Notice(Put(ui, "weaponSharpenPickNotice", canvas, 900, 600, false), "OK");
		Put(ui, "weaponSharpenPickDD", ui.weaponSharpenPickNotice.transform, 600, 80);

		// Reuses a FadeOrangizer if Put added one, and adds one if not.
		Fader(Put(ui, "fadeMessageBox", canvas, 900, 100, false));

		// As with the notices, the box's component is the one Put added for the field's type.
		EquipmentActionBoxOrganizer box = Put(ui, "equipmentActionBox", canvas, 900, 600, false).GetComponent<EquipmentActionBoxOrganizer>();
		box.upgrade = MakeButton("upgrade", box.transform, "Upgrade", null);
		box.enchant = MakeButton("enchant", box.transform, "Enchant", null);
		box.recycle = MakeButton("recycle", box.transform, "Recycle", null);
		box.upgradeReq = Make("upgradeReq", box.transform, 600, 100).GetComponent<RectTransform>();
	}

	static void BuildPrefabs()
	{
		OreEntry ore = Put(ui, "oreFab", prefabs, 1000, 150).AddComponent<OreEntry>();
		ore.oreImage = Make("oreImage", ore.transform, 120, 120).AddComponent<Image>();
		ore.bar = Make("bar", ore.transform, 400, 30).AddComponent<Image>();
		// Named bar, which Host lists as a filled image, so each ore entry shows its progress from
		// 0.00.
		ore.bar.fillAmount = 0;
		ore.nameText = Label("nameText", ore.transform, "");
		ore.statusText = Label("statusText", ore.transform, "");
		ore.descriptionText = Label("descriptionText", ore.transform, "");
		ore.oreButton = MakeButton("oreButton", ore.transform, "Mine", null);
		ore.lockPanel = Make("lockPanel", ore.transform, 1000, 150);
		ore.lockText = Label("lockText", ore.lockPanel.transform, "");

		ui.oreInvFab = Amount("oreInvFab");
		ui.moneyReqFab = Amount("moneyReqFab");
		Put(ui, "enchantThumbPrefab", prefabs, 80, 80).AddComponent<Image>();
		// No button names, so this entry has neither an equip nor a modify button.
		ui.emptySlotFab = Entry("emptySlotFab", null, null);

		RecipeEntry recipe = Put(ui, "recipeEntryFab", prefabs, 1000, 200).AddComponent<RecipeEntry>();
		recipe.image = Make("image", recipe.transform, 150, 150).AddComponent<Image>();
		recipe.nameText = Label("nameText", recipe.transform, "");
		recipe.descriptionText = Label("descriptionText", recipe.transform, "");
		recipe.clickButton = MakeButton("clickButton", recipe.transform, "Craft", null);
		recipe.reqRect = Make("reqRect", recipe.transform, 600, 100).GetComponent<RectTransform>();

		// The upgradeButton field holds the button labelled Modify.
		ui.inventoryEquipmentFab = Entry("inventoryEquipmentFab", "Equip", "Modify");
		ui.shopEntryFab = Entry("shopEntryFab", "Buy", null);
		ui.itemInvFab = Entry("itemInvFab", "Use", null);
		ui.iapEntryFab = Entry("iapEntryFab", "Buy", null);
		// The IAP entry's Buy button also carries an IAPButton component.
		ui.iapEntryFab.GetComponent<EquipmentInvEntry>().equipButton.gameObject.AddComponent<IAPButton>();

		SpecialAttackOrganizer spell = Put(ui, "enchantButtonPrefab", prefabs, 150, 150).AddComponent<SpecialAttackOrganizer>();
		spell.enchantImage = Make("enchantImage", spell.transform, 150, 150).AddComponent<Image>();
		// Named fill, so Show prints each spell button's fill amount.
		spell.fill = Make("fill", spell.transform, 150, 150).AddComponent<Image>();
		spell.enchantButton = MakeButton("enchantButton", spell.transform, "Spell", null);

		GameObject stage = Put(ui, "stageFab", prefabs, 200, 200);
		// Put makes the stage object; AddButton turns it into a button labelled Stage.
		AddButton(stage, "Stage", null);
		Fader(Put(ui, "damageTextFab", prefabs, 200, 80));
		Put(ui, "oreGameHitMarker", prefabs, 10, 60);
	}

	static void BuildTutorial(Transform canvas)
	{
		// The tutorial group gets an Image, and every page below is a hidden child of it.
		Put(ui, "tutorialGroup", canvas, 1080, 1920, false).AddComponent<Image>();
		MakeButton("Skip", ui.tutorialGroup.transform, "Skip", master.SkipTutorial);

		List<GameObject> pages = new List<GameObject>();
		// These pages ask nothing of the player, so each one gets a Next button that moves the
		// tutorial on itself.
		string[] readOnly = { "Welcome", "EnemyInfo", "ArmorExplain", "UtilityMention", "MaterialIAP", "TutorialEnd" };
		// One page per enum value from Welcome to TutorialEnd, added in enum order, so the page
		// array follows the states.
		for (Master.TutorialState state = Master.TutorialState.Welcome; state <= Master.TutorialState.TutorialEnd; state++)
		{
			string page = state.ToString();
			GameObject go = Make(page, ui.tutorialGroup.transform, 1000, 400, false);
			// A state with no text here shows its own name as its text.
			Label("tutorialText", go.transform, TutorialTexts.ContainsKey(page) ? TutorialTexts[page] : page);
			if (Array.IndexOf(readOnly, page) >= 0)
			{
				// page is declared inside the loop, so each Next captures the name of its own page
				// and not the last one.
				MakeButton("Next", go.transform, "Next", delegate { master.ProgressTutorialOnState(page); });
			}
			pages.Add(go);
		}
		ui.tutorialObjects = pages.ToArray();
	}

	/// <summary>
	/// Keyed by TutorialState names; BuildTutorial looks each page up by the state's ToString.
	/// </summary>
	static readonly Dictionary<string, string> TutorialTexts = new Dictionary<string, string>
	{
		{ "Welcome", "Welcome, smith! Let's learn the ropes." },
		{ "MineMenu", "Tap M to go to the mine." },
		{ "Coal", "Tap Mine on Coal." },
		{ "CoalMiningGame", "Tap the circle five times." },
		{ "Tin", "Now mine some Tin." },
		{ "TinMiningGame", "Tap the circle five times." },
		{ "ForgeMenu", "Tap F to go to the forge." },
		{ "ShortswordClick", "Craft a Short Sword." },
		{ "ForgeGameCraft", "Hold the forge to heat it, then tap the anvil twice to strike." },
		{ "EquipmentInventory", "Tap FI to see your equipment." },
		{ "ModifyToEnchant", "Tap Modify on the Short Sword." },
		{ "ClickEnchant", "Tap Enchant." },
		{ "SelectEnchant", "Pick Fire Storm." },
		{ "EnchantGame", "Trace each line from one end to the other." },
		{ "BattleMenu", "Tap B to go to battle." },
		{ "ChooseStage", "Pick Stage 1." },
		{ "EnemyInfo", "Enemies attack every few seconds." },
		{ "HitEnemy", "Tap the enemy to attack it." },
		{ "UseEnchant", "Cast your enchant." },
		{ "ToggleAutoAttack", "Turn auto attack on." },
		{ "NextStage", "Tap Next Stage." },
		{ "ExitBattle", "Tap Back to leave the battle." },
		{ "ForgeMenuAfterBattle", "Tap F to go back to the forge." },
		{ "ModifyToUpgrade", "Tap Modify on the Short Sword." },
		{ "ClickUpgrade", "Tap Upgrade." },
		{ "ForgeGameUpgrade", "Forge the upgrade." },
		{ "CraftList", "Tap Recipes." },
		{ "ClickArmor", "Tap Armor." },
		{ "ChainmailClick", "Craft Chain Mail." },
		{ "ForgeGameArmor", "Forge the armor." },
		{ "ArmorExplain", "Armor lowers the damage you take, but weighs you down." },
		{ "UtilityMention", "Pickaxes and sharpeners are under Utility." },
		{ "ShopMenu", "Tap S to go to the shop." },
		{ "HealthPotionBuyClick", "Buy a Large Health Potion; this one is free." },
		{ "ItemInventory", "Tap SI to see your items." },
		{ "HealthPotionUseClick", "Use the potion." },
		{ "MaterialIAP", "Materials make your weapons stronger." },
		{ "TutorialEnd", "That's all. Good luck!" },
	};

	/// <summary>M, F, S and B: the page, the mine panel shown only on its own page, and the tutorial's step.</summary>
	static void MainButton(Transform canvas, string name, string page, params string[] tutorialStates)
	{
		MakeButton(name, canvas, name, delegate
		{
			ui.ClickMainButton(page);
			// Only the mine page shows minePanel, and only the battle page shows stagePicker; any
			// other main button hides both.
			ui.minePanel.SetActive(page == "min");
			ui.stagePicker.SetActive(page == "bat");
			foreach (string state in tutorialStates)
			{
				master.ProgressTutorialOnState(state);
			}
		});
	}

	/// <summary>The FI and SI buttons and their way back: an inventory and its tabs in place of the lists.</summary>
	static void ShowInventory(bool show, ScrollRect inventory, GameObject inventoryTabs, GameObject backButton, ScrollRect lists, GameObject listTabs, GameObject inventoryButton)
	{
		// show true puts the inventory, its tabs and the way back in place of the lists, their
		// tabs and the inventory button; false does the reverse.
		inventory.gameObject.SetActive(show);
		inventoryTabs.SetActive(show);
		backButton.SetActive(show);
		lists.gameObject.SetActive(!show);
		listTabs.SetActive(!show);
		inventoryButton.SetActive(!show);
	}

	#region Data

	/// <summary>
	/// IncludeFields lets the public fields be read, and the string enum converter reads enum
	/// values from their names.
	/// </summary>
	static readonly JsonSerializerOptions json = new JsonSerializerOptions
	{
		IncludeFields = true,
		Converters = { new JsonStringEnumConverter() },
		// Enemy has no parameterless constructor; Unity's serializer makes it without one.
		TypeInfoResolver = new DefaultJsonTypeInfoResolver
		{
			Modifiers = { info => { if (info.Type == typeof(Enemy)) info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(typeof(Enemy)); } }
		},
	};

	static void LoadData(Clock clock)
	{
		// GameData.json is read from the app's base directory; its root needs both a clock object
		// and a master object.
		using (JsonDocument data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GameData.json"))))
		{
			Fill(clock, data.RootElement.GetProperty("clock"));
			Fill(master, data.RootElement.GetProperty("master"));
		}

		// Art is not part of the data: every picture is a blank placeholder, every spell effect a
		// particle system of its own.
		Transform effects = new GameObject("spellEffects").transform;
		// Walks every public List field on Master and every public field of each item in it.
		foreach (FieldInfo list in typeof(Master).GetFields())
		{
			if (!list.FieldType.IsGenericType || list.FieldType.GetGenericTypeDefinition() != typeof(List<>))
			{
				continue;
			}
			foreach (object item in (System.Collections.IList)list.GetValue(master))
			{
				foreach (FieldInfo f in item.GetType().GetFields())
				{
					// Only Sprite fields the data left null get a blank Sprite; ones already set
					// are kept.
					if (f.FieldType == typeof(Sprite) && f.GetValue(item) == null) f.SetValue(item, new Sprite());
					// Every ParticleSystem field gets a fresh system, whatever it held, each on
					// its own object under spellEffects.
					if (f.FieldType == typeof(ParticleSystem)) f.SetValue(item, new GameObject("spellEffect", effects).AddComponent<ParticleSystem>());
				}
			}
		}
	}

	static void Fill(object target, JsonElement values)
	{
		foreach (JsonProperty p in values.EnumerateObject())
		{
			FieldInfo f = target.GetType().GetField(p.Name);
			// Each JSON property name must match a public field on the target; its value is
			// deserialized to that field's type and replaces the whole field.
			f.SetValue(target, p.Value.Deserialize(f.FieldType, json));
		}
	}

	#endregion

	#region Building blocks

	/// <summary>A new object named name under parent, with the given size and offset from the parent's centre.</summary>
	static GameObject Make(string name, Transform parent, float width, float height, bool active = true, float x = 0, float y = 0)
	{
		// The cast below needs this constructor to give the object a RectTransform.
		GameObject go = new GameObject(name, parent);
		RectTransform rt = (RectTransform)go.transform;
		rt.sizeDelta = new Vector2(width, height);
		rt.anchoredPosition = new Vector2(x, y);
		// Set last, so an object made inactive has its size and place when it is shown later.
		go.SetActive(active);
		return go;
	}

	/// <summary>An object named after owner's field, given the field's type, joined to the field.</summary>
	static GameObject Put(object owner, string field, Transform parent, float width, float height, bool active = true, float x = 0, float y = 0)
	{
		GameObject go = Make(field, parent, width, height, active, x, y);
		FieldInfo f = owner.GetType().GetField(field);
		// The field's type picks what is stored: the object itself, its transform, or a new
		// component of that type, so Put(ui, HPBar, …) adds an Image and sets ui.HPBar to it.
		Type type = f.FieldType;
		if (type == typeof(GameObject))
		{
			f.SetValue(owner, go);
		}
		else if (typeof(Transform).IsAssignableFrom(type))
		{
			f.SetValue(owner, go.transform);
		}
		else
		{
			f.SetValue(owner, go.AddComponent(type));
		}
		return go;
	}

	/// <summary>A scroll view named after its field, holding the contents named; the first one shows.</summary>
	static void Scroll(Transform page, string field, bool active, params string[] contents)
	{
		// The field must be a ScrollRect, since the view is fetched from the component Put added.
		ScrollRect view = Put(ui, field, page, 1080, 1000, active).GetComponent<ScrollRect>();
		for (int i = 0; i < contents.Length; i++)
		{
			// Only the first content starts active, and it becomes the view's content;
			// recipeScroll shows weapons, with armor and utility hidden.
			GameObject content = Put(ui, contents[i], view.transform, 1000, 1000, i == 0);
			if (i == 0) view.content = (RectTransform)content.transform;
		}
	}

	static Text Label(string name, Transform parent, string text)
	{
		// Every label has the same 300 by 60 size.
		Text t = Make(name, parent, 300, 60).AddComponent<Text>();
		t.text = text;
		return t;
	}

	static Button MakeButton(string name, Transform parent, string label, UnityAction click)
	{
		return AddButton(Make(name, parent, 200, 100), label, click);
	}

	static Button AddButton(GameObject go, string label, UnityAction click)
	{
		Button b = go.AddComponent<Button>();
		// The label child is named label, and it is the Text that Host reads as the button's name
		// on screen.
		if (label != null) Label("label", go.transform, label);
		if (click != null) b.onClick.AddListener(click);
		return b;
	}

	static ColorFlasher Flasher(Image bar, Color color)
	{
		ColorFlasher f = bar.gameObject.AddComponent<ColorFlasher>();
		bar.color = color;
		f.imageToFlash = bar;
		f.defaultColor = color;
		// The gradient runs from the bar's own colour at 0 to white at 1.
		f.colorGradient = new Gradient { colorKeys = new[] { new GradientColorKey(color, 0), new GradientColorKey(new Color(1, 1, 1, 1), 1) } };
		f.resolution = 0.05f;
		f.steps = 0.1f;
		return f;
	}

	static UILine Line(string name, Image segment, Color color)
	{
		// Made under master.enchantRect, so enchantRect must be set before this runs.
		UILine line = Make(name, master.enchantRect, 0, 0).AddComponent<UILine>();
		line.imagePrefab = segment;
		line.color = color;
		line.width = 12;
		return line;
	}

	static NoticeWarningOrganizer Notice(GameObject box, string confirm)
	{
		NoticeWarningOrganizer n = box.GetComponent<NoticeWarningOrganizer>();
		n.mainText = Label("mainText", box.transform, "");
		n.confirmButton = MakeButton("confirmButton", box.transform, confirm, null);
		return n;
	}

	static FadeOrangizer Fader(GameObject go)
	{
		FadeOrangizer f = go.GetComponent<FadeOrangizer>() ?? go.AddComponent<FadeOrangizer>();
		// Every fader gets a new CanvasGroup for its group.
		f.group = go.AddComponent<CanvasGroup>();
		f.messageText = Label("messageText", go.transform, "");
		return f;
	}

	static GameObject Amount(string field)
	{
		OreInventoryEntry entry = Make(field, prefabs, 100, 100).AddComponent<OreInventoryEntry>();
		entry.amountText = Label("amountText", entry.transform, "");
		entry.thumb = Make("thumb", entry.transform, 80, 80).AddComponent<Image>();
		entry.lockImage = Make("lockImage", entry.transform, 80, 80);
		return entry.gameObject;
	}

	static GameObject Entry(string field, string equip, string upgrade)
	{
		EquipmentInvEntry entry = Make(field, prefabs, 1000, 200).AddComponent<EquipmentInvEntry>();
		entry.image = Make("image", entry.transform, 150, 150).AddComponent<Image>();
		entry.nameText = Label("nameText", entry.transform, "");
		entry.descriptionText = Label("descriptionText", entry.transform, "");
		entry.craftLevelText = Label("craftLevelText", entry.transform, "");
		entry.reqRect = Make("reqRect", entry.transform, 600, 100).GetComponent<RectTransform>();
		// Each button is made only when a label is given; otherwise its field is left as it was.
		if (equip != null) entry.equipButton = MakeButton("equipButton", entry.transform, equip, null);
		if (upgrade != null) entry.upgradeButton = MakeButton("upgradeButton", entry.transform, upgrade, null);
		return entry.gameObject;
	}

	static GameObject Find(Transform parent, string name)
	{
		// A depth-first search that includes the parent itself; the first match wins, and null
		// means no object has that name.
		foreach (Transform t in parent.gameObject.GetComponentsInChildren<Transform>())
		{
			if (t.name == name) return t.gameObject;
		}
		return null;
	}

	#endregion
}
