using System;
using System.Xml.Serialization;

namespace garviRa.SiteMap
{
	/// <summary>
	/// Represents a sitemap node for serialization
	/// </summary>
	[XmlRoot(ElementName = "url", Namespace = "http://www.sitemaps.org/schemas/sitemap/0.9")]
	public class SitemapNode
	{
		/// <summary>
		/// Gets or sets the location of the node
		/// </summary>
		[XmlElement(ElementName = "loc")]
		public string Location { get; set; }

		/// <summary>
		/// Gets or sets the last modified date
		/// </summary>
		[XmlIgnore]
		public DateTime LastModified { get; set; }

		/// <summary>
		/// Gets or sets the last modified date, property for serialization
		/// </summary>
		[XmlElement(ElementName = "lastmod")]
		public string LastModifiedString
		{
			get
			{
				// Only the date is written, without the time of day. The value comes from
				// LastModified.
				return LastModified.ToString("yyyy-MM-dd");
			}
			// XmlSerializer writes only public read-write properties, so this setter must exist.
			// Any value read back is discarded, and LastModified keeps its constructor value.
			set
			{
			}
		}

		/// <summary>
		/// Gets or sets the change frequency
		/// </summary>
		[XmlElement(ElementName = "changefreq")]
		public SitemapChangeFrequency ChangeFrequency { get; set; }

		/// <summary>
		/// Gets or sets the priority
		/// </summary>
		[XmlElement(ElementName = "priority")]
		public decimal Priority { get; set; }

		/// <summary>
		/// XmlSerializer needs this constructor. Defaults are the current time, monthly and
		/// priority 0.5.
		/// </summary>
		public SitemapNode()
		{
			this.Location = string.Empty;
			this.LastModified = DateTime.Now;
			this.ChangeFrequency = SitemapChangeFrequency.monthly;
			this.Priority = 0.5M;
		}

		/// <summary>
		/// Values are stored as given, without checks.
		/// </summary>
		public SitemapNode(string location, DateTime lastModified, SitemapChangeFrequency changeFrequency, decimal priority)
		{
			this.Location = location;
			this.LastModified = lastModified;
			this.ChangeFrequency = changeFrequency;
			this.Priority = priority;
		}
	}
}
