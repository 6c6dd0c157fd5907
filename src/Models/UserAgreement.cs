/*
 * Turns a JSON reply into an agreement text and its update time, or into an Error. ParseJson
 * deserializes the string and hands the resulting dictionary to ParseUserAgreementDictionary. That
 * method fills only the keys present and turns any read failure into an InvalidJson error.
 */
using System;
using System.Collections;
using Cyvanix.AppSteroid.Util;
using UnityEngine;

namespace Cyvanix.AppSteroid.Models {
	/// <summary>
	/// Model Class
	/// </summary>
	public class UserAgreement {
		/// <summary>
		/// Body of user agreement
		/// </summary>
		public String Text { get; protected set; }
		public DateTime UpdatedAt { get; protected set; }
		
		public static UserAgreement ParseJson (string json, out Error error)
		{
			UserAgreement instance = null;
			try {
				IDictionary dict = (IDictionary)Json.Deserialize (json);
				// A non-null "error" entry marks the whole payload as an error reply, so
				// Error.ParseJson reads the same json string again.
				if (dict ["error"] != null) {
					error = Error.ParseJson (json);
					return null;
				} else {
					instance = ParseUserAgreementDictionary (dict, out error);
					if (error != null) {
						if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
							Debug.LogError (json);
						}
						return null;
					} else {
						return instance;
					}
				}
			} catch {
				// Any exception, including a payload that is not a JSON object, ends here as
				// InvalidJson with no instance.
				error = new Error (Error.ErrorCode.InvalidJson, Error.ErrorCode.InvalidJson.ToString());
				return null;
			}
		}

		/// <summary>
		/// Parse the user agreement dictionary.
		/// </summary>
		/// <returns>The user agreement dictionary.</returns>
		/// <param name="dict">Dict.</param>
		/// <param name="error">Error.</param>
		public static UserAgreement ParseUserAgreementDictionary(IDictionary dict, out Error error)
		{
			UserAgreement agreement = new UserAgreement ();
			error = null;
			try {
				if (dict.Contains ("text")) agreement.Text = (string)dict ["text"];
				// An absent key leaves Text null and UpdatedAt at DateTime.MinValue.
				if (dict.Contains ("updated_at")) agreement.UpdatedAt = DateTime.Parse ((string)dict ["updated_at"]);
			} catch (Exception e) {
				error = new Error (Error.ErrorCode.InvalidJson, e);
				return null;
			}
			return agreement;
		}
	}
}
