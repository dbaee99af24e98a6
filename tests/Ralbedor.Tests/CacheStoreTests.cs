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
        public void OnlyTheExactTypeAndANewKeyAreTaken()
        {
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Add<Entry>(new SpecialEntry(), "1"));
            RalbedorCacheStore.Add(new Entry(), "2");
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Add(new Entry(), "2"));
        }

        [Fact]
        public void AMissingKeyGivesNullAndAMissingKeylessEntryThrows()
        {
            Assert.Null(RalbedorCacheStore.Get<SpecialEntry>("3"));
            Assert.Throws<ApplicationException>(() => RalbedorCacheStore.Get<SpecialEntry>());
        }
    }
}
