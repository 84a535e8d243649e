/*
 * A plain holder of the parts of one ore's row, filled in as the scene builds it.
 */
using UnityEngine;
using UnityEngine.UI;

public class OreEntry : MonoBehaviour {

    public Image oreImage;
    public Image bar;
    public Text nameText;
    public Text statusText;
    public Text descriptionText;
    public Text lockText;
    public Button oreButton;
    public GameObject lockPanel;

}
