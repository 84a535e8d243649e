using UnityEngine;
using UnityEngine.UI;

public class SpecialAttackOrganizer : MonoBehaviour {

    /// <summary>
    /// Index of the enchant in the equipped weapon's enchant list.
    /// </summary>
    public int enchantIndex;
    public Image enchantImage;
    public Image fill;
    public Button enchantButton;

}
