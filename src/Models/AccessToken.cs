/*
 * Holds an access token and its expiry, which is the local clock at construction plus lifeTime
 * seconds.
 */
using System;

namespace Cyvanix.AppSteroid.Models {
	public class AccessToken {
		public string Token { get; private set; }
		public DateTime ExpiresAt { get; private set; }

		public AccessToken (string token, int lifeTime) {
			Token = token;
			ExpiresAt = DateTime.Now.AddSeconds (lifeTime);
		}

		public bool IsValid () {
			return DateTime.Now < ExpiresAt;
		}
	}
}
