/*
 * Data contracts for JSON replies. User maps the account fields sub, email, name and locale. About
 * carries the storage quota, import limits keyed by type name, and the largest upload size. Quota
 * values are longs, and GetQuota treats a limit of zero or less as unlimited.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace CloudStorageService.GoogleDrive
{
	//接收網頁傳來的字串
	[DataContract]
	internal struct User
	{
		[DataMember(Name = "sub")]
		public string sub;
		[DataMember(Name = "email")]
		public string email;
		[DataMember(Name = "name")]
		public string name;
		[DataMember(Name = "locale")]
		public string locale;     
	}

	[DataContract]
	internal struct StorageQuota
	{
		[DataMember(Name = "limit")]
		public long limit;
		[DataMember(Name = "usage")]
		public long usage;
		[DataMember(Name = "usageInDrive")]
		public long usageInDrive;
		[DataMember(Name = "usageInDriveTrash")]
		public long usageInDriveTrash;
	}

	[DataContract]
	internal struct About
	{
		[DataMember(Name = "storageQuota")]
		public StorageQuota storageQuota;
		[DataMember(Name = "maxImportSizes")]
		public Dictionary<string, long> maxImportSizes;
		[DataMember(Name = "maxUploadSize")]
		public long maxUploadSize;
	}
}
