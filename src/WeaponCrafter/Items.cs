/*
 * Plain data classes for ores, player status, equipment, enemies, shop items, enchants and
 * purchase entries. Fields marked XmlIgnore are skipped by XmlSerializer, so only the rest, mostly
 * owned amounts, progress and rolled stats, go into saved XML. Each copy constructor builds an
 * instance from a template object, and the empty constructors give XmlSerializer the public
 * parameterless constructor it needs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace WeaponCrafter
{
    /// <summary>
    /// Only currentProgress, coolingDown and amountOwned are written to XML; name, times, level,
    /// index, energy cost and sprites must come from elsewhere after loading.
    /// </summary>
    [Serializable]
    public class Ore
    {
        [XmlIgnore]
        public string name;
        [XmlIgnore]
        public float baseTime;
        [XmlIgnore]
        public float currentTime;
        public float currentProgress;
        public bool coolingDown;
        public long amountOwned;
        [XmlIgnore]
        public int level;
        [XmlIgnore]
        public int index;
        [XmlIgnore]
        public int energyCost;
        [XmlIgnore]
        public Sprite image;
        [XmlIgnore]
        public Sprite thumbnailImage;
    }

    [Serializable]
    public class Status
    {
        public double currentAmount;
        public double maxAmount;
        public float currentRegenTime;
    }

    [Serializable]
    public class Equipment
    {
        public string name;
        public long level;
        public string baseItem;
        public float qualityMultiplier;
        public long craftLevel;
        [XmlIgnore]
        public Sprite image;
    }


    [Serializable]
    public class Weapon : Equipment
    {
        public double power;
        public double basePower;
        public float weight;
        public float currentSharpeningEffect;
        public float currentMaxSharpeningEffect;
        public int enchantSlots;
        public List<Enchant> enchants;
        public Material.Type materialType;

        /// <summary>
        /// Sharpening effects start at 0 and enchants start as a new empty list, so the copy shares
        /// no enchant list with the template. baseItem is set to the template's name, and the
        /// sprite reference is shared.
        /// </summary>
        public Weapon(Weapon old)
        {
            this.name = old.name;
            this.power = old.power;
            this.basePower = old.basePower;
            this.weight = old.weight;
            this.currentSharpeningEffect = 0f;
            this.currentMaxSharpeningEffect = 0f;
            this.baseItem = old.name;
            this.materialType = old.materialType;
            this.level = old.level;
            this.qualityMultiplier = old.qualityMultiplier;
            this.craftLevel = old.craftLevel;
            this.image = old.image;
            this.enchants = new List<Enchant>();
            this.enchantSlots = old.enchantSlots;
        }

        /// <summary>
        /// Leaves enchants null until it is set or filled by deserialization.
        /// </summary>
        public Weapon()
        {
        }
    }

    [Serializable]
    public class Armor : Equipment
    {
        public float weight;
        public double defense;
        public double baseDefense;

        /// <summary>
        /// baseItem records the template's name; weight, defense and level are copied as they are.
        /// </summary>
        public Armor(Armor old)
        {
            this.name = old.name;
            this.weight = old.weight;
            this.defense = old.defense;
            this.baseDefense = old.baseDefense;
            this.baseItem = old.name;
            this.level = old.level;
            this.qualityMultiplier = old.qualityMultiplier;
            this.craftLevel = old.craftLevel;
            this.image = old.image;
        }

        public Armor()
        {
        }
    }

    [Serializable]
    public class Utility : Equipment
    {
        public float effect;
        public float baseEffect;

        /// <summary>
        /// Copies effect values and level fields, and stores the template's name in baseItem.
        /// </summary>
        public Utility(Utility old)
        {
            this.name = old.name;
            this.effect = old.effect;
            this.baseEffect = old.baseEffect;
            this.baseItem = old.name;
            this.level = old.level;
            this.qualityMultiplier = old.qualityMultiplier;
            this.craftLevel = old.craftLevel;
            this.image = old.image;
        }

        public Utility()
        {
        }
    }

    [Serializable]
    public class Enemy
    {
        public string name;
        public double currentHealth;
        public double health;
        public double power;
        public float speed;
        public float height;
        public float timeSinceLastAttack;
        public Sprite image;

        /// <summary>
        /// Health and power come from the stage alone; only name, speed, height and image are taken
        /// from baseEnemy. Health is 100 × 2^stage and power is 4 + stage × 1.2, so stage 3 gives
        /// 800 health and 7.6 power. currentHealth and timeSinceLastAttack stay 0.
        /// </summary>
        public Enemy(long stage, Enemy baseEnemy)
        {
            name = baseEnemy.name;
            float baseHealth = 100;
            float basePower = 4;
            health = baseHealth * System.Math.Pow(2, stage);
            power = basePower + stage * 0.3f * basePower;
            speed = baseEnemy.speed;
            height = baseEnemy.height;
            image = baseEnemy.image;
        }
    }

    /// <summary>
    /// Only name is serialized; price and image are skipped.
    /// </summary>
    [Serializable]
    public class Item
    {
        public string name;
        [XmlIgnore]
        public float price;
        [XmlIgnore]
        public Sprite image;
    }

    [Serializable]
    public class Potion : Item
    {
        public int effectAmount;
        public Type type;

        /// <summary>
        /// Copies every field, including the non-serialized price and image.
        /// </summary>
        public Potion(Potion old)
        {
            this.name = old.name;
            this.image = old.image;
            this.effectAmount = old.effectAmount;
            this.price = old.price;
            this.type = old.type;
        }

        public Potion()
        {
        }

        public enum Type
        {
            Health,
            Energy
        }
    }

    [Serializable]
    public class Material : Item
    {
        public bool isIAP;
        public Type type;

        /// <summary>
        /// Copies type and the isIAP flag along with name, image and price.
        /// </summary>
        public Material(Material old)
        {
            this.name = old.name;
            this.image = old.image;
            this.price = old.price;
            this.type = old.type;
            this.isIAP = old.isIAP;
        }

        public Material()
        {
        }

        /// <summary>
        /// Weapon.materialType uses these values.
        /// </summary>
        public enum Type
        {
            None,
            Power,
            Fire,
            Lightning,
            Magic,
            Water,
            PlusTen
        }
    }

    /// <summary>
    /// name, power, basePower, timeSinceLast and cooldown are serialized; materials, description,
    /// sprites, effect and type are skipped.
    /// </summary>
    [Serializable]
    public class Enchant
    {
        public string name;
        [XmlIgnore]
        public List<ReqMat> requiredMaterials;
        public double power;
        public double basePower;
        public float timeSinceLast;
        public float cooldown;
        [XmlIgnore]
        public string description;
        [XmlIgnore]
        public Sprite image;
        [XmlIgnore]
        public Sprite thumbNail;
        [XmlIgnore]
        public ParticleSystem spellEffect;
        [XmlIgnore]
        public Type type;

        /// <summary>
        /// Power values come from the arguments rather than the template. timeSinceLast starts
        /// equal to cooldown, so the enchant is ready straight away. description, image and
        /// requiredMaterials are not copied and stay null.
        /// </summary>
        public Enchant(Enchant old, double power, double basePower)
        {
            this.name = old.name;
            this.power = power;
            this.basePower = basePower;
            this.thumbNail = old.thumbNail;
            this.spellEffect = old.spellEffect;
            this.cooldown = old.cooldown;
            this.timeSinceLast = cooldown;
            this.type = old.type;
        }

        public Enchant()
        {
        }

        public enum Type
        {
            Weapon,
            Armor,
            Utility
        }
    }

    /// <summary>
    /// Only amountOwned is serialized.
    /// </summary>
    [Serializable]
    public class EnchantMaterial
    {
        [XmlIgnore]
        public string name;
        public long amountOwned;
        [XmlIgnore]
        public Sprite thumbNail;
    }

    /// <summary>
    /// One entry in Enchant.requiredMaterials, naming a material and how many are needed.
    /// </summary>
    [Serializable]
    public class ReqMat
    {
        public string name;
        public long amount;
    }

    [Serializable]
    public class InAppPurchase
    {
        public string name;
        public string displayName;
        public float amount;
        public Sprite image;
        public Type type;

        public enum Type
        {
            Gold,
            WeaponStone
        }
    }
}
