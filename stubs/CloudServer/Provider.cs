// Stand-in for the cloud services: the base of each provider's API in the replacement server.
namespace CloudServer
{
    // One cloud service: the hosts it answers and its routes. The server finds every subclass by itself
    // and runs one request at a time, so a provider needs no locking.
    public abstract class Provider
    {
        // Host names; "host/path" takes that one path of a host another provider answers.
        public abstract string[] Hosts { get; }
        public abstract void Handle(Request request, Response response);
    }
}
