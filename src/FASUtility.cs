using System.IO;
using Cyvanix.AppSteroid.Util;

namespace Cyvanix.AppSteroid {
	public static class FASUtility {
		/// <summary>A cache file name for the url: its hash plus the url's extension.</summary>
		public static string UrlToHash (string url) {
			return Cipher.GetHashString (url) + Path.GetExtension (url);
		}
	}
}
