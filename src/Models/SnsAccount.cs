using System.Collections;

namespace Cyvanix.AppSteroid.Models {
	/// <summary>
	/// Model Class: an SNS account linked to the user.
	/// </summary>
	public class SnsAccount {
		public string Id;
		public string Provider;
		public string Uid;

		public static SnsAccount ParseSnsAccountDictionary (IDictionary dict) {
			return new SnsAccount { Id = (string)dict ["id"], Provider = (string)dict ["provider"], Uid = (string)dict ["uid"] };
		}
	}
}
