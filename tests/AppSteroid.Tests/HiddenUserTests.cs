/*
 * Tests FASUser's hidden-user list, both in memory through HiddenUsers and on disk as
 * LoadHiddenUsers reads it back. Each test starts with a running FAS and an empty list. Writes to
 * the file happen on background threads, so every read-back first pauses before dropping the
 * in-memory list, which makes the result come from the file alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using Xunit;

namespace AppSteroid.Tests
{
    public class HiddenUserTests
    {
        public HiddenUserTests()
        {
            // StartFAS makes the FAS object only once, and ClearHiddenUsers empties the static
            // list left by earlier tests.
            Host.StartFAS();
            FASUser.ClearHiddenUsers();
        }

        static User Hidden(string id)
        {
            // Only the id matters to the hidden list, so the other fields are left empty.
            return new User(string.Empty, id, string.Empty, string.Empty);
        }

        /// <summary>The background threads write the file in no set order: this waits for them.</summary>
        static void WaitForTheFile()
        {
            Thread.Sleep(300);
        }

        /// <summary>What LoadHiddenUsers reads back after a restart, sorted.</summary>
        static IEnumerable<string> LoadAfterRestart()
        {
            WaitForTheFile();
            // With memory cleared, any id returned can only have come from the file.
            FASUser.HiddenUsers.Clear();
            // LoadHiddenUsers answers through a callback, so Host.Wait runs frames until it fires.
            return Host.Wait<List<User>>(FASUser.LoadHiddenUsers).Select(user => user.Id).OrderBy(id => id);
        }

        [Fact]
        public void HiddenUsers_AreAddedWithTheEventKeptRemovedAndCleared()
        {
            List<string> added = new List<string>();
            System.Action<User> handler = user => added.Add(user.Id);
            FASUser.OnHiddenUserAdded += handler;
            FASUser.AddHiddenUser(Hidden("7"));
            FASUser.AddHiddenUser(Hidden("8"));
            FASUser.AddHiddenUser(Hidden("9"));
            FASUser.OnHiddenUserAdded -= handler;
            Assert.Equal(new[] { "7", "8", "9" }, added);

            WaitForTheFile();
            FASUser.RemoveHiddenUser(Hidden("8"));
            // The in-memory list keeps insertion order and holds ids as strings.
            Assert.Equal(new[] { "7", "9" }, FASUser.HiddenUsers);
            Assert.Equal(new[] { "7", "9" }, LoadAfterRestart());
            // Loading fills memory again from the file, in no set order, so the ids are sorted.
            Assert.Equal(new[] { "7", "9" }, FASUser.HiddenUsers.OrderBy(id => id));

            FASUser.ClearHiddenUsers();
            Assert.Empty(FASUser.HiddenUsers);
            Assert.Empty(LoadAfterRestart());
        }

        [Fact]
        public void RemoveHiddenUser_KeepsIdsThatOnlyContainIt()
        {
            FASUser.AddHiddenUser(Hidden("12"));
            FASUser.AddHiddenUser(Hidden("123"));
            WaitForTheFile();
            // Removal must match whole ids: taking "12" out leaves "123" in the file.
            FASUser.RemoveHiddenUser(Hidden("12"));
            Assert.Equal(new[] { "123" }, LoadAfterRestart());
        }

        [Fact]
        public void AddHiddenUser_ForAnIdAlreadyHidden_ChangesNothing()
        {
            int raised = 0;
            System.Action<User> handler = user => raised++;
            FASUser.OnHiddenUserAdded += handler;
            FASUser.AddHiddenUser(Hidden("5"));
            // A second add of the same id must neither raise the event again nor store a
            // duplicate.
            FASUser.AddHiddenUser(Hidden("5"));
            FASUser.OnHiddenUserAdded -= handler;
            Assert.Equal(1, raised);
            Assert.Equal(new[] { "5" }, LoadAfterRestart());
        }
    }
}
