using UnityEngine;

public class Clock : MonoBehaviour {

	public Master master; //run master script ever "ticker"
	public float resolution; //how often does clock report a "tick"[seconds]	"s = ticks; divide by 60; s/60"
	public long  currentSessionTicks; //ticks since clock started.
	public bool suspend;


	//Sets clock into start motion.
	public void StartClock () {
		// Ticks start after one full interval, not at once; calling this again stacks a second
		// repeating tick.
		InvokeRepeating ("Ticker", resolution, resolution);
	}//END OF StartClock

	//Runs every number of seconds
	private void Ticker()
    {
        // While suspended, ticks are skipped entirely, so the session count stops too.
        if (!suspend)
        {
            currentSessionTicks++;
            master.ClockTick();
        }
    }//END OF Ticker

} //END OF Clock
