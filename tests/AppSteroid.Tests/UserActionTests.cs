/*
 * Tests the user-action store in FASUserAction: adding, fetching by id or by type with paging,
 * deleting by id, by type or all, and UserAction's conversion to and from a dictionary. Host.Wait
 * turns each callback API into a return value. Add gives every action a predictable id such as
 * "SharedApp-1" and a CreatedAt that many minutes in the past, so tests can check ordering.
 * Restart empties the static in-memory list by reflection, so later checks see what the store kept
 * rather than objects still held in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using Cyvanix.AppSteroid.Util;
using Xunit;

namespace AppSteroid.Tests
{
    public class UserActionTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so every test starts FAS and empties the
        /// store first; a non-null error here fails the test at setup.
        /// </summary>
        public UserActionTests()
        {
            Host.StartFAS();
            Assert.Null(Host.Wait<Error>(FASUserAction.DeleteAllUserActions));
        }

        static UserAction Add(FASUserAction.Type type, int minutesAgo)
        {
            // Add(SharedApp, 1) yields id "SharedApp-1" created one minute ago, so a larger
            // minutesAgo means an older action.
            UserAction action = new UserAction { type = type, Id = type + "-" + minutesAgo, CreatedAt = DateTime.Now.AddMinutes(-minutesAgo) };
            Assert.Null(Host.Wait<Error>(done => FASUserAction.AddUserAction(action, done)));
            return action;
        }

        /// <summary>Drops the notices held in memory, as a new start of the game would.</summary>
        static void Restart()
        {
            // UserActions is static and non-public, so SetValue takes null as its target.
            typeof(FASUserAction).GetField("UserActions", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        static IEnumerable<string> FetchAllIds()
        {
            // Only the list in Item1 is kept, in the order the store returns it; meta and error
            // are dropped.
            return Host.Wait<IList<UserAction>, ListMeta, Error>(FASUserAction.FetchAllUserActions).Item1.Select(action => action.Id);
        }

        [Fact]
        public void Notices_AreAddedWithACallbackFetchedAndReadBackAfterARestart()
        {
            UserAction shared = Add(FASUserAction.Type.SharedApp, 1);
            shared.ChosenComponentForSharing = "button";
            Add(FASUserAction.Type.TappedAds, 2);
            Assert.Null(Host.Wait<Error>(done => FASUserAction.AddUserAction(shared, done)));
            Restart();

            (UserAction fetched, Error error) = Host.Wait<UserAction, Error>(done => FASUserAction.FetchUserAction("SharedApp-1", done));
            Assert.Null(error);
            // CreatedAt must compare equal after the reload.
            Assert.Equal((FASUserAction.Type.SharedApp, shared.CreatedAt, "button"), (fetched.type, fetched.CreatedAt, fetched.ChosenComponentForSharing));
            // An unknown id answers with a null action.
            Assert.Null(Host.Wait<UserAction, Error>(done => FASUserAction.FetchUserAction("missing", done)).Item1);
            // Default order is oldest first: TappedAds-2 was created before SharedApp-1.
            Assert.Equal(new[] { "TappedAds-2", "SharedApp-1" }, FetchAllIds());

            Restart();
            // The store file is overwritten with cut-off JSON; the fetch must still answer an
            // empty, non-null list, since Select would throw on null.
            File.WriteAllText((string)typeof(FASUserAction).GetField("UserActionFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), "[{\"id\":");
            Assert.Empty(FetchAllIds());
        }

        [Fact]
        public void FetchUserActions_NarrowsByTypeOrdersAndPages()
        {
            // 26 actions, one more than the page size of 25, created 0 to 25 minutes ago.
            for (int i = 0; i < 26; i++) Add(FASUserAction.Type.SharedVideo, i);
            Add(FASUserAction.Type.TappedAds, 100);

            (IList<UserAction> page, ListMeta meta, Error error) = Host.Wait<IList<UserAction>, ListMeta, Error>(done => FASUserAction.FetchUserActions(FASUserAction.Type.SharedVideo, done));
            Assert.Equal((25, "SharedVideo-25"), (page.Count, page[0].Id));
            // 26 items at 25 per page give 2 pages, so page 1 points to next page 2.
            Assert.Equal((26u, 25u, 2u, 1u, (uint?)2), (meta.TotalCount, meta.PerPage, meta.TotalPages, meta.CurrentPage, meta.NextPage));

            (page, meta, error) = Host.Wait<IList<UserAction>, ListMeta, Error>(done => FASUserAction.FetchUserActions(FASUserAction.Type.SharedVideo, 2, false, done));
            // With false the order flips to newest first, so page 2 holds only the oldest item,
            // SharedVideo-25, and has no next page.
            Assert.Equal(("SharedVideo-25", (uint?)null), (Assert.Single(page).Id, meta.NextPage));

            (page, meta, error) = Host.Wait<IList<UserAction>, ListMeta, Error>(done => FASUserAction.FetchAllUserActions(1, true, done));
            // Without a type filter all 27 items count; with true the oldest, TappedAds-100, comes
            // first.
            Assert.Equal((25, 27u, "TappedAds-100"), (page.Count, meta.TotalCount, page[0].Id));
        }

        [Fact]
        public void Notices_AreDeletedByIdByTypeAndAll()
        {
            Add(FASUserAction.Type.SharedApp, 1);
            Add(FASUserAction.Type.SharedEvent, 2);
            Add(FASUserAction.Type.SharedEvent, 3);
            Add(FASUserAction.Type.TappedAds, 4);
            // Restarts around the deletes check that removals are stored, not just made in memory.
            Restart();
            Assert.Null(Host.Wait<Error>(done => FASUserAction.DeleteUserAction("SharedApp-1", done)));
            Assert.Null(Host.Wait<Error>(done => FASUserAction.DeleteUserActions(FASUserAction.Type.SharedEvent, done)));
            Restart();
            Assert.Equal(new[] { "TappedAds-4" }, FetchAllIds());
            Assert.Null(Host.Wait<Error>(FASUserAction.DeleteAllUserActions));
            Assert.Empty(FetchAllIds());
        }

        [Fact]
        public void DeleteUserActions_OfTypeNone_RemovesEveryNotice()
        {
            Add(FASUserAction.Type.SharedApp, 1);
            Add(FASUserAction.Type.TappedAds, 2);
            // Type.None acts as no filter, so every notice is removed.
            Assert.Null(Host.Wait<Error>(done => FASUserAction.DeleteUserActions(FASUserAction.Type.None, done)));
            Restart();
            Assert.Empty(FetchAllIds());
        }

        [Fact]
        public void UserAction_IsCreatedAndRoundTripsThroughItsDictionary()
        {
            UserAction created = Host.Wait<UserAction>(done => UserAction.Create(FASUserAction.Type.WatchedAdVideo, done));
            // The generated id has the same length as a Cipher.GetHashString result, and two
            // creations give different ids.
            Assert.Equal(Cipher.GetHashString("x").Length, created.Id.Length);
            Assert.NotEqual(Host.Wait<UserAction>(done => UserAction.Create(FASUserAction.Type.WatchedAdVideo, done)).Id, created.Id);
            Assert.Equal(string.Empty, created.ChosenComponentForSharing);
            created.ChosenComponentForSharing = "banner";
            // A null set here comes back as an empty string after the round trip.
            created.ChosenComponentForSharing = null;

            UserAction copy = UserAction.DictionaryToUserAction(created.ToDicionary());
            Assert.Equal((created.Id, FASUserAction.Type.WatchedAdVideo, created.CreatedAt, string.Empty), (copy.Id, copy.type, copy.CreatedAt, copy.ChosenComponentForSharing));
        }

        [Fact]
        public void UserAction_SavedUnderOneCulture_IsReadUnderAnother()
        {
            // The current culture is global, so it is saved and restored in finally to keep other
            // tests unaffected.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Milliseconds are included, so the saved form must keep sub-second precision.
            UserAction action = new UserAction { Id = "a", CreatedAt = new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Local) };
            try
            {
                // ar-SA's default calendar is not Gregorian. Writing under it and reading under
                // en-US passes only if the dictionary format does not depend on the current
                // culture.
                CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
                Dictionary<string, object> saved = action.ToDicionary();
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                Assert.Equal(action.CreatedAt, UserAction.DictionaryToUserAction(saved).CreatedAt);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
