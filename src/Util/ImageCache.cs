using System.IO;
using UnityEngine;

namespace Cyvanix.AppSteroid.Util {
	/// <summary>
	/// The image files cached on disk, in one folder under the persistent data path.
	/// </summary>
	public static class ImageCache {
		private static string CacheFolder {
			get { return Path.Combine (Application.persistentDataPath, "FasImageCache"); }
		}

		public static string GetFullPath (string fileName) {
			return Path.Combine (CacheFolder, fileName);
		}

		/// <summary>The file's path, with the cache folder made if it was not there.</summary>
		public static string CreateCachePath (string fileName) {
			Directory.CreateDirectory (CacheFolder);
			return GetFullPath (fileName);
		}

		public static bool IsExist (string fileName) {
			return File.Exists (GetFullPath (fileName));
		}

		public static void Save (string fileName, byte[] data) {
			File.WriteAllBytes (CreateCachePath (fileName), data);
		}
	}
}
