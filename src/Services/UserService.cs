using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Cyvanix.AppSteroid.Models;
using Cyvanix.AppSteroid.Util;
using UnityEngine;

namespace Cyvanix.AppSteroid.Services {
	/// <summary>
	/// The backend's user service. Each request is sent from a worker thread, and its result is
	/// handed back on the main thread through the Dispatcher.
	/// </summary>
	public class UserService {
		/// <summary>Seconds an access token lives unless the caller asks otherwise.</summary>
		public static readonly int DefaultTokenLifeTime = 60;

		private static readonly HttpClient http = new HttpClient ();

		private readonly Client client;
		/// <summary>The account last fetched, patched or signed up.</summary>
		private User cachedAccount;
		private Timer refreshTimer;

		public UserService (Client client) {
			this.client = client;
		}

		public void SignUp (string appId, string userName, string description, Texture2D profileImage, Action<User, Error> callback) {
			Dictionary<string, object> body = new Dictionary<string, object> {
				{ "app_id", appId }, { "name", userName }, { "description", description }, { "profile_image", EncodeImage (profileImage) }
			};
			Send (HttpMethod.Post, "users", body, ParseUser, CacheAccount ((user, error) => {
				if (user != null) SaveSignUpUser (user);
				callback (user, error);
			}));
		}

		/// <summary>
		/// Gets an access token living lifeTime seconds; with refreshAccessToken, and a lifeTime of
		/// at least 4 seconds, it is renewed when half of that has passed.
		/// </summary>
		public void LogIn (string userId, string userToken, int lifeTime, bool refreshAccessToken, Action<UserAgreementStatus, Error> callback) {
			Dictionary<string, object> body = new Dictionary<string, object> {
				{ "user_id", userId }, { "user_token", userToken }, { "life_time", lifeTime }
			};
			Send (HttpMethod.Post, "access_token", body, json => (IDictionary)json, (dict, error) => {
				UserAgreementStatus status = null;
				if (error == null) {
					client.AccessToken = new AccessToken ((string)dict ["access_token"], lifeTime);
					FAS.CurrentUser = User.ParseUserDictionary ((IDictionary)dict ["user"]);
					FAS.CurrentUser.Token = userToken;
					status = UserAgreementStatus.ParseUserAgreementStatusDictionary ((IDictionary)dict ["user_agreement_status"], out error);
					StopRefresh ();
					if (refreshAccessToken && lifeTime >= 4) {
						refreshTimer = new Timer (_ => Dispatcher.Invoke (() => LogIn (userId, userToken, lifeTime, true, (s, e) => { })), null, lifeTime * 500, Timeout.Infinite);
					}
				}
				callback (status, error);
			});
		}

		public void LogOut () {
			StopRefresh ();
			client.AccessToken = null;
		}

		public void LoadSnsAccounts (Action<IList<SnsAccount>, Error> callback) {
			Send (HttpMethod.Get, "account/sns_accounts", null, json => (IList<SnsAccount>)((IList)json).Cast<IDictionary> ().Select (SnsAccount.ParseSnsAccountDictionary).ToList (), callback);
		}

		public void SetSnsAccount (string uid, string provider, Action<SnsAccount, Error> callback) {
			Dictionary<string, object> body = new Dictionary<string, object> { { "uid", uid }, { "provider", provider } };
			Send (HttpMethod.Post, "account/sns_accounts", body, json => SnsAccount.ParseSnsAccountDictionary ((IDictionary)json), callback);
		}

		public void DeleteSnsAccount (string id, Action<Error> callback) {
			Send<object> (HttpMethod.Delete, "account/sns_accounts/" + Uri.EscapeDataString (id), null, json => null, (result, error) => callback (error));
		}

		public void GetAccount (Action<User, Error> callback) {
			Send (HttpMethod.Get, "account", null, ParseUser, CacheAccount (callback));
		}

		public void GetAccountFromCache (Action<User, Error> callback) {
			if (cachedAccount == null) {
				GetAccount (callback);
			} else {
				callback (cachedAccount, null);
			}
		}

		/// <summary>Fields given as null stay as they are.</summary>
		public void PatchAccount (string name, string description, Texture2D profileImage, Action<User, Error> callback) {
			Dictionary<string, object> body = new Dictionary<string, object> {
				{ "name", name }, { "description", description }, { "profile_image", EncodeImage (profileImage) }
			};
			Send (new HttpMethod ("PATCH"), "account", body, ParseUser, CacheAccount (callback));
		}

		public void SendStats (uint launchCount, uint launchTime, Action<User, Error> callback) {
			Dictionary<string, object> body = new Dictionary<string, object> { { "launch_count", launchCount }, { "launch_time", launchTime } };
			Send (HttpMethod.Post, "account/stats", body, ParseUser, callback);
		}

