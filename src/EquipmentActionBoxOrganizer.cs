using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class purpose is to disable/enable different buttons depending on the circumstances. 
/// Many kinds of equipment will have different options of interaction.
/// </summary>
public class EquipmentActionBoxOrganizer : MonoBehaviour {

	/// <summary>
	/// Buttons whose listeners get reset each time the box is reused.
	/// </summary>
	public Button upgrade;
	public Button enchant;
	public Button recycle;
	public RectTransform upgradeReq;

	//stop listening for any button clicks
	public void ClearAllButtons()
	{
		// Clears old handlers so reused buttons don't fire actions for previous equipment.
		upgrade.onClick.RemoveAllListeners();
		enchant.onClick.RemoveAllListeners();
		recycle.onClick.RemoveAllListeners();
	}//END OF ClearAllButtons

	public void SetEnchantText(string text)
	{
		// Takes the first Text found under the enchant button.
		enchant.GetComponentInChildren<Text> ().text = text;
	}

}//END EquipmentActionBoxOrganizer
