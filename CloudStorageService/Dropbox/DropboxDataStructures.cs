/*
 * Plain data-contract classes that a DataContract serializer fills from Dropbox response
 * documents. Each field is bound by its DataMember Name, so the wire names (snake_case, ".tag")
 * can differ from the C# names. Nested members give a path through the data, such as
 * SearchFolder.matches[i].matchData.metadata to reach a File. Members missing from a response stay
 * at their default values: null for references, 0 for longs, false for bools.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.Dropbox
{
	/// <summary>
	/// Filled only as the nested value of AccountInfo.name.
	/// </summary>
	[DataContract]
	class Name
	{
		[DataMember (Name = "given_name")]
		public string givenName;

		[DataMember (Name = "surname")]
		public string surname;

		[DataMember (Name = "familiar_name")]
		public string familiarName;

		[DataMember (Name = "display_name")]
		public string displayName;
	}

	[DataContract]
	class AccountInfo
	{
		[DataMember (Name = "referral_link")]
		public System.Uri referralLink;

		[DataMember (Name = "name")]
		public Name name;

		[DataMember (Name = "email")]
		public string email;

		[DataMember (Name = "account_id")]
		public string accountId;

		[DataMember (Name = "country")]
		public string country;
	}

	[DataContract]
	class SpaceAllocation
	{
		/// <summary>
		/// The DataMember Name keeps the leading dot of the wire key, which a C# identifier could
		/// not hold.
		/// </summary>
		[DataMember (Name = ".tag")]
		public string tag;

		[DataMember (Name = "used")]
		public long used;

		[DataMember (Name = "allocated")]
		public long allocated;
	}

	[DataContract]
	class SpaceUsage
	{
		[DataMember (Name = "used")]
		public long used;

		[DataMember (Name = "allocation")]
		public SpaceAllocation allocation;
	}

	/// <summary>
	/// The same shape is reused for folder entries, search hits and MetaData.file. A field absent
	/// from one kind of entry stays null or 0, so a size of 0 does not by itself show that the size
	/// was sent.
	/// </summary>
	[DataContract]
	class File
	{
		[DataMember (Name = ".tag")]
		public string tag;

		[DataMember (Name = "name")]
		public string name;

		[DataMember (Name = "id")]
		public string id;

		[DataMember (Name = "size")]
		public long size;

		[DataMember (Name = "rev")]
		public string rev;

		[DataMember (Name = "client_modified")]
		public string clientModified;

		[DataMember (Name = "server_modified")]
		public string serverModified;

		[DataMember (Name = "path_display")]
		public string pathDisplay;

		[DataMember (Name = "media_info")]
		public MediaInfo mediaInfo;
	}

	[DataContract]
	class MediaInfo
	{
		[DataMember (Name = ".tag")]
		public string tag;

		[DataMember (Name = "metadata")]
		public Metadata metadata;
	}

	[DataContract]
	class Metadata
	{
		[DataMember (Name = ".tag")]
		public string tag;

		[DataMember (Name = "dimensions")]
		public Dimensions dimensions;

		[DataMember (Name = "time_taken")]
		public string timeTaken;
	}

	[DataContract]
	class Dimensions
	{
		[DataMember (Name = "height")]
		public string height;

		[DataMember (Name = "width")]
		public string width;
	}

	[DataContract]
	class ListFolder
	{
		[DataMember (Name = "entries")]
		public File[] entries;

		[DataMember (Name = "cursor")]
		public string cursor;

		/// <summary>
		/// This binds to the same wire key as SearchFolder.has_more, though the C# field names
		/// differ.
		/// </summary>
		[DataMember (Name = "has_more")]
		public bool hasMore;
	}

	[DataContract]
	class MatchData
	{
		[DataMember (Name = ".tag")]
		public string tag;

		[DataMember (Name = "metadata")]
		public File metadata;
	}

	[DataContract]
	class Match
	{
		/// <summary>
		/// The field is named matchData, but it binds to the wire key "metadata". Its own metadata
		/// member then holds the File.
		/// </summary>
		[DataMember (Name = "metadata")]
		public MatchData matchData;
	}

	[DataContract]
	class SearchFolder
	{
		[DataMember (Name = "matches")]
		public Match[] matches;

		[DataMember (Name = "has_more")]
		public bool has_more;

		[DataMember (Name = "cursor")]
		public string cursor;
	}

	[DataContract]
	class ChunkedUploadInfo
	{
		[DataMember (Name = "session_id")]
		public string sessionId;

		[DataMember (Name = "offset")]
		public long offset;
	}

	[DataContract]
	class FileError
	{
		[DataMember (Name = "error_summary")]
		public string error;
	}

	/// <summary>
	/// This type differs from Metadata only in letter case. C# treats the two as separate types
	/// with unrelated members.
	/// </summary>
	[DataContract]
	class MetaData
	{
		[DataMember (Name = "metadata")]
		public File file;
	}

	[DataContract]
	class Link
	{
		[DataMember (Name = "url")]
		public System.Uri url;
	}

	[DataContract]
	class LinkList
	{
		[DataMember (Name = "links")]
		public Link[] links;
	}
}
