using UnityEngine;
using Cyvanix.AppSteroid.Models;
using Cyvanix.AppSteroid.Util;

namespace Cyvanix.AppSteroid {
	/// <summary>
	/// The SDK's component, held by an object of the game's first scene. Its Awake readies
	/// everything that FASUser and FASUserAction use.
	/// </summary>
	public class FAS : MonoBehaviour {
		public static FAS Instance { get; private set; }
		public static bool ProvisioningIsReday { get; private set; }
		public static User CurrentUser { get; set; }
		/// <summary>Application.persistentDataPath, kept for the worker threads.</summary>
		public static string persistentDataPath { get; private set; }

		public Client Client { get; private set; }

		private void Awake () {
			Instance = this;
			persistentDataPath = Application.persistentDataPath;
			Dispatcher.Ready ();
			Client = new Client ();
			ProvisioningIsReday = true;
		}

		private void OnDestroy () {
			if (Instance == this) {
				Instance = null;
				ProvisioningIsReday = false;
			}
		}
	}
}
