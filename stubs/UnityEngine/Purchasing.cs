// Stand-in for Unity's in-app purchasing (a store and billing service): every purchase answers
// unpaid, nothing is credited and onPurchaseComplete does not fire. Only a test's own call to
// StandInStore.AnswerPaid makes it answer paid.
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Purchasing
{
	public class Product { }

	public static class StandInStore
	{
		static bool paid;

		/// <summary>For tests only: whether the next purchases answer paid.</summary>
		public static void AnswerPaid(bool answer) { paid = answer; }

		internal static bool Buy(string productId)
		{
			Debug.Log(paid ? "Store: " + productId + " paid." : "Store: " + productId + " not paid; nothing was charged.");
			return paid;
		}
	}

	/// <summary>Buys its product when the Button beside it is clicked.</summary>
	public class IAPButton : MonoBehaviour
	{
		public string productId;
		public UnityEvent<Product> onPurchaseComplete = new UnityEvent<Product>();

		void Start()
		{
			GetComponent<Button>().onClick.AddListener(Purchase);
		}

		void Purchase()
		{
			if (StandInStore.Buy(productId)) onPurchaseComplete.Invoke(new Product());
		}
	}
}
