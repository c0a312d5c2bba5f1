// Namespaces that the provider files import; they hold nothing of their own.
namespace CloudStorageService.Util { }
namespace CloudStorageService.Utility { }
namespace CloudStorageService.Misc { }
namespace CloudStorageService.CustomStream { }
namespace CloudStorageService.HttpHelper.HTTPForm { }
namespace CloudStorageService.HttpHelper.Ranges { }
namespace AuthenticationService { }
namespace CloudStorageCommonCrossPlatform { }
