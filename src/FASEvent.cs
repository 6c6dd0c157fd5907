using System;
using Cyvanix.AppSteroid.Models;

namespace Cyvanix.AppSteroid {
	/// <summary>
	/// Events that the SDK raises for the game.
	/// </summary>
	public static class FASEvent {
		/// <summary>Raised at log in when the user has made no decision on the user agreement, has
		/// declined it, or it was updated since: the game should show it.</summary>
		public static event Action<UserAgreementStatus> OnUserAgreementRequired;

		public static void ValidateUserAgreement (UserAgreementStatus status) {
			if (status == null) return;
			if (status.State == null || status.State == UserAgreementStatus.Status.Declined || status.Updated) {
				if (OnUserAgreementRequired != null) OnUserAgreementRequired (status);
			}
		}
	}
}
