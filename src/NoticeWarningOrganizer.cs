using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One box serves notifications (close only), warnings and choices (confirm and deny); each
/// Initialize shows the buttons its box uses and hides the rest.
/// </summary>
public class NoticeWarningOrganizer : MonoBehaviour {

	public Text mainText;
	public Button closeButton;
	public Button confirmButton;
	public Button denyButton;

	public void InitializeNotificationBox()
	{
		ShowButtons(true);
	}//END OF InitializeNotificationBox

	public void InitializeWarningBox()
	{
		ShowButtons(false);
	}//END OF InitializeWarningBox

	public void InitializeChoiceBox()
	{
		ShowButtons(false);
	}//END OF InitializeChoiceBox

	private void ShowButtons(bool notification)
	{
		closeButton.gameObject.SetActive(notification);
		confirmButton.gameObject.SetActive(!notification);
		denyButton.gameObject.SetActive(!notification);
	}//END OF ShowButtons

}//END OF NoticeWarningOrganizer
