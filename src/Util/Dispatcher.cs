using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyvanix.AppSteroid.Util {
	/// <summary>
	/// Runs on the main thread, in order, the actions that any thread hands it.
	/// </summary>
	public class Dispatcher : MonoBehaviour {
		private static Dispatcher instance;
		private static readonly Queue<Action> actions = new Queue<Action> ();

		/// <summary>Makes sure that one Dispatcher lives; call it on the main thread.</summary>
		public static void Ready () {
			if (instance == null) {
				GameObject go = new GameObject ("Dispatcher");
				go.hideFlags = HideFlags.HideAndDontSave;
				instance = go.AddComponent<Dispatcher> ();
			}
		}

		public static void Invoke (Action action) {
			lock (actions) {
				actions.Enqueue (action);
			}
		}

		private void Update () {
			while (true) {
				Action action;
				lock (actions) {
					if (actions.Count == 0) return;
					action = actions.Dequeue ();
				}
				action ();
			}
		}

		private void OnDestroy () {
			if (instance == this) instance = null;
		}
	}
}
