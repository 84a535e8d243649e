using UnityEngine;
using UnityEngine.UI;

public class FadeOrangizer : MonoBehaviour {

	public CanvasGroup group;
	public Text messageText;
	public Vector2 direction;

	private RectTransform rt;

	//fling in a direction perferably away from player
	public void Fling()
    {
		rt = GetComponent<RectTransform> ();
		// Every 0.02s it moves and fades; at 0.04 alpha per step, full opacity is gone in about 25
		// steps (half a second).
		InvokeRepeating ("ContinueFling", .02f, .02f);
    }//END OF Fling

	//Adjust values of current self to make self fade away into transparency
	void ContinueFling()
    {
		//adjust current postion to be closer to modified by direction vector3 ( move image away from player, helps with space)
		rt.anchoredPosition = rt.anchoredPosition + direction;

		//adjust alfa to make text appear faded
		if (group.alpha > 0)
			group.alpha -= .04f;
		else
        {
			// Alpha is clamped to 0 before the object destroys itself.
			group.alpha = 0;
			CancelInvoke ("ContinueFling");
			Object.Destroy (gameObject);
        }
    }//END of ContinueFling
}//END OF FadeOrangizer
