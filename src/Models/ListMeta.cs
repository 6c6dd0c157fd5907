using System;
using System.Collections;

namespace Cyvanix.AppSteroid.Models {
	/// <summary>
	/// Model Class: where a page stands in a list.
	/// </summary>
	public class ListMeta {
		public uint TotalCount;
		public uint PerPage;
		public uint TotalPages;
		public uint CurrentPage;
		/// <summary>Null on the last page.</summary>
		public uint? NextPage;

		public static ListMeta ParseListMetaDictionary (IDictionary dict) {
			ListMeta meta = new ListMeta ();
			meta.TotalCount = Convert.ToUInt32 (dict ["total_count"]);
			meta.PerPage = Convert.ToUInt32 (dict ["per_page"]);
			meta.TotalPages = Convert.ToUInt32 (dict ["total_pages"]);
			meta.CurrentPage = Convert.ToUInt32 (dict ["current_page"]);
			meta.NextPage = dict ["next_page"] == null ? null : (uint?)Convert.ToUInt32 (dict ["next_page"]);
			return meta;
		}
	}
}
