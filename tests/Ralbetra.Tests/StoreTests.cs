/*
 * Tests SqliteStore: key values with defaults and overwrites, reading history order and in-place
 * updates, and one-time removal of legacy tables.
 */
using System.Linq;
using System.Threading;
using RalbeTra.Storage;
using Xunit;

namespace Ralbetra.Tests
{
    public class StoreTests
    {
        [Fact]
        public void KeysOverwriteAndHistoryIsNewestFirstAndUpdatedInPlace()
        {
            using (var dir = new TempDir())
            {
                var db = new SqliteStore(dir.File("db5.data"));
                db.EnsureSchema();
                // A missing key yields the given default.
                Assert.Equal("d", db.GetKey("Ixtara.UI", "Mod", "d"));
                db.SetKey("Ixtara.UI", "Mod", "1");
                db.SetKey("Ixtara.UI", "Mod", "0");
                Assert.Equal("0", db.GetKey("Ixtara.UI", "Mod", "d"));

                db.UpdateTxtHistory("/books/a.txt", 10);
                Thread.Sleep(1100); // ViewTime has whole seconds
                db.UpdateTxtHistory("/books/b.txt", 20);
                Thread.Sleep(1100);
                db.UpdateTxtHistory("/books/a.txt", 30);
                var history = db.GetTxtHistory(10);
                Assert.Equal(new[] { "/books/a.txt", "/books/b.txt" }, history.Select(h => h.FilePath));
                Assert.Equal(30, history[0].Line);
            }
        }

        [Fact]
        public void LegacyTablesAreDroppedOnce()
        {
            using (var dir = new TempDir())
            {
                var db = new SqliteStore(dir.File("db5.data"));
                using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + dir.File("db5.data")))
                {
                    c.Open();
                    // The legacy table is made through a separate connection before EnsureSchema,
                    // so EnsureSchema meets it already present.
                    new System.Data.SQLite.SQLiteCommand("CREATE TABLE t_KeyValue(x)", c).ExecuteNonQuery();
                }
                db.EnsureSchema();
                Assert.Equal(new[] { "t_KeyValue" }, db.DropLegacyTables());
                // The second call finds nothing, so the drop happens once.
                Assert.Empty(db.DropLegacyTables());
                // Key storage still works after the drop.
                db.SetKey("s", "k", "v");
                Assert.Equal("v", db.GetKey("s", "k", null));
            }
        }
    }
}
