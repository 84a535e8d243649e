/*
 * Holds the name, description, craft-level, requirement-rect, image and button references of one
 * equipment inventory row, plus a per-instance list of enchant strings that starts empty.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class EquipmentInvEntry : MonoBehaviour {

    public Text nameText;
    public Text descriptionText;
    public Text craftLevelText;
    public RectTransform reqRect;
    public Image image;
    public Button equipButton;
    public Button upgradeButton;
    public List<string> enchantsDrawn = new List<string>();

}
