using UnityEngine;
using UnityEngine.UI;

public class ColorFlasher : MonoBehaviour {

	public Color defaultColor;
	public Gradient colorGradient;
	public Image imageToFlash;
	public float resolution;
	public float steps;

	private float time;
	private bool forward = true;
	public bool active;


	//start flashing this image
	public void StartFlash()
	{
		// Guard keeps repeated calls from stacking extra Flash invokes.
		if (!active)
		{
			active = true;
			InvokeRepeating ("Flash", 0f, resolution);
		}
	}//END OF StartFlash

	//slowly transition between colors on provided gradient
	private void Flash()
	{
		if (forward)
		{
			// Time bounces between 0 and 1; with steps 0.1 a full fade one way takes ten calls.
			time += steps;
			if (time >= 1)
			{
				time = 1;
				forward = false;
			}
		}else
		{
			time -= steps;
			if (time <= 0)
			{
				time = 0;
				forward = true;
			}
		}

		//assign the color of the image to be the result of evaluation of flashing gradient at current time
		imageToFlash.color = colorGradient.Evaluate(time);
	}//END OF Flash

	//stop flashing this image
	public void StopFlash()
	{
		if (active)
		{
			// Image returns to its resting colour only when stopped, never mid-flash.
			CancelInvoke ("Flash");
			imageToFlash.color = defaultColor;
			active = false;
		}
	}//END OF StopFlash
} //END OF ColorFlasher
