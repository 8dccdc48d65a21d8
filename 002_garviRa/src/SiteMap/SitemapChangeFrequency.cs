using System;

namespace garviRa.SiteMap
{
    /// <summary>
    /// Enum SitemapChangeFrequency
    /// </summary>
    public enum SitemapChangeFrequency { monthly = 1, daily = 2 }
}
