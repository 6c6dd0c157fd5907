using System.Collections;

namespace Cyvanix.AppSteroid.Models {
	/// <summary>
	/// Model Class
	/// </summary>
	public class User {
		public string Id;
		/// <summary>Known only for a user signed up on this device.</summary>
		public string Token;
		public string Name;
		public string Description;
		public string ProfileImageUrl;

		public User (string name, string id, string token, string description) {
			Name = name;
			Id = id;
			Token = token;
			Description = description;
		}

		public static User ParseUserDictionary (IDictionary dict) {
			User user = new User ((string)dict ["name"], (string)dict ["id"], (string)dict ["token"], (string)dict ["description"]);
			user.ProfileImageUrl = (string)dict ["profile_image_url"];
			return user;
		}
	}
}
