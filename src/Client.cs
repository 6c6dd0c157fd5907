using Cyvanix.AppSteroid.Models;
using Cyvanix.AppSteroid.Services;

namespace Cyvanix.AppSteroid {
	/// <summary>
	/// The backend's services and the access token of the user logged in.
	/// </summary>
	public class Client {
		public UserService UserServece { get; private set; }
		public AccessToken AccessToken { get; set; }

		public Client () {
			UserServece = new UserService (this);
		}
	}
}
