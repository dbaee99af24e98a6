/*
 * Checks RalbedorCacheStore, a static store whose entries are found by type and an optional key.
 * The store is static, so entries outlive each test; the two tests use different types and keys so
 * that neither depends on the other.
 */
using System;
using Ralbedor.Services;
using Xunit;

namespace Ralbedor.Tests
{
    public class CacheStoreTests
    {
        private class Entry
        {
        }

        private class SpecialEntry : Entry
        {
        }

        [Fact]
        public void StoredEntriesAreGivenBackAndOnlyTheExactTypeAndANewKeyAreTaken()
        {
            Entry keyed = new Entry(), keyless = new Entry();
            // A subclass instance is refused even though it is an Entry: the type must match
            // exactly.
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Add<Entry>(new SpecialEntry(), "1"));
            RalbedorCacheStore.Add(keyed, "2");
            RalbedorCacheStore.Add(keyless);
            // An Add under key "2", which is already taken, throws rather than replacing the
            // stored entry.
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Add(new Entry(), "2"));

            Assert.Same(keyed, RalbedorCacheStore.Get<Entry>("2"));
            Assert.Same(keyless, RalbedorCacheStore.Get<Entry>());
        }

        [Fact]
        public void AMissingKeyGivesNullAndAMissingKeylessEntryThrows()
        {
            Assert.Null(RalbedorCacheStore.Get<SpecialEntry>("3"));
            // No keyless SpecialEntry is ever stored, because the Add in the other test throws.
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Get<SpecialEntry>());
        }
    }
}
