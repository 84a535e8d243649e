/*
 * Holds the parts of one craftable recipe's row in the forge lists.
 */
using UnityEngine;
using UnityEngine.UI;

public class RecipeEntry : MonoBehaviour {

    public Image image;
    public Text nameText;
    public Text descriptionText;
    public Button clickButton;
    public RectTransform reqRect;

}
