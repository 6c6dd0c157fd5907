/*
 * Turns a JSON reply into an agreement status, or into an Error. The status is Accepted, Declined
 * or unset, and a flag records whether it was updated. ParseJson logs and converts error payloads.
 * Otherwise it hands the deserialized dictionary to ParseUserAgreementStatusDictionary, which sets
 * only the keys present.
 */
using System;
using System.Collections;
using Cyvanix.AppSteroid.Util;
using UnityEngine;

namespace Cyvanix.AppSteroid.Models
{
	/// <summary>
	/// Model Class
	/// </summary>
	public class UserAgreementStatus
	{
		public enum Status {
			Accepted,
			Declined,
		}
		
		private Status? state;
		public Status? State {
			get { return state; }
			set { state = value; }
		}
		public bool Updated { get; set; }

		public static UserAgreementStatus ParseJson (string json, out Error error)
		{
			try {
				IDictionary dict = (IDictionary)Json.Deserialize (json);
				if (dict ["error"] != null) {
					// The raw error payload is logged only when the configured log level is at or
					// below Error.
					if (FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
						Debug.LogError(json);
					}
					error = Error.ParseJson (json);
					return null;
				} else {
					return ParseUserAgreementStatusDictionary (dict, out error);
				}
			} catch {
				error = new Error (Error.ErrorCode.InvalidJson);
				return null;
			}
		}

		/// <summary>
		/// Parses the user agreement status dictionary.
		/// </summary>
		/// <returns>The user agreement status dictionary.</returns>
		/// <param name="dict">Dict.</param>
		/// <param name="error">Error.</param>
		public static UserAgreementStatus ParseUserAgreementStatusDictionary (IDictionary dict, out Error error)
		{
			UserAgreementStatus status = new UserAgreementStatus ();
			error = null;
			try {
				if (dict.Contains ("status")) {
					// An explicit null leaves State unset, the same as a missing key. A string is
					// matched case-insensitively, so "accepted" gives Accepted. An unknown name
					// throws and is reported as InvalidJson.
					if (dict["status"] == null) {
						status.State = null;
					} else {
						status.state = (Status)Enum.Parse(typeof(Status), (string)dict ["status"], true);
					}
				}
				if (dict.Contains ("updated")) {
					// The cast needs a JSON boolean, so a number or a string throws here.
					status.Updated = (bool)dict ["updated"];
				}
			} catch (Exception e) {
				error = new Error (Error.ErrorCode.InvalidJson, e);
				return null;
			}
			return status;
		}
	}
}
