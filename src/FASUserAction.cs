/*
 * Keeps notices (UserAction objects) in a local JSON file and serves fetch, page, delete and add
 * requests from a static in-memory cache. Every public call first runs Init to set the file path,
 * then does its work on a new thread that holds lockUserAction. When the cache is still null, that
 * thread loads the file. Loading hands its result back through Dispatcher, so the worker polls
 * every 50 ms until the dispatched callback has stored the list. Changes are saved by rewriting
 * the whole file, and results reach callers through Dispatcher.Invoke.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cyvanix.AppSteroid.Models;
using Cyvanix.AppSteroid.Util;
using UError = Cyvanix.AppSteroid.Models.Error;

/**
* @ingroup GroupClass UserAction(お知らせ)クラス
*/

namespace Cyvanix.AppSteroid
{
    /**
     * @ingroup GroupClass
     * @class FASUserAction
     * 
     * @brief App Steroidからのお知らせ情報を取り扱うクラス
     * 
     * App Steroidからのお知らせ情報を取得したり、削除したりすることができます。
     *
     */
    public class FASUserAction
    {
        /// <summary>
        /// Page numbers start at 1; see the index arithmetic in the paged FetchUserActions.
        /// </summary>
        private static readonly uint DefaultPageNumber = 1;
        /// <summary>
        /// Fixed page size used for both slicing and the ListMeta page counts.
        /// </summary>
        private static readonly uint PerPage = 25;

        private static readonly string UserActionFileName = "FasUserActions.txt";
        /// <summary>
        /// Null means "not loaded yet". It starts null and is set back to null by
        /// DeleteAllUserActions, which makes the next call reload from disk.
        /// </summary>
        private static List<UserAction> UserActions;
        /// <summary>
        /// Set once by Init from FAS.persistentDataPath. Any call that needs it must run Init
        /// first.
        /// </summary>
        private static string UserActionFilePath;

        /// <summary>
        /// Held for the whole of each worker thread's job, so one fetch, delete or add finishes
        /// before the next one starts.
        /// </summary>
        private static object lockUserAction = new object ();

        /**
         * @brief 表示するお知らせの種類
         * 
         * None：絞り込み無し 
         * LaunchedAppSteroid：アプリ起動時のお知らせ 
         * SharedApp：アプリ共有時のお知らせ 
         * SharedEvent：イベント共有時のお知らせ 
         * SharedVideo：動画共有時のお知らせ
         * WatchedAdVideo：動画広告再生時のお知らせ 
         * TappedAds：広告タップ時のお知らせ 
         * SubscribedOfficialThread：公式スレ購読時のお知らせ 
         * CreatedNewThread：スレッド作成時のお知らせ
         */
        public enum Type
        {
            /// <summary>
            /// None means no narrowing: fetch returns every notice and DeleteUserActions removes
            /// every notice.
            /// </summary>
            None,
            LaunchedAppSteroid,
            SharedApp,
            SharedEvent,
            SharedVideo,
            WatchedAdVideo,
            TappedAds,
            SubscribedOfficialThread,
            CreatedNewThread,
        }

