/*
 * Holds four internal strings for an item, left null by the empty constructor, and lists email
 * actions, whose default value is None.
 */
namespace Belmetra.Client
{
	public class Item
	{
		internal string name { get; set; }
		internal string id { get; set; }
		internal string type { get; set; }
		internal string url { get; set; }

		/// <summary>
		/// Arguments come id first, then name, unlike the property order.
		/// </summary>
		public Item(string id, string name, string type, string url)
		{
			this.name = name;
			this.id = id;
			this.type = type;
			this.url = url;
		}

		public Item()
		{
		}
	}

	 public enum EmailAction
    {
       None,
       Reply,
       Forward,
       ReplyAll,
       Delete
    }
}
