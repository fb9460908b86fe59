/*
 * Tests OperationHistory and AccountSessionStore. CellOp is an IUndoableOperation over a
 * one-element string array: creating it applies the new value, and Undo or Redo throw
 * DratetraException without changing anything if the cell no longer holds the value they expect.
 * The history test uses this to show that a refused step keeps its entry and that a new record
 * clears redo. The session test saves, loads and clears the login file under a TempHome and checks
 * how IsExpired reads ISO and Unix-seconds expiry strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.SelneZoUi
{
    [Collection("SelneZoUi")]
    public sealed class HistoryAndSessionTests
    {
        /// <summary>An operation over one shared cell; it refuses (like the snapshot operations) when the cell was edited by hand.</summary>
        private sealed class CellOp : IUndoableOperation
        {
            /// <summary>
            /// A one-element array, so every op built on it shares the same cell.
            /// </summary>
            private readonly string[] _cell;
            private readonly string _before, _after;
            /// <summary>
            /// The current value is captured as before, then overwritten, so ops must be created in
            /// the order they are recorded.
            /// </summary>
            public CellOp(string[] cell, string after) { _cell = cell; _before = cell[0]; _after = after; cell[0] = after; }
            public string Description => "写入 " + _after;
            public void Undo() { Check(_after); _cell[0] = _before; }
            public void Redo() { Check(_before); _cell[0] = _after; }
            private void Check(string expected)
            {
                if (_cell[0] != expected) throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
            }
        }

        [Fact]
        public void UndoRedo_WalkTheHistory_AndARefusedStepKeepsItsEntry()
        {
            var cell = new[] { "" };
            var history = new OperationHistory();
            // An empty history returns null rather than throwing.
            Assert.Null(history.Undo());
            history.Record(new CellOp(cell, "a"));
            history.Record(new CellOp(cell, "b"));

            // Undo takes the most recent entry and puts back the value it replaced.
            Assert.Equal("写入 b", history.Undo().Description);
            Assert.Equal("a", cell[0]);
            Assert.Equal("写入 b", history.Redo().Description);
            Assert.Equal("b", cell[0]);

            // A hand edit makes the undo refuse; the entry stays and works once the cell is back.
            cell[0] = "hand";
            Assert.Throws<DratetraException>(() => history.Undo());
            // The refused undo left the hand edit in place.
            Assert.Equal("hand", cell[0]);
            Assert.True(history.CanUndo);
            cell[0] = "b";
            history.Undo();
            // Two undos walk back past b and a to the starting empty string.
            history.Undo();
            Assert.Equal("", cell[0]);
            Assert.False(history.CanUndo);

            // A refused redo keeps its entry too; a new record drops the redo stack.
            cell[0] = "hand";
            Assert.Throws<DratetraException>(() => history.Redo());
            Assert.True(history.CanRedo);
            cell[0] = "";
            // A new record clears the redo stack, so the refused redo entry is gone.
            history.Record(new CellOp(cell, "c"));
            Assert.False(history.CanRedo);
            Assert.Null(history.Redo());
        }

        [Fact]
        public void SessionStore_PersistsTheLogin_AndReadsExpiry()
        {
            using (var home = new TempHome())
            {
                Assert.Null(AccountSessionStore.Load());
                // A quote in the token and a non-ASCII name check that saving and loading keep
                // both.
                AccountSessionStore.Save(new AccountSession { Token = "tok\"1", Email = "a@b.c", DisplayName = "张三", ExpiresAt = DateTime.UtcNow.AddHours(1).ToString("o") });
                AccountSession s = AccountSessionStore.Load();
                Assert.Equal("tok\"1", s.Token);
                Assert.Equal("张三", s.DisplayName);
                Assert.True(s.HasToken);
                Assert.False(s.IsExpired);

                // An ISO timestamp in the past is expired.
                Assert.True(new AccountSession { Token = "t", ExpiresAt = "2001-01-01T00:00:00Z" }.IsExpired);
                // Unix seconds from five seconds ago are read as expired too.
                Assert.True(new AccountSession { Token = "t", ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-5).ToUnixTimeSeconds().ToString() }.IsExpired);
                // An empty expiry never expires.
                Assert.False(new AccountSession { Token = "t", ExpiresAt = "" }.IsExpired);

                // A stored file without a token is no session.
                File.WriteAllText(AccountSessionStore.DefaultPath(), "{\"token\":\"\",\"email\":\"a@b.c\"}");
                // A file whose token is empty loads as no session.
                Assert.Null(AccountSessionStore.Load());
                AccountSessionStore.Save(s);
                // Clear removes the saved session, so the next Load finds nothing.
                AccountSessionStore.Clear();
                Assert.Null(AccountSessionStore.Load());
            }
        }
    }
}
