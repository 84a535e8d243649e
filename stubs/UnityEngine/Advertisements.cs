// Stand-in for Unity's ads service: an ad is always ready, and is watched to the end.
using System;

namespace UnityEngine.Advertisements
{
	public enum ShowResult { Failed, Skipped, Finished }

	public class ShowOptions
	{
		public Action<ShowResult> resultCallback;
	}

	public static class Advertisement
	{
		public static bool IsReady(string placementId) { return true; }

		public static void Show(string placementId, ShowOptions options)
		{
			Debug.Log("Ad '" + placementId + "' shown.");
			options.resultCallback(ShowResult.Finished);
		}
	}
}