        /**
         * @brief お知らせの詳細取得
         * 
         * お知らせ一覧からユーザーアクションオブジェクトを取得したら、そのIDを使って詳細を取得します。
         * 
         * @param id 取得したいお知らせのID。IDは、UserActionクラスのIdプロパティから取得できます
         * @param callback 認証完了時のコールバック関数。UserActionオブジェクトを渡す
         */
        public static void FetchUserAction (string id, System.Action<UserAction, UError> callback)
        {
            // Init sets the file path and runs Dispatcher.Ready on the calling thread, before the
            // worker thread starts.
            Init();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    if (UserActions == null) {
                        bool isLoading = true;
                        // The load callback arrives through Dispatcher, not on this thread; the
                        // loop below waits for the flag it clears.
                        LoadUserActions ((List<UserAction> userActions) => {
                            UserActions = userActions;
                            isLoading = false;
                        });
                        while(isLoading) {
                            System.Threading.Thread.Sleep (50);
                        }
                    }
                    // Find gives null when no notice has this id. The error passed is always null.
                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback (UserActions.Find(x => x.Id == id), null));
                }
            }).Start();
        }

        /**
         * @brief 指定したタイプのお知らせの一覧を取得
         *
         * ユーザーのID、アプリID、端末情報に基づきユーザーアクションのリストを取得する
         *
         * @param type 取得したいお知らせのタイプ。
         * @param callback 認証完了時のコールバック関数。UserActionの配列を渡す
         * @param callback メタ情報。取得したお知らせのリストに対する総数、1ページあたりの表示数、総ページ数、現在開いているページ数、次のページ数の情報を含むListMetaオブジェクトを渡す
         */
        public static void FetchUserActions(FASUserAction.Type type, System.Action<IList<UserAction>, ListMeta, UError> callback)
        {
            // Defaults: page 1, oldest first.
            FetchUserActions(type, DefaultPageNumber, true, callback);
        }

        /**
         * @brief 指定したタイプのお知らせの一覧を取得（ページ、時間順序付き）
         * @description
         * ユーザーのID、アプリID、端末情報に基づきユーザーアクションのリストを取得する
         *
         * @param type 取得したいお知らせのタイプ。
         * @param page 取得したいページ番号
         * @param ascend 順序。昇順ならtrue、降順ならfalseを指定
         * @param callback 認証完了時のコールバック関数。UserActionの配列を渡す
         * @param callback メタ情報。取得したお知らせのリストに対する総数、1ページあたりの表示数、総ページ数、現在開いているページ数、次のページ数の情報を含むListMetaオブジェクトを渡す
         */
        public static void FetchUserActions(FASUserAction.Type type, uint page, bool ascend, System.Action<IList<UserAction>, ListMeta, UError> callback)
        {
            Init();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    if (UserActions == null) {
                        bool isLoading = true;
                        LoadUserActions ((List<UserAction> _userActions) => {
                            UserActions = _userActions;
                            isLoading = false;
                        });
                        while(isLoading) {
                            System.Threading.Thread.Sleep (50);
                        }
                    }
                    // Type.None uses the cached list itself, so the sort below reorders the shared
                    // cache in place. Any other type gets a filtered copy from FindAll.
                    List<UserAction> userActions = (type == Type.None ? UserActions : UserActions.FindAll (x => x.type == type)) ?? new List<UserAction> ();

                    // ページ処理
                    if (ascend) {
                        userActions.Sort ((a, b) => {
                            return DateTime.Compare (a.CreatedAt, b.CreatedAt);
                        });
                    } else {
                        userActions.Sort ((a, b) => {
                            return DateTime.Compare (b.CreatedAt, a.CreatedAt);
                        });
                    }

                    ListMeta meta = new ListMeta ();
                    meta.TotalCount = (uint)userActions.Count;
                    meta.PerPage = PerPage;
                    // Example: 60 notices give 60/25 = 2.4, rounded up to 3 pages. No notices give
                    // 0 pages.
                    meta.TotalPages = (uint)Mathf.CeilToInt ((float)meta.TotalCount / PerPage);
                    meta.CurrentPage = page;
                    // NextPage is null on the last page. With 3 pages, page 2 gives 3 and page 3
                    // gives null. Page 0 gives 1.
                    meta.NextPage = (meta.CurrentPage < meta.TotalPages ? (uint?)(meta.CurrentPage + 1) : null);

                    // Page 3 gives startIndex 50. Page 0 would be -25 and is raised to 0, so it
                    // returns the same slice as page 1.
                    int startIndex = Mathf.Max (0, (int)PerPage * ((int)page - 1));
                    // With 60 notices, page 3 gives min(25, 10) = 10. Page 4 gives -15, which
                    // becomes an empty list below instead of a GetRange exception.
                    int count = Mathf.Min ((int)PerPage, userActions.Count - startIndex);

                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke(() => {
                        callback(count > 0 ? userActions.GetRange (startIndex, count) : new List<UserAction> (), meta, null);
                    });
                }
            }).Start();
        }

        /**
         * @brief すべてのお知らせを取得する
         * @description
         * アプリケーションのすべてのお知らせ一覧をリストにして取得します
         *
         * @param callback アプリケーションのすべてのお知らせ一覧取得時のコールバック。UserActionの配列を渡す
         * @param callback メタ情報。取得したお知らせのリストに対する総数、1ページあたりの表示数、総ページ数、現在開いているページ数、次のページ数の情報を含むListMetaオブジェクトを渡す
         */
        public static void FetchAllUserActions(System.Action<IList<UserAction>, ListMeta, UError> callback) {
            FetchUserActions(Type.None, DefaultPageNumber, true, callback);
        }
        /**
         * @brief ページ、時間を指定してすべてのお知らせを取得する
         * @description
         * アプリケーションのすべてのお知らせ一覧をリストにして取得します
         *
         * @param page 取得したいページの番号
         * @param ascend 順序。昇順ならtrue、降順ならfalseを指定
         * @param callback アプリケーションのすべてのお知らせ一覧取得時のコールバック。UserActionの配列を渡す
         * @param callback メタ情報。取得したお知らせのリストに対する総数、1ページあたりの表示数、総ページ数、現在開いているページ数、次のページ数の情報を含むListMetaオブジェクトを渡す
         */
        public static void FetchAllUserActions(uint page, bool ascend, System.Action<IList<UserAction>, ListMeta, UError> callback) {
            FetchUserActions(Type.None, page, ascend, callback);
        }

        /**
         * @brief お知らせの削除
         *
         * @param id お知らせのID。
         * @param callback お知らせ削除時のコールバック
         */
        public static void DeleteUserAction(string id, System.Action<UError> callback) {
            Init();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    bool isLoading = true;
                    if (UserActions == null) {
                        LoadUserActions((List<UserAction> userActions) => {
                            UserActions = userActions;
                            // When the cache was empty, the dispatched callback stores the loaded
                            // list and calls DeleteUserAction again. That call's new thread waits
                            // for the lock this thread holds. This thread then returns without
                            // deleting, so the removal and the caller's callback both come from
                            // the second call.
                            DeleteUserAction(id, callback);
                            isLoading = false;
                        });
                        while(isLoading) {
                            System.Threading.Thread.Sleep (50);
                        }
                        return;
                    }
                    // Removes every entry with this Id. An unknown Id removes nothing, but the
                    // file is still rewritten and the callback still gets null.
                    UserActions.RemoveAll(x => x.Id == id);
                    SaveUserActions();

                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke(() => callback(null));
                }
            }).Start();
        }

        /**
         * @brief すべてのお知らせ削除
         * 
         * @param type アプリケーションのお知らせタイプを指定（何も指定しない場合はNone）
         * @param callback お知らせ削除時のコールバック
         */
        public static void DeleteUserActions(FASUserAction.Type type, System.Action<UError> callback) 
        {
            Init ();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    if (UserActions == null) {
                        bool isLoading = true;
                        LoadUserActions ((List<UserAction> userActions) => {
                            UserActions = userActions;
                            // Same reload-then-recall pattern as DeleteUserAction: the second call
                            // does the removal.
                            DeleteUserActions(type, callback);
                            isLoading = false;
                        });
                        while (isLoading) {
                            System.Threading.Thread.Sleep (50);
                        }
                        return;
                    }
                    // Type.None means no narrowing, so it removes every notice.
                    UserActions.RemoveAll(x => type == Type.None || x.type == type);
                    SaveUserActions ();

                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback (null));
                }
            }).Start ();
        }

        /**
         * @brief すべてのお知らせを削除する（アプリケーション全部のお知らせを削除）
         *
         * @param callback お知らせ削除時のコールバック
         */
        public static void DeleteAllUserActions(System.Action<UError> callback)
        {
            Init ();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    // Dropping the cache and deleting the file means the next call loads an empty
                    // list. No file to delete is not an error.
                    UserActions = null;
                    if (File.Exists (UserActionFilePath)) {
                        File.Delete (UserActionFilePath);
                    }
                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback (null));
                }
            }).Start ();
        }

        /**
         * @brief ユーザーアクションを追加する（テスト用のデータを登録）
         * @description
         * お知らせを追加してローカルに保存する（UberClientでお知らせ登録を行った際に呼びます）
         *
         * @param userAction 追加すユーザーアクション
         * @param callback お知らせ追加時のコールバック
         */
        public static void AddUserAction(UserAction userAction, System.Action<UError> callback) 
        {
            Init();
            new System.Threading.Thread (delegate (){
                lock(lockUserAction){
                    if (UserActions == null) {
                        bool isLoading = true;
                        LoadUserActions ((List<UserAction> userActions) => {
                            UserActions = userActions;
                            // Same reload-then-recall pattern; the add happens in the second call.
                            AddUserAction(userAction, callback);
                            isLoading = false;
                        });
                        while(isLoading) {
                            System.Threading.Thread.Sleep (50);
                        }
                        return;
                    }

                    // Contains uses UserAction equality, so a duplicate is neither added nor
                    // saved. Either way the callback gets null.
                    if (!UserActions.Contains(userAction)) {
                        UserActions.Add (userAction);
                        SaveUserActions ();
                    }
                    Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback (null));
                }
            }).Start ();
        }

        /// <summary>
        /// Only called while lockUserAction is held and the cache is non-null. It overwrites the
        /// whole file with a JSON array of each notice's dictionary form.
        /// </summary>
        private static void SaveUserActions() 
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach(UserAction userAction in UserActions) {
                list.Add(userAction.ToDicionary());
            }

            string dataAsJson = Json.Serialize(list);
            File.WriteAllText(UserActionFilePath, dataAsJson);//ファイル書き込み
        }

        private static void LoadUserActions(System.Action<List<UserAction>> callback)
        {
            // A missing file gives an empty list, still delivered through Dispatcher, so the
            // waiting worker's flag is cleared the same way in both cases.
            if (!File.Exists (UserActionFilePath)) {
                Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback (new List<UserAction> ()));
                return;
            }

            // The file is read on the calling worker thread, but parsing runs on yet another
            // thread.
            string filecontent = File.ReadAllText(UserActionFilePath);//ファイル読み込み
            ParseJsonUserActions (filecontent, callback);
        }

        private static void ParseJsonUserActions (string json, System.Action<List<UserAction>> callback)
        {
            new System.Threading.Thread (()=>{
                List<UserAction> userActions = new List<UserAction> ();

                // The file is expected to hold a JSON array of objects. Entries that
                // DictionaryToUserAction rejects with null are skipped; a file that is empty,
                // truncated or no such array gives the notices read before the fault.
                try {
                    // A cast or parse failure lands in the catch below. The callback still runs,
                    // with whatever was collected before the failure.
                    IList arrays = (IList)Json.Deserialize (json);
                    foreach (IDictionary dict in arrays) {
                        UserAction userAction = UserAction.DictionaryToUserAction (dict);
                        if (userAction != null) {
                            userActions.Add (userAction);
                        }
                    }
                } catch (Exception e) {
                    Debug.LogException (e);
                }
                Cyvanix.AppSteroid.Util.Dispatcher.Invoke (() => callback(userActions));
            }).Start();
        }

        private static void Init()
        {
            // The path is built once. Later calls reuse it even if FAS.persistentDataPath changes.
            if (string.IsNullOrEmpty (UserActionFilePath)) {
                UserActionFilePath = Path.Combine (FAS.persistentDataPath, UserActionFileName);
            }
            // Runs on the calling thread every time a public method starts, before any worker
            // thread is created.
            Cyvanix.AppSteroid.Util.Dispatcher.Ready();
        }
    }
}
