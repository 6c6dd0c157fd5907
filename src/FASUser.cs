/*
 * Static front end for user accounts plus a locally kept list of hidden user Ids. Sign-up and
 * log-in calls first check FAS.ProvisioningIsReday and report NotInitialized through the callback
 * when it is false; every other account call goes straight to FAS.Instance.Client.UserServece. The
 * hidden-user list lives in the shared static HiddenUsers and in a text file under
 * FAS.persistentDataPath holding one Id per line. The in-memory list changes at once on the
 * calling thread, while file reads and writes run on new background threads that take
 * lockHiddenFile. Loaded results come back through Dispatcher.Invoke.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using System.Threading;

using Cyvanix.AppSteroid.Models;

using Cyvanix.AppSteroid.Services;
using Cyvanix.AppSteroid.Util;

namespace Cyvanix.AppSteroid {
    /// <summary>
    /// All members are static, so the constructor below creates nothing that any method uses.
    /// </summary>
    public class FASUser
    {
        /* User delegate */
        public static event System.Action<User> OnHiddenUserAdded;

        /// <summary>
        /// File name only; each method joins it with FAS.persistentDataPath when it runs. Every Id
        /// in the file ends with "\n".
        /// </summary>
        static readonly string HiddenUserListCacheFileName = "FasHiddenUserList.txt";
        /// <summary>
        /// AddHiddenUser and LoadHiddenUsers check Contains before adding, so an Id appears at most
        /// once here even when the file repeats it.
        /// </summary>
        public static System.Collections.Generic.List<string> HiddenUsers = new List<string>();

        /// <summary>
        /// Serializes the background threads that read and rewrite the hidden-user file. It guards
        /// the file only, not HiddenUsers, and ClearHiddenUsers deletes the file without taking it.
        /// </summary>
        static object lockHiddenFile = new object ();

        public FASUser ()
        {
        }

        /**
        * @brief ユーザー認証を行います
        *
        * @param callback 認証完了時に呼び出されます
        */
        public static void SignUp (System.Action<User, AppSteroid.Models.Error> callback)
        {
            // Every shorter SignUp overload ends in the four-argument version, with an empty
            // description and a null image as defaults.
            SignUp (string.Empty, callback);
        }

        /**
        * @brief ユーザー認証（ユーザー名登録）を行います
        * @description
        * 文字数制限 １〜50文字
        *
        * @param userName 認証時に設定されるユーザー名
        * @param callback 認証完了時に呼び出されます
        */
        public static void SignUp (string userName, System.Action<User, AppSteroid.Models.Error> callback)
        {
            SignUp (userName, string.Empty, null, callback);
        }

        /**
        * @brief ユーザー認証（ユーザー名登録)を行います
        * @description
        * 文字数制限 １〜50文字
        *
        * @param userName 認証時に設定されるユーザー名
        * @param description 認証時に設定されるユーザーの説明
        * @param callback 認証完了時に呼び出されます
        */
        public static void SignUp (string userName, string description, System.Action<User, AppSteroid.Models.Error> callback)
        {
            SignUp (userName, description, null, callback);
        }

        /**
         * @brief ユーザー認証（ユーザー名、アイコンを登録）を行います
         *
         * @param userName 認証時に設定されるユーザー名
         * @param profileImage 認証時に設定されるユーザーの画像
         * @param callback　認証完了時に呼び出されます
         */
        public static void SignUp (string userName, Texture2D profileImage, System.Action<User, AppSteroid.Models.Error> callback)
        {
            SignUp (userName, string.Empty, profileImage, callback);
        }

        /**
         * @brief ユーザー認証（ユーザー名、ユーザーの説明、アイコンを登録）を行います
         * @description
         * 文字数制限 １〜50文字
         *
         * @param userName 認証時に設定されるユーザー名
         * @param description 認証時に設定されるユーザーの説明
         * @param profileImage 認証時に設定されるユーザーの画像
         * アイコンは 400px * 400pxで 1MB以下でお願いいたします。
         * @param callback 認証完了時に呼び出されます
         */
        public static void SignUp (string userName, string description, Texture2D profileImage, System.Action<User, AppSteroid.Models.Error> callback)
        {
            // When provisioning is not ready, the callback runs synchronously on the caller's
            // thread with a null user, and no request is made.
            if (!FAS.ProvisioningIsReday)
            {
                callback (null, new Error ((int)Error.ErrorCode.NotInitialized, Error.ErrorCode.NotInitialized.ToString()));
                return;
            }

            // The app id comes from FASConfig, so callers supply only the profile fields.
            FAS.Instance.Client.UserServece.SignUp (FASConfig.Instance.appId, userName, description, profileImage, callback);
        }

        /**
         * @brief サインアップしてるユーザの認証をすべて削除します
         * @description
         * !!! 注意 !!!
         * Androidプラットフォームのみの認証解除となります
         * iOSでも実行されますが、なんの効果もありません
         * 
         * iOSの認証解除は認証と同じIdの端末上から削除を行ってください
         * 
         * Androidは認証データをSDカードに保存しているため
         * 認証したAndroid端末以外から認証解除が行えるようになっています
         */
        public static void DeleteAllSignedUpUsers()
        {
            // Any platform other than Android and iPhone returns here with no effect. On both of
            // those platforms, the Android persistence service is called once per saved sign-up.
            if (Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer) return;
            // The list comes from the local sign-up cache, not from the server, so an empty cache
            // deletes nothing.
            List<User> users = FASUser.LoadSignedUpUsers ();
            foreach(User user in users)
                PersistentServiceAndroid.DeleteUserCertificationWithUserIdentifier(user.Id, FASConfig.Instance.appId, FASConfig.Instance.environment);
        }

        /**
         * @brief ログインを行います
         *
         * @param userId ユーザーのユニークID
         * @param userToken ユーザーのユニークトークン
         * @param callback ログイン完了時に呼び出されます
         */
        public static void LogIn (string userId, string userToken, System.Action<Error> callback)
        {
            // Uses the service's default token lifetime and turns automatic access-token refresh
            // off.
            LogIn (userId, userToken, UserService.DefaultTokenLifeTime, false, callback);
        }

        /**
         * @brief ログインを行います（アクセストークンの自動更新の有無を設定可能です）
         *
         * @param userId ユーザーのユニークID
         * @param userToken ユーザーのユニークトークン
         * @param refleshAccessToken アクセストークンを自動更新をする場合は `true` を。しない場合は `false`
         * @param callback ログイン完了時に呼び出されます
         *
         * @attention アクセストークン自動更新の「有効」「無効」の切り替えは、toke_life_timeが4sec以上の場合のみ可能です。
         */
        public static void LogIn (string userId, string userToken, bool refleshAccessToken, System.Action<AppSteroid.Models.Error> callback)
        {
            // Same as above, but the caller chooses whether the token is refreshed.
            LogIn (userId, userToken, UserService.DefaultTokenLifeTime, refleshAccessToken, callback);
        }

        /**
         * @brief ログインを行います（アクセストークンの自動更新の有無を設定可能）
         *
         * @param userId ユーザーのユニークID
         * @param userToken ユーザーのユニークトークン
         * @param lifeTime アクセストークンの有効時間
         * @param refleshAccessToken アクセストークンを自動更新をする場合は `true` を。しない場合は `false`
         * @param callback ログイン完了時に呼び出されます
         *
         * @attention アクセストークン自動更新の「有効」「無効」の切り替えは、toke_life_timeが4sec以上の場合のみ可能です。
         */
        public static void LogIn (string userId, string userToken, int lifeTime, bool refleshAccessToken, System.Action<AppSteroid.Models.Error> callback)
        {
            // A failed readiness check reports NotInitialized synchronously and skips the
            // user-agreement check below.
            if (!FAS.ProvisioningIsReday) {
                callback(new Error ((int)Error.ErrorCode.NotInitialized, Error.ErrorCode.NotInitialized.ToString()));
                return;
            }

            // The service reports a user-agreement state along with the error.
            FAS.Instance.Client.UserServece.LogIn (userId, userToken, lifeTime, refleshAccessToken, (userAgreementState, error) => {
                // The agreement state goes to FASEvent before the caller's callback, even when the
                // log-in returned an error.
                FASEvent.ValidateUserAgreement(userAgreementState);
                callback(error);
            });
        }

        /**
        * @brief 最後にサインインしていたユーザーで再ログインを行います（アクセストークンの自動更新は行われません（デフォルト状態だと60SECとなります。））
        *
        * @param callback ログイン完了時に呼び出されます
        */
        public static void LogIn (System.Action<AppSteroid.Models.Error> callback)
        {
            // The no-credential overload is the same as RelogIn.
            RelogIn(callback);
        }

        /**
        * @brief 最後にサインインしていたユーザーで再ログインを行います（アクセストークンの自動更新は行われません（デフォルト状態だと60SECとなります。））
        *
        * @param callback ログイン完了時に呼び出されます
        */
        public static void RelogIn (System.Action<AppSteroid.Models.Error> callback)
        {
            // Credentials already held by FAS.CurrentUser come first, but only if both Id and
            // Token are non-empty. Token refresh is off on every path.
            if (FAS.CurrentUser != null && !string.IsNullOrEmpty (FAS.CurrentUser.Id) && !string.IsNullOrEmpty (FAS.CurrentUser.Token)) {
                LogIn (FAS.CurrentUser.Id, FAS.CurrentUser.Token, false, callback);
            } else {
                List<User> users = LoadSignedUpUsers ();
                if (users.Count > 0) {
                    // Otherwise the last entry in the saved sign-up list is used. With three saved
                    // users, index 2 is chosen.
                    User user = users [users.Count - 1];
                    LogIn (user.Id, user.Token, false, callback);
                } else {
                    // No current user and no saved sign-up gives NotSignUp, delivered
                    // synchronously.
                    callback (new Error (Error.ErrorCode.NotSignUp));
                }
            }
        }

        /**
         * @brief 認証を解除します
         */
        public static void LogOut ()
        {
            FAS.Instance.Client.UserServece.LogOut ();
        }

        /**
         * @brief ログイン状態を確認をします
         * @description
         * 認証済みかつ、ログインを行っている場合は true となります。
         */
        public static bool IsLoggedIn ()
        {
            // Each link of FAS.Instance.Client.AccessToken is checked in turn, so a missing piece
            // gives false instead of an exception. True needs both readiness and a token that
            // passes IsValid.
            if (!FAS.ProvisioningIsReday)
            {
                return false;
            }
            if (FAS.Instance == null)
            {
                return false;
            }
            if (FAS.Instance.Client == null)
            {
                return false;
            }
            if (FAS.Instance.Client.AccessToken == null)
            {
                return false;
            }

            return FAS.Instance.Client.AccessToken.IsValid ();
        }

        /**
         * @brief SNSアカウントの取得
         * 
         * @param callback SNSアカウントの取得完了時に呼ばれます
         */
        public static void GetSnsAccountList (System.Action<IList<SnsAccount>, AppSteroid.Models.Error> callback)
        {
            // This call and the ones below skip the readiness check and use FAS.Instance.Client
            // directly, so FAS.Instance and its Client must already exist.
            FAS.Instance.Client.UserServece.LoadSnsAccounts (callback);
        }

        public static void SetSnsAccount (string uid, string provider, System.Action<SnsAccount, AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.SetSnsAccount (uid, provider, callback);
        }

        public static void DeleteSnsAccount (string id, System.Action<AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.DeleteSnsAccount (id, callback);
        }

        /**
         * @brief ユーザーアカウントの取得（リモートから取得）
         *
         * @param callback アカウントの取得完了時に呼ばれます
         */
        public static void GetAccount (System.Action<User, AppSteroid.Models.Error> callback)
        {
            // Fetches from the remote service; GetAccountFromCache below asks the service for its
            // cached copy instead.
            FAS.Instance.Client.UserServece.GetAccount (callback);
        }

        /**
         * @brief ユーザーアカウントの取得（キャッシュから取得）
         *
         * @param callback アカウントの取得完了時に呼ばれます
         */
        public static void GetAccountFromCache(System.Action<User, AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.GetAccountFromCache(callback);
        }

        /**
         * @brief ユーザーアカウントの更新
         *
         * @param name ユーザーネーム
         * @param desc ユーザーの説明
         * @param profileImage 認証ユーザーの画像
         * @param callback 更新完了時に呼ばれます
         */
        public static void PatchAccount (string name, string description, Texture2D profileImage, System.Action<User, AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.PatchAccount (name, description, profileImage, callback);
        }


        /**
         * @brief アプリの統計情報を送信する
         * @description
         * 送信するアプリの統計
         * 　・アプリの起動回数
         * 　・アプリのセッション時間
         * 
         * @param launchCount アプリの起動回数
         * @param launchTime アプリのセッション時間ミリ秒
         * @param callback 送信完了時に呼ばれます
         */
        public static void SendStats (uint launchCount, uint launchTime, System.Action<User, AppSteroid.Models.Error> callback)
        {
            // launchTime is in milliseconds, as the parameter documentation states.
            FAS.Instance.Client.UserServece.SendStats(launchCount, launchTime, callback);
        }


        /**
         * @brief ユーザーのIDからユーザーを取得する (SessionTokenはチェックされません)
         *
         * @param id ユーザーのID (ユーザーユニークID)
         * @param callback ユーザー取得完了時に呼ばれます
         */
        public static void GetUser (string id, System.Action<User, AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.GetUser (id, callback);
        }

        /**
         * @brief 公式ユーザーを取得する (SessionTokenはチェックされません)
         *
         * @param callback ユーザー取得完了時に呼ばれます
         */
        public static void GetOfficialUser (System.Action<User, AppSteroid.Models.Error> callback)
        {
           FAS.Instance.Client.UserServece.GetOfficialUser (callback);
        }

        /**
         * @brief フォローユーザー一覧を取得する (SessionTokenはチェックされません)
         *
         * @param uid アカウントのフォロワーをプロバイダー毎でプレイヤー一覧を取得
         * @param provider アカウントのフォロワーをプロバイダー毎でプレイヤー一覧を取得
         * @param callback フォローユーザー一覧の取得完了時に呼ばれます
         */
        public static void GetUserList (string uid, string provider, System.Action<IList<User>, AppSteroid.Models.Error> callback)
        {
            FAS.Instance.Client.UserServece.GetUserList (uid, provider, callback);
        }

        /**
         * @brief フォローユーザー一覧を取得する (SessionTokenはチェックされません)
         *
         * @param uid アカウントのフォロワーをプロバイダー毎でプレイヤー一覧を取得
         * @param callback フォローユーザー一覧の取得完了時に呼ばれます
         */
        public static void GetUserList (string uid, string provider, string query, uint? page, System.Action<IList<User>, ListMeta, AppSteroid.Models.Error> callback)
        {
            // Paged variant: page is nullable, and the callback also receives a ListMeta.
            FAS.Instance.Client.UserServece.GetUserList (uid, provider, query, page, callback);
        }

        /**
         * @brief 公式ユーザー一覧  (SessionTokenはチェックされません)
         * 複数のユーザー情報を配列で取得
         * @param callback フォローユーザー一覧の取得完了時に呼ばれます
         */
        public static void GetUserList (string name, uint? page, System.Action<IList<User>, ListMeta, AppSteroid.Models.Error> callback)
        {
            // Lists users by name, paged, with no uid or provider filter.
            FAS.Instance.Client.UserServece.GetUserList (name, page, callback);
        }

        /**
         * @brief サインアップしたユーザー情報を保存する
         *
         * @param user サインアップしたユーザー情報を保存する
         */
        public static void SaveSignUpUser (User user)
        {
            // The sign-up cache written here is the list that LoadSignedUpUsers, RelogIn and
            // DeleteAllSignedUpUsers read.
            FAS.Instance.Client.UserServece.SaveSignUpUser (user);
        }

        /**
         * @brief サインアップしたユーザー一覧を保存されたキャッシュから取得する(キャッシュ)
         *
         * @return サインアップしたユーザーのリスト
         */
        public static List<User> LoadSignedUpUsers ()
        {
            return FAS.Instance.Client.UserServece.LoadSignedUpUsers ();
        }

        /**
         * @brief 非表示ユーザーリストをファイルから取得する
         *
         * @param callback 非表示ユーザーリストの読み込みが完了した際に呼ばれます
         */
        public static void LoadHiddenUsers(System.Action<List<User>> callback) {
            // キャッシュを取得
            string path = Path.Combine(FAS.persistentDataPath, HiddenUserListCacheFileName);
            // With no file, the callback runs synchronously with an empty list and HiddenUsers is
            // left unchanged.
            if (!File.Exists (path)) {
                callback (new List<User>());
                return;
            }
    
            // The file is read off the calling thread, so the callback arrives later through
            // Dispatcher.Invoke.
            new System.Threading.Thread(() => {
                List<User> users = new List<User>();
                string[] userIds;
                lock(lockHiddenFile){
                    userIds = File.ReadAllLines(path);
                }
                foreach(string userId in userIds) {
                    // Each line becomes a User built from that line as its Id, with every other
                    // constructor argument empty.
                    users.Add(new User (string.Empty, userId, string.Empty, string.Empty));
                }
                Cyvanix.AppSteroid.Util.Dispatcher.Invoke( () => {
                    foreach(User user in users) {
                        // Ids loaded from the file are merged without duplicates, and Ids already
                        // in memory but missing from the file are kept. The callback still
                        // receives every line, repeats included.
                        if(!HiddenUsers.Contains(user.Id)){
                            HiddenUsers.Add(user.Id);
                        }
                    }
                    callback(users);
                });
            }).Start();
        }

        /// <summary>
        /// 非表示ユーザーリストを空にする
        /// </summary>
        public static void ClearHiddenUsers() {
            // The in-memory list and the file are both cleared synchronously on the calling
            // thread.
            HiddenUsers.Clear();
            string path = Path.Combine(FAS.persistentDataPath, HiddenUserListCacheFileName);
            if (File.Exists (path)) {
                File.Delete(path);
            }
        }

        /// <summary>
        /// 非表示ユーザーリストから引数のユーザーを削除する
        /// </summary>
        /// <param name="user">削除するユーザー</param>
        public static void RemoveHiddenUser(User user) {
            // Only the in-memory list decides whether anything happens. An Id that is in the file
            // but not yet loaded is left in the file.
            if(!HiddenUsers.Contains(user.Id)){
                return;
            }
            // Memory changes right away, and the file is rewritten later on a background thread.
            HiddenUsers.Remove(user.Id);
            string path = Path.Combine(FAS.persistentDataPath, HiddenUserListCacheFileName);
            new System.Threading.Thread(() => {
                string[] userIds = null;
                string writeText = string.Empty;
                lock(lockHiddenFile){
                    if (File.Exists (path)) 
                        userIds = File.ReadAllLines(path);
                    if(userIds == null || userIds.Length == 0) {
                        // With no file, or an empty one, nothing is written.
                        return;
                    }
                    foreach(string userId in userIds) {
                        // Only the line equal to the Id is dropped.
                        if(userId == user.Id) {
                            continue;
                        }
                        // Kept Ids are written back one per line with a trailing "\n", the same
                        // format AddHiddenUser appends. If every line matched, the file is left
                        // empty rather than deleted.
                        writeText += userId + "\n";
                    }
                    File.WriteAllText(path, writeText);
                }
            }).Start();
        }

        /// <summary>
        /// 非表示ユーザーリストにユーザーIDを保存する
        /// </summary>
        /// <param name="user">非表示にするユーザー</param>
        public static void AddHiddenUser(User user){
            // Adding an Id already hidden changes nothing: no event and no second line in the file.
            if(HiddenUsers.Contains(user.Id)) {
                return;
            }
            // The in-memory list and the event are updated before the file write starts, so
            // listeners see the new Id even before it is on disk.
            HiddenUsers.Add(user.Id);
            if(OnHiddenUserAdded != null) {
                OnHiddenUserAdded(user);
            }
            string path = Path.Combine(FAS.persistentDataPath, HiddenUserListCacheFileName);
            new System.Threading.Thread(() => {
                string writeText = string.Empty;
                lock(lockHiddenFile){
                    if(File.Exists(path)){
                        // Appending is done by reading the whole file and writing it back under
                        // the lock. This keeps two threads adding at once from overwriting each
                        // other's line.
                        writeText = File.ReadAllText(path);
                    }
                    writeText = writeText + user.Id + "\n";
                    File.WriteAllText (path, writeText); //ファイル書き込み
                } 
            }).Start();
        }
    }
}
