using System;
using System.Collections;
using Cyvanix.AppSteroid.Util;

namespace Cyvanix.AppSteroid.Models {
	/// <summary>
	/// Model Class: an error of the SDK (ErrorCode) or of the backend (its HTTP status).
	/// </summary>
	public class Error {
		public enum ErrorCode {
			Unknown = -1,
			NotInitialized = 1,
			InvalidJson,
			NotSignUp,
			ConnectionFailed,
		}

		public int Code { get; protected set; }
		public string Detail { get; protected set; }

		public Error (int code, string detail) {
			Code = code;
			Detail = detail;
		}

		public Error (ErrorCode code) : this (code, code.ToString ()) {
		}

		public Error (ErrorCode code, string detail) : this ((int)code, detail) {
		}

		public Error (ErrorCode code, Exception e) : this ((int)code, e.Message) {
		}

		/// <summary>
		/// An error body of the backend: {"error": {"code": ..., "detail": ...}}.
		/// </summary>
		public static Error ParseJson (string json) {
			try {
				IDictionary error = (IDictionary)((IDictionary)Json.Deserialize (json)) ["error"];
				return new Error (Convert.ToInt32 (error ["code"]), (string)error ["detail"]);
			} catch (Exception e) {
				return new Error (ErrorCode.InvalidJson, e);
			}
		}

		public override string ToString () {
			return "Error " + Code + ": " + Detail;
		}
	}
}
