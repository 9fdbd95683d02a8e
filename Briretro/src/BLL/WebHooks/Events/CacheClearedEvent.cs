/*
 * Web hook payload for a cache clear; it serializes as Name "CacheCleared" plus the cleared
 * pattern.
 */
namespace Briretro.BLL.WebHooks.Events
{
    public class CacheClearedEvent
    {
        public CacheClearedEvent(string pattern)
        {
            Pattern = pattern;
        }

        public string Name
        {
            get { return "CacheCleared"; }
        }

        public string Pattern { get; }
    }
}
