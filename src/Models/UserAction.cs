using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Cyvanix.AppSteroid.Util;
using UnityEngine;

namespace Cyvanix.AppSteroid.Models
{
	/// <summary>
	/// <para>A class provides redord of a user action</para>
	/// </summary>
	public class UserAction
	{
		/// <summary>
		/// Users action type
		/// </summary>
		/// <seealso cref="FASUserAction.Type"/>
		public FASUserAction.Type type;

		/// <summary>
		/// The ID of this action instance
		/// </summary>
		public string Id = string.Empty;

		/// <summary>
		/// The date and time this action is occurred
		/// </summary>
		public DateTime CreatedAt = DateTime.MinValue;

		/// <summary>
		/// Additional information when this action is occurred like ID of component be pressed
		/// </summary>
		public Dictionary<string, object> Info = new Dictionary<string, object>();

		private static readonly string KeyChosenComponentForSharing = "ChosenComponentForSharing";
		
		/// <summary>
		/// Builds the action on a worker thread and hands it to the callback through the
		/// dispatcher, so the callback runs on the thread the dispatcher invokes on, not on the
		/// caller's stack.
		/// </summary>
		public static void Create(FASUserAction.Type type, Action<UserAction> callback)
		{
			// Readied before the thread starts so the worker's Invoke has a dispatcher to post to.
			Cyvanix.AppSteroid.Util.Dispatcher.Ready();
			new Thread(() => {
				UserAction instance = new UserAction();
				instance.CreatedAt = DateTime.Now;
				instance.type = type;
				// The id hashes the type with the creation time; ToString drops milliseconds, so
				// they are appended to separate actions of one type made within the same second.
				instance.Id = Cipher.GetHashString(
					type + instance.CreatedAt.ToString() + instance.CreatedAt.Millisecond
				);
				Cyvanix.AppSteroid.Util.Dispatcher.Invoke(() => {
					callback (instance);
				});
			}).Start ();
		}

		public Dictionary<string, object> ToDicionary()
		{
			Dictionary<string, object> dict = new Dictionary<string, object> ();
			dict.Add ("id", Id);
			// Written culture-invariantly (round-trip format), as DictionaryToUserAction reads it.
			dict.Add ("created_at", CreatedAt.ToString ("o", System.Globalization.CultureInfo.InvariantCulture));
			dict.Add ("type", (int)type);
			dict.Add ("info", Info);
			return dict;
		}

		public override string ToString ()
		{
			return type + "\n" + CreatedAt.ToString();
		}
		
		public static UserAction DictionaryToUserAction(IDictionary dictionary)
		{
			try {
				UserAction userAction = new UserAction();
				if (dictionary.Contains("id")) userAction.Id = (string)dictionary["id"];
				if (dictionary.Contains("created_at")) userAction.CreatedAt = DateTime.Parse((string)dictionary["created_at"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
				// Any integral number: a long from parsed JSON or an int from ToDicionary.
				if (dictionary.Contains("type")) userAction.type = (FASUserAction.Type)Convert.ToInt64(dictionary["type"]);
				if (dictionary.Contains ("info")) {
					IDictionary infoDict = (IDictionary)dictionary ["info"];
					// Only the sharing key is copied out of info; any other entries are dropped.
					if (infoDict.Contains (KeyChosenComponentForSharing)) userAction.Info.Add (KeyChosenComponentForSharing, infoDict [KeyChosenComponentForSharing]);
				}
				return userAction;
			} catch (Exception e) {
				Debug.LogException (e);
				return null;
			}
		}
		
		public string ChosenComponentForSharing {
			get {
				// Reads as empty when unset; setting null also stores empty, so the getter never
				// returns null.
				if (!Info.ContainsKey (KeyChosenComponentForSharing)) return string.Empty;
				return (string)Info[KeyChosenComponentForSharing];
			}
			set {
				if (Info.ContainsKey (KeyChosenComponentForSharing)) {
					Info [KeyChosenComponentForSharing] = (value != null ? value : string.Empty);
				} else {
					Info.Add (KeyChosenComponentForSharing, (value != null ? value : string.Empty));
				}
			}
		}
	}
}