		public void GetUser (string id, Action<User, Error> callback) {
			Send (HttpMethod.Get, "users/" + Uri.EscapeDataString (id), null, ParseUser, callback);
		}

		public void GetOfficialUser (Action<User, Error> callback) {
			Send (HttpMethod.Get, "official_user", null, ParseUser, callback);
		}

		/// <summary>The first page of the users linked with that SNS uid and provider.</summary>
		public void GetUserList (string uid, string provider, Action<IList<User>, Error> callback) {
			GetUserList (uid, provider, null, null, (users, meta, error) => callback (users, error));
		}

		/// <summary>A page of the users linked with that SNS uid and provider whose name holds the query.</summary>
		public void GetUserList (string uid, string provider, string query, uint? page, Action<IList<User>, ListMeta, Error> callback) {
			GetUserPage ("uid=" + Uri.EscapeDataString (uid) + "&provider=" + Uri.EscapeDataString (provider) + "&query=" + Uri.EscapeDataString (query ?? string.Empty), page, callback);
		}

		/// <summary>A page of the official users whose name holds name.</summary>
		public void GetUserList (string name, uint? page, Action<IList<User>, ListMeta, Error> callback) {
			GetUserPage ("official=true&query=" + Uri.EscapeDataString (name ?? string.Empty), page, callback);
		}

		public void SaveSignUpUser (User user) {
			PersistentServiceAndroid.SaveUserCertification (user, FASConfig.Instance.appId, FASConfig.Instance.environment);
		}

		/// <summary>The users signed up on this device, in sign-up order, with Id and Token.</summary>
		public List<User> LoadSignedUpUsers () {
			return PersistentServiceAndroid.LoadUserCertifications (FASConfig.Instance.appId, FASConfig.Instance.environment);
		}

		private void GetUserPage (string query, uint? page, Action<IList<User>, ListMeta, Error> callback) {
			Send (HttpMethod.Get, "users?" + query + "&page=" + (page ?? 1), null, json => {
				IDictionary dict = (IDictionary)json;
				IList<User> users = ((IList)dict ["users"]).Cast<IDictionary> ().Select (User.ParseUserDictionary).ToList ();
				return Tuple.Create (users, ListMeta.ParseListMetaDictionary ((IDictionary)dict ["meta"]));
			}, (result, error) => callback (result == null ? null : result.Item1, result == null ? null : result.Item2, error));
		}

		private Action<User, Error> CacheAccount (Action<User, Error> callback) {
			return (user, error) => {
				if (user != null) cachedAccount = user;
				callback (user, error);
			};
		}

		private void StopRefresh () {
			if (refreshTimer != null) refreshTimer.Dispose ();
			refreshTimer = null;
		}

		private static User ParseUser (object json) {
			return User.ParseUserDictionary ((IDictionary)json);
		}

		private static string EncodeImage (Texture2D image) {
			return image == null ? null : Convert.ToBase64String (image.EncodeToPNG ());
		}

		/// <summary>
		/// Sends the request with the access token, if any, and parses the answer on a worker
		/// thread. An error body becomes an Error through Error.ParseJson, a failed connection a
		/// ConnectionFailed Error.
		/// </summary>
		private void Send<T> (HttpMethod method, string path, object body, Func<object, T> parse, Action<T, Error> callback) {
			string url = FASConfig.Instance.serverUrl.TrimEnd ('/') + "/" + path;
			AccessToken accessToken = client.AccessToken;
			new Thread (() => {
				T result = default (T);
				Error error = null;
				try {
					HttpRequestMessage request = new HttpRequestMessage (method, url);
					if (body != null) request.Content = new StringContent (Json.Serialize (body), Encoding.UTF8, "application/json");
					if (accessToken != null) request.Headers.Authorization = new AuthenticationHeaderValue ("Bearer", accessToken.Token);
					using (HttpResponseMessage response = http.Send (request)) {
						string text = new StreamReader (response.Content.ReadAsStream ()).ReadToEnd ();
						if (!response.IsSuccessStatusCode) {
							error = Error.ParseJson (text);
						} else {
							result = parse (text.Length == 0 ? null : Json.Deserialize (text));
						}
					}
				} catch (HttpRequestException e) {
					error = new Error (Error.ErrorCode.ConnectionFailed, e);
				} catch (Exception e) {
					error = new Error (Error.ErrorCode.InvalidJson, e);
				}
				if (error != null && FASConfig.Instance.logLevel <= FASConfig.LogLevels.Error) {
					Debug.LogError (method + " " + url + ": " + error);
				}
				Dispatcher.Invoke (() => callback (result, error));
			}).Start ();
		}
	}
}
