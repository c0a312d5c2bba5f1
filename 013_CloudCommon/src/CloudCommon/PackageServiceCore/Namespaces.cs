// Namespaces that the ZenlaRo files import and that hold nothing of their own.
namespace AuthenticationService { }
namespace CloudStorageCommonCrossPlatform { }
