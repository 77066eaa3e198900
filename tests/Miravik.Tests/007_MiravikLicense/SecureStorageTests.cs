/*
 * Exercises the machine-wide SQLite credential store under CommonApplicationData. A record saved
 * under StorageKey.Rate must load back unchanged, and the file on disk must not start with the
 * plain SQLite header. A damaged file must be moved aside under a corrupt- name and rebuilt empty.
 * A second test checks that DataMigration leaves alone an old per-key file placed beside an
 * existing database. Both tests remove what they add in finally blocks, because the store outlives
 * the test run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Miravik.License;
using Xunit;

namespace Miravik.Tests.MiravikLicense
{
    /// <summary>
    /// The store is the machine's one credential database (%ProgramData%\Miravik\Storage, which
    /// Mono puts under /usr/share). Only a plain record under the Rate slot (which no code reads a record from) is written, never a
    /// token, user or authority.
    /// </summary>
    [Collection("MiravikLicense")]
    public class SecureStorageTests
    {
        private static readonly string StoreFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Miravik", "Storage");
        private static readonly string StorePath = Path.Combine(StoreFolder, "miravik.miravik");
        private static readonly Dictionary<string, string> Record = new Dictionary<string, string> { { "记录", "往返" } };

        [Fact]
        public void SecureStorage_RoundTripsRecords_AndRebuildsACorruptFile()
        {
            string error;
            Dictionary<string, string> back;
            Assert.True(SecureStorageSQLite.TrySave(StorageKey.Rate, Record, out error), error);
            Assert.True(SecureStorageSQLite.TryLoad(StorageKey.Rate, out back, out error), error);
            Assert.Equal("往返", back["记录"]);
            // The file is encrypted (SQLite3 Multiple Ciphers), and the record is DPAPI-protected.
            Assert.False(Encoding.ASCII.GetString(File.ReadAllBytes(StorePath).Take(15).ToArray()).StartsWith("SQLite format"));

            // Corrupt-* files that exist before the test are noted, so that only the one this run
            // creates is counted and deleted.
            string[] before = Directory.GetFiles(StoreFolder, "miravik.miravik.corrupt-*");
            byte[] bytes = File.ReadAllBytes(StorePath);
            // Every byte from offset 4096 on becomes (i * 7) mod 256 through the byte cast, while
            // the first 4096 bytes stay as they were; for example, byte 4097 becomes 4097 * 7 =
            // 28679, which is 7 mod 256.
            for (int i = 4096; i < bytes.Length; i++) bytes[i] = (byte)(i * 7);
            File.WriteAllBytes(StorePath, bytes);
            try
            {
                // The damaged file is confirmed by integrity_check, moved aside and rebuilt empty.
                Assert.True(SecureStorageSQLite.TryLoad(StorageKey.Rate, out back, out error), error);
                // The load after the rebuild succeeds but yields null, because the fresh store
                // holds no record.
                Assert.Null(back);
                string[] moved = Directory.GetFiles(StoreFolder, "miravik.miravik.corrupt-*").Except(before).ToArray();
                Assert.Single(moved);
                // The moved-aside file must equal the damaged bytes exactly, so it was moved and
                // not rewritten.
                Assert.Equal(bytes, File.ReadAllBytes(moved[0]));

                Assert.True(SecureStorageSQLite.TrySave(StorageKey.Rate, Record, out error), error);
                Assert.True(SecureStorageSQLite.TryLoad(StorageKey.Rate, out back, out error), error);
                Assert.Equal("往返", back["记录"]);
                // On the rebuilt store, LoadSession for Cost gives a session with UserId 0.
                Assert.Equal(0, SecureStorage.LoadSession(StorageKey.Cost).UserId);
            }
            finally
            {
                SecureStorageSQLite.Delete(StorageKey.Rate);
                foreach (string file in Directory.GetFiles(StoreFolder, "miravik.miravik.corrupt-*").Except(before))
                    File.Delete(file);
            }
        }

        [Fact]
        public void Migration_NeverImportsOldFilesIntoAnExistingStore()
        {
            // Calling LoadSession first makes the database exist before the old file is written,
            // so NeedsMigration must answer false and Migrate must leave the file in place.
            SecureStorage.LoadSession(StorageKey.Cost);
            string old = Path.Combine(StoreFolder, StorageKey.Cost.GetFileName());
            File.WriteAllText(old, "old file store");
            try
            {
                Assert.True(SecureStorageSQLite.DatabaseExists());
                Assert.False(DataMigration.NeedsMigration());
                DataMigration.Migrate();
                Assert.True(File.Exists(old));
            }
            finally
            {
                File.Delete(old);
            }
        }
    }
}
