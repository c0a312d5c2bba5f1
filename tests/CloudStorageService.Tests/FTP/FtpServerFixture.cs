/*
 * Starts a vsftpd server for the test class that shares this fixture and stops it again in
 * Dispose. The constructor makes the folder and hands it to the account, then writes a config file
 * for a free port and launches the server in the foreground. It then waits until the port accepts
 * connections. Site and Root tell tests where to connect and where the uploaded files sit on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A real vsftpd on 127.0.0.1, chrooted into a fresh folder for the run; the account comes from .ci/run.
public class FtpServerFixture : IDisposable
{
    public const string User = "cloudftp", Password = "cloudftp-pass";
    readonly Process _process;

    public FtpServerFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // Gives the account ownership of the folder, so the chrooted user can create entries in
        // its root.
        Run("chown", User + " " + Root);
        var port = FreePort();
        var config = Path.Combine(Path.GetTempPath(), Path.GetFileName(Root) + ".conf");
        File.WriteAllText(config, string.Join("\n",
            "listen=YES", "listen_address=127.0.0.1", "listen_port=" + port, "anonymous_enable=NO", "local_enable=YES",
            "write_enable=YES", "chroot_local_user=YES", "allow_writeable_chroot=YES", "local_root=" + Root,
            "pasv_enable=YES", "pasv_address=127.0.0.1", "seccomp_sandbox=NO", "background=NO", "check_shell=NO",
            "pam_service_name=vsftpd", "secure_chroot_dir=/var/run/vsftpd/empty", "") );
        _process = Process.Start(new ProcessStartInfo("vsftpd", config) { UseShellExecute = false });
        Site = "ftp://127.0.0.1:" + port;
        // Up to 50 tries 100 ms apart, about five seconds. The constructor returns on the first
        // connection that succeeds, and after the last try it returns anyway.
        for (int i = 0; i < 50; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public string Site { get; }
    public string Root { get; }

    static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back before the listener is
        // released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            p.WaitForExit();
    }

    public void Dispose()
    {
        _process.Kill();
    }
}
