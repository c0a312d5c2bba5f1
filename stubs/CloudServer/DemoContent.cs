// Stands in for what a user already has at each cloud service, for the example host (PickerHost) run against the
// replacement server started by hand: an account where a service signs in with typed fields, and a few files.
using System;
using System.Text;

namespace CloudServer
{
    static class DemoContent
    {
        const string User = "demo", Email = "demo@example.com", Password = "demo-pass";

        public static void Seed(Server server)
        {
            Fill(server.Get<DropboxServer>().Tree);
            Fill(server.Get<BoxServer>().Tree);
            var drive = server.Get<GoogleDriveProvider>();
            Fill((parent, name, content) => drive.Add(parent, name, content == null ? GoogleDriveProvider.FolderType : "application/octet-stream", content), drive.Tree.Root);
            Fill(server.Get<OneDriveServer>().Drive);
            var sugarSync = server.Get<SugarSyncServer>();
            Fill(sugarSync.Tree, sugarSync.MagicBriefcase);
            Fill(server.Get<CloudMeServer>().AddUser(User, Password).Tree);
            Fill(server.Get<MediaFireServer>().AddAccount(Email, Password).Tree);
            var zenlaRo = server.Get<ZenlaRoServer>().AddAccount(Email, Password).Tree;
            zenlaRo.Add(zenlaRo.Root, "readme.txt", false, Encoding.UTF8.GetBytes("Picked from the cloud.\n")).Extra["cloud"] = "dropbox";
            Console.WriteLine("Demo files in every service; CloudMe: " + User + " / " + Password + "; MediaFire, ZenlaRo: " + Email + " / " + Password
                + "; SugarSync: " + sugarSync.Username + " / " + sugarSync.Password);
        }

        static void Fill(FileTree tree, Node parent = null)
        {
            Fill((folder, name, content) => tree.Add(folder, name, content == null, content), parent ?? tree.Root);
        }

        // add(parent, name, content) adds a file, or a folder when content is null.
        static void Fill(Func<Node, string, byte[], Node> add, Node parent)
        {
            add(parent, "readme.txt", Encoding.UTF8.GetBytes("Picked from the cloud.\n"));
            var photos = add(parent, "Photos", null);
            add(photos, "beach.jpg", new byte[2048]);
            add(add(photos, "2024", null), "hike.jpg", new byte[4096]);
        }
    }
}
