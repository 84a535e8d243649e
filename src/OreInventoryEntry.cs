/*
 * Holds the parts of one entry in the ore inventory strip.
 */
using UnityEngine;
using UnityEngine.UI;

public class OreInventoryEntry : MonoBehaviour {

    public Text amountText;
    public Image thumb;
    public GameObject lockImage;

}
