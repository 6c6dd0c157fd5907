using System;

namespace Cyvanix.AppSteroid.Util {
	/// <summary>
	/// Hands the platform's low-memory warning to whoever can free memory.
	/// </summary>
	public static class MemoryWarningReciever {
		public static event Action OnReceiveMemoryWarning;

		/// <summary>Called by the platform when memory runs low.</summary>
		public static void ReceiveMemoryWarning () {
			if (OnReceiveMemoryWarning != null) OnReceiveMemoryWarning ();
		}
	}
}
