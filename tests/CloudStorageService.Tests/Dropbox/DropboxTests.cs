using System;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using Xunit;
using DropboxFactory = CloudStorageService.Dropbox.ServiceFactory;

public class DropboxTests
{
    static readonly DropboxServer Server = CloudServerHost.Provider<DropboxServer>();

    [Fact]
    public async Task SignsInThroughTheBrowserAndOut()
    {
        var handler = new TestAuthHandler();
        var service = DropboxFactory.Create(handler, "en", "enu");
        await service.Login().Within();
        Assert.Equal(1, handler.WebAuthenticateCount);
        Assert.NotNull(handler.RefreshToken);
        var info = await service.GetAccountInfo().Within();
        Assert.Equal(Server.DisplayName, info.userName);
    }
}
