/*
 * Tests FASUser against the test server in Host: sign-up overloads, log-in and log-out, token
 * refresh, error codes, SNS account links, account fetch, patch and stats, user lookup and paged
 * lists, and the locally saved list of signed-up users. Host.SignUp and Host.SignUpAndLogIn create
 * users for a test. Host.Server exposes the accounts the server holds, so a test can check what it
 * received. Tests that change global settings (serverUrl, appId, Application.platform) restore
 * them in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using UnityEngine;
using Xunit;

namespace AppSteroid.Tests
{
    public class UserTests
    {
        /// <summary>
        /// Nothing is cleared here, so the saved signed-up list grows across tests; tests count it
        /// beforehand or take only its tail.
        /// </summary>
        public UserTests()
        {
            Host.StartFAS();
        }

        [Fact]
        public async Task SignUp_EveryOverloadCreatesTheUserAndSavesIt()
        {
            Texture2D image = new Texture2D(16, 16);
            // The count taken first lets Skip(before) pick out just this test's five users.
            int before = FASUser.LoadSignedUpUsers().Count;
            (User user, Error error)[] results =
            {
                Host.Wait<User, Error>(FASUser.SignUp),
                Host.Wait<User, Error>(done => FASUser.SignUp("one", done)),
                Host.Wait<User, Error>(done => FASUser.SignUp("two", "second", done)),
                Host.Wait<User, Error>(done => FASUser.SignUp("three", image, done)),
                Host.Wait<User, Error>(done => FASUser.SignUp("four", "fourth", image, done)),
            };
            // Every overload must succeed, including the one with no name.
            Assert.All(results, result => Assert.Null(result.error));
            Assert.Equal(("two", "second"), (results[2].user.Name, results[2].user.Description));
            // The overload with only a name sets no profile image URL.
            Assert.Null(results[1].user.ProfileImageUrl);
            // The image served at the returned URL must match the texture's PNG bytes exactly.
            Assert.Equal(image.EncodeToPNG(), await new HttpClient().GetByteArrayAsync(results[4].user.ProfileImageUrl));
            List<User> saved = FASUser.LoadSignedUpUsers().Skip(before).ToList();
            // Each user must be saved locally in sign-up order; Id and Token are joined so both
            // are compared at once.
            Assert.Equal(results.Select(result => result.user.Id + result.user.Token), saved.Select(user => user.Id + user.Token));
        }

        [Fact]
        public void SignUpAndLogIn_BeforeFASStarts_AnswerNotInitialized()
        {
            // Destroying the FAS object makes the next calls run before FAS has started.
            UnityEngine.Object.Destroy(FAS.Instance.gameObject);
            Error signUpError = null, logInError = null;
            FASUser.SignUp("early", (user, error) => signUpError = error);
            FASUser.LogIn("1", "token", error => logInError = error);
            // A failed log-in must leave the client logged out.
            Assert.False(FASUser.IsLoggedIn());
            Host.StartFAS();
            // These checks run after StartFAS, so both callbacks must have answered NotInitialized
            // by then.
            Assert.Equal((int)Error.ErrorCode.NotInitialized, signUpError.Code);
            Assert.Equal((int)Error.ErrorCode.NotInitialized, logInError.Code);
        }

        [Fact]
        public void LogIn_SetsTheUserAndTokenAndChecksTheAgreement_LogOutDropsTheToken()
        {
            User user = Host.SignUp("login");
            UserAgreementStatus raised = null;
            Action<UserAgreementStatus> handler = status => raised = status;
            FASEvent.OnUserAgreementRequired += handler;
            Error error = Host.Wait<Error>(done => FASUser.LogIn(user.Id, user.Token, done));
            FASEvent.OnUserAgreementRequired -= handler;

            Assert.Null(error);
            Assert.True(FASUser.IsLoggedIn());
            Assert.Equal((user.Id, user.Token, "login"), (FAS.CurrentUser.Id, FAS.CurrentUser.Token, FAS.CurrentUser.Name));
            Assert.Null(raised.State);
            FASUser.LogOut();
            Assert.False(FASUser.IsLoggedIn());
        }

        [Fact]
        public void LogIn_WithRefresh_RenewsTheTokenBeforeItRunsOut()
        {
            User user = Host.SignUp("refresh");
            // The third argument is how long the log-in lasts, in the units Host.RunFor advances.
            // With refresh on, the session and GetAccount still work after running past it.
            Assert.Null(Host.Wait<Error>(done => FASUser.LogIn(user.Id, user.Token, 4, true, done)));
            Host.RunFor(5);
            Assert.True(FASUser.IsLoggedIn());
            Assert.Null(Host.Wait<User, Error>(FASUser.GetAccount).Item2);

            Assert.Null(Host.Wait<Error>(done => FASUser.LogIn(user.Id, user.Token, 4, false, done)));
            // Without refresh the same log-in has lapsed at 4.5.
            Host.RunFor(4.5);
            Assert.False(FASUser.IsLoggedIn());
        }

        [Fact]
        public void Requests_AnswerTheBackendsErrorOrAFailedConnection()
        {
            User user = Host.SignUp("wrong");
            FASUser.LogOut();
            // A wrong token gets the server's 401, leaves the client logged out, and GetAccount
            // then answers 401 too.
            Assert.Equal(401, Host.Wait<Error>(done => FASUser.LogIn(user.Id, "not-the-token", false, done)).Code);
            Assert.False(FASUser.IsLoggedIn());
            Assert.Equal(401, Host.Wait<User, Error>(FASUser.GetAccount).Item2.Code);

            string serverUrl = FASConfig.Instance.serverUrl;
            // Port 1 on loopback normally has no listener, so the request fails before any HTTP
            // reply and answers ConnectionFailed.
            FASConfig.Instance.serverUrl = "http://127.0.0.1:1/";
            try
            {
                Assert.Equal((int)Error.ErrorCode.ConnectionFailed, Host.Wait<User, Error>(done => FASUser.GetUser(user.Id, done)).Item2.Code);
            }
            finally
            {
                FASConfig.Instance.serverUrl = serverUrl;
            }
        }

        [Fact]
        public void RelogIn_TakesTheCurrentUserElseTheLastSignedUp_AndNotSignUpWithNone()
        {
            User first = Host.SignUp("first");
            User last = Host.SignUp("last");
            FAS.CurrentUser = null;
            // With no current user, LogIn takes the last signed-up user.
            Assert.Null(Host.Wait<Error>(FASUser.LogIn));
            Assert.Equal(last.Id, FAS.CurrentUser.Id);
            FAS.CurrentUser = first;
            // With a current user set, RelogIn uses that user instead of the last signed up.
            Assert.Null(Host.Wait<Error>(FASUser.RelogIn));
            Assert.Equal("first", FAS.CurrentUser.Name);
            Assert.True(FASUser.IsLoggedIn());

            FAS.CurrentUser = null;
            // No user is saved under this appId, so RelogIn has no one to use and answers
            // NotSignUp. The finally block puts back "test-app", the id the other tests use.
            FASConfig.Instance.appId = "an-app-nobody-signed-up-to";
            try
            {
                Assert.Equal((int)Error.ErrorCode.NotSignUp, Host.Wait<Error>(FASUser.RelogIn).Code);
            }
            finally
            {
                FASConfig.Instance.appId = "test-app";
            }
        }

        [Fact]
        public void SnsAccounts_AreSetListedAndDeleted()
        {
            Host.SignUpAndLogIn("sns");
            (SnsAccount account, Error error) = Host.Wait<SnsAccount, Error>(done => FASUser.SetSnsAccount("uid-1", "twitter", done));
            Assert.Null(error);
            Assert.Equal(("uid-1", "twitter"), (account.Uid, account.Provider));
            // The linked account is the only one listed and keeps the same id.
            Assert.Equal(account.Id, Assert.Single(Host.Wait<IList<SnsAccount>, Error>(FASUser.GetSnsAccountList).Item1).Id);
            Assert.Null(Host.Wait<Error>(done => FASUser.DeleteSnsAccount(account.Id, done)));
            Assert.Empty(Host.Wait<IList<SnsAccount>, Error>(FASUser.GetSnsAccountList).Item1);
        }

        [Fact]
        public void Account_IsFetchedCachedPatchedAndSendsStats()
        {
            User user = Host.SignUp("account");
            // Restarting between sign-up and log-in drops in-memory state, so the cache is filled
            // by LogIn itself.
            Host.Restart();
            Assert.Null(Host.Wait<Error>(done => FASUser.LogIn(user.Id, user.Token, done)));
            (User fetched, Error error) = Host.Wait<User, Error>(FASUser.GetAccountFromCache);
            Assert.Null(error);
            Assert.Equal((user.Id, "account"), (fetched.Id, fetched.Name));

            // A null name leaves the name as it was; only the description and the image change.
            User patched = Host.Wait<User, Error>(done => FASUser.PatchAccount(null, "patched", new Texture2D(4, 4), done)).Item1;
            Assert.Equal(("account", "patched"), (patched.Name, patched.Description));
            Assert.NotNull(patched.ProfileImageUrl);
            // The cache holds the very object PatchAccount answered, not a copy.
            Assert.Same(patched, Host.Wait<User, Error>(FASUser.GetAccountFromCache).Item1);
            Assert.Equal("patched", Host.Wait<User, Error>(FASUser.GetAccount).Item1.Description);

            Assert.Null(Host.Wait<User, Error>(done => FASUser.SendStats(3, 1500, done)).Item2);
            BackendStandIn.Server.Account kept = Host.Server.Users.Single(account => account.Id == user.Id);
            // The server keeps the sent values as LaunchCount 3 and LaunchTime 1500.
            Assert.Equal((3L, 1500L), (kept.LaunchCount, kept.LaunchTime));
        }

        [Fact]
        public void Users_AreFoundByIdOfficialAndInPagedLists()
        {
            // 26 users, each logged in and linked to "friend-i" on facebook; the last one stays
            // logged in.
            List<User> linked = Enumerable.Range(0, 26).Select(i =>
            {
                User user = Host.SignUpAndLogIn("paged-" + i);
                Host.Wait<SnsAccount, Error>(done => FASUser.SetSnsAccount("friend-" + i, "facebook", done));
                return user;
            }).ToList();
            Assert.Equal("paged-3", Host.Wait<User, Error>(done => FASUser.GetUser(linked[3].Id, done)).Item1.Name);
            Assert.Equal("Official", Host.Wait<User, Error>(FASUser.GetOfficialUser).Item1.Name);

            // Unknown uids such as "nobody" are skipped, leaving only the user linked as friend-7.
            IList<User> bySns = Host.Wait<IList<User>, Error>(done => FASUser.GetUserList("friend-7,nobody", "facebook", done)).Item1;
            Assert.Equal(linked[7].Id, Assert.Single(bySns).Id);

            string everyone = string.Join(",", Enumerable.Range(0, 26).Select(i => "friend-" + i));
            (IList<User> page, ListMeta meta, Error error) = Host.Wait<IList<User>, ListMeta, Error>(done => FASUser.GetUserList(everyone, "facebook", "paged-", 1, done));
            Assert.Null(error);
            Assert.Equal((25, 26u, 25u, 2u, 1u, (uint?)2), (page.Count, meta.TotalCount, meta.PerPage, meta.TotalPages, meta.CurrentPage, meta.NextPage));
            (page, meta, error) = Host.Wait<IList<User>, ListMeta, Error>(done => FASUser.GetUserList(everyone, "facebook", "paged-2", 2, done));
            Assert.Equal((0, 7u, (uint?)null), (page.Count, meta.TotalCount, meta.NextPage));

            (page, meta, error) = Host.Wait<IList<User>, ListMeta, Error>(done => FASUser.GetUserList("Offic", null, done));
            Assert.Equal("Official", Assert.Single(page).Name);
            // This overload finds no users for "paged-".
            Assert.Empty(Host.Wait<IList<User>, ListMeta, Error>(done => FASUser.GetUserList("paged-", 1, done)).Item1);
        }

        [Fact]
        public void SignedUpUsers_AreSavedInOrderAcrossRestarts()
        {
            // The second argument becomes the user's Id and the third its Token.
            FASUser.SaveSignUpUser(new User("", "saved-1", "token-1", ""));
            FASUser.SaveSignUpUser(new User("", "saved-2", "token-2", ""));
            Host.Restart();
            List<User> saved = FASUser.LoadSignedUpUsers();
            // Loaded after a restart, the last two saved users come back in save order.
            Assert.Equal(new[] { "saved-1:token-1", "saved-2:token-2" }, saved.TakeLast(2).Select(user => user.Id + ":" + user.Token));
        }

        [Fact]
        public void DeleteAllSignedUpUsers_EmptiesTheListOnAndroidOnly()
        {
            Host.SignUp("to-delete");
            FASUser.DeleteAllSignedUpUsers();
            // On the default WindowsEditor platform the call leaves the saved list as it was.
            Assert.NotEmpty(FASUser.LoadSignedUpUsers());
            // Application.platform is set to Android so the delete takes effect, then set back in
            // finally.
            Application.platform = RuntimePlatform.Android;
            try
            {
                FASUser.DeleteAllSignedUpUsers();
            }
            finally
            {
                Application.platform = RuntimePlatform.WindowsEditor;
            }
            Assert.Empty(FASUser.LoadSignedUpUsers());
        }
    }
}
