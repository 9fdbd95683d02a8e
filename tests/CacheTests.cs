/*
 * Exercises the cache manager from Services.Cache(): values read back by key in sync and async
 * form, listing keys by prefix, ExecuteCached memoizing a query under a key built from its parts,
 * and pattern removal with its effects on the underlying database and a webhook. A last class
 * checks HtmlTemplateComparer's case-blind equality.
 */
using System;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Xunit;

namespace Tests
{
    public class CacheTests
    {
        private readonly AzureCacheManager _cache = Services.Cache();

        [Fact]
        public async Task StoredValueReadsBackUntilRemoved()
        {
            _cache.AddOrUpdate("stored:a", "value", TimeSpan.FromMinutes(1));

            Assert.Equal("value", _cache.Get("stored:a").Value);
            Assert.Equal("value", (await _cache.GetAsync("stored:a")).Value);
            Assert.Contains("stored:a", _cache.GetAllKeys("stored:"));
            Assert.True(_cache.GetCacheCount() >= 1);
            _cache.Remove("stored:a");
            Assert.Null(_cache.Get("stored:a"));
        }

        [Fact]
        public void ExecuteCachedRunsTheQueryOnceUntilRemoved()
        {
            var runs = 0;
            // runs counts calls, so each result shows whether the query ran or the cached value
            // came back: 1, then 1 again from cache, then 2 once the entry is gone.
            Func<int> query = () => ++runs;

            Assert.Equal(1, _cache.ExecuteCached(query, CacheDuration.Long, CacheDuration.Medium, "executed", "a"));
            Assert.Equal(1, _cache.ExecuteCached(query, CacheDuration.Long, CacheDuration.Medium, "executed", "a"));
            // The parts "executed" and "a" are expected to form the key "executed, a".
            _cache.Remove("executed, a");
            Assert.Equal(2, _cache.ExecuteCached(query, CacheDuration.Long, CacheDuration.Medium, "executed", "a"));
        }

        [Fact]
        public void RemoveAllRemovesMatchingKeysKeepsOwnerAndTellsWebHooks()
        {
            _cache.AddOrUpdate("prefix:1", 1, TimeSpan.FromMinutes(1));
            _cache.AddOrUpdate("other:1", 1, TimeSpan.FromMinutes(1));

            _cache.RemoveAll("prefix*");
            // Repeating the call with nothing left to match must not fail.
            _cache.RemoveAll("prefix*");

            Assert.Null(_cache.Get("prefix:1"));
            Assert.NotNull(_cache.Get("other:1"));
            Assert.IsType<DateTime>(_cache.Get("MeldeviaTranslationsCache").Value);
            var database = AzureCacheManager.Connection.GetDatabase(AzureCacheManager.DatabaseId);
            Assert.Equal(Services.Values["AppUrl"], database.Get<string>("DatabaseIdOwner"));
            // TryTake waits up to ten seconds, as the webhook call may come after RemoveAll
            // returns.
            Assert.True(Services.WebHookCalls.TryTake(out var call, TimeSpan.FromSeconds(10)));
            Assert.Contains("\"Name\":\"CacheCleared\",\"Pattern\":\"prefix*\"", call);
        }
    }

    public class HtmlTemplateComparerTests
    {
        [Fact]
        public void ComparesNameAndPathIgnoringCase()
        {
            var comparer = new HtmlTemplateComparer();
            var template = new HtmlTemplate { Name = "News", Path = "/Templates/News.html" };
            var sameInOtherCase = new HtmlTemplate { Name = "NEWS", Path = "/templates/news.HTML" };

            Assert.True(comparer.Equals(template, sameInOtherCase));
            Assert.Equal(comparer.GetHashCode(template), comparer.GetHashCode(sameInOtherCase));
            // Same name with another path is unequal, so both fields count.
            Assert.False(comparer.Equals(template, new HtmlTemplate { Name = "News", Path = "/other.html" }));
        }
    }
}
