using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyvanix.AppSteroid.Util {
	public static class Cipher {
		/// <summary>The SHA-256 hash of the text, as lower-case hex.</summary>
		public static string GetHashString (string text) {
			return Convert.ToHexStringLower (SHA256.HashData (Encoding.UTF8.GetBytes (text)));
		}
	}
}
