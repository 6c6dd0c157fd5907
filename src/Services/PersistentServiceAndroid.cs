using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyvanix.AppSteroid.Models;

namespace Cyvanix.AppSteroid.Services {
	/// <summary>
	/// The certifications (Id and token) of the users signed up on this device: one file per app id
	/// and environment under the persistent data path, one line per user in sign-up order.
	/// </summary>
	public static class PersistentServiceAndroid {
		private static string CertificationFilePath (string appId, string environment) {
			return Path.Combine (FAS.persistentDataPath, "FasCertifications_" + appId + "_" + environment + ".txt");
		}

		public static void SaveUserCertification (User user, string appId, string environment) {
			File.AppendAllText (CertificationFilePath (appId, environment), user.Id + "\t" + user.Token + "\n");
		}

		public static List<User> LoadUserCertifications (string appId, string environment) {
			string path = CertificationFilePath (appId, environment);
			if (!File.Exists (path)) return new List<User> ();
			return File.ReadAllLines (path).Select (line => line.Split ('\t')).Select (fields => new User (string.Empty, fields [0], fields [1], string.Empty)).ToList ();
		}

		public static void DeleteUserCertificationWithUserIdentifier (string userId, string appId, string environment) {
			string path = CertificationFilePath (appId, environment);
			if (!File.Exists (path)) return;
			File.WriteAllLines (path, File.ReadAllLines (path).Where (line => line.Split ('\t') [0] != userId).ToArray ());
		}
	}
}
