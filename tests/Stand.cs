using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// One form, one stage and one shared portal at a time: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaLin.Launcher.Tests
{
    // The stand-ins of stubs/ (built by stubs/setup) set up for one test: game folders, the update
    // server and the portal.
    static class Stand
    {
        public static readonly string Out = FindOut();
        static string portal;

        static string FindOut()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "out"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return Path.Combine(d, "stubs", "out");
        }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ralmenia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // A game folder holding the stand-in Conquer.exe.
        public static string Game()
        {
            string d = NewDir();
            File.Copy(Path.Combine(Out, "Conquer.exe"), Path.Combine(d, "Conquer.exe"));
            return d;
        }

        // An update server for root on a free loopback port; gives its address.
        public static string Serve(string root)
        {
            var l = PortalStub.Start(root, 0, null);
            return "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        }

        // Puts each file under root/files and lists it in root/manifest.json.
        public static void Publish(string root, Dictionary<string, string> files)
        {
            var entries = files.Select(f =>
            {
                string full = Path.Combine(root, "files", f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, f.Value);
                return "{\"path\": \"" + f.Key + "\", \"size\": " + Encoding.UTF8.GetByteCount(f.Value) + ", \"sha256\": \"" + Sha(f.Value) + "\"}";
            });
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"version\": \"1\", \"files\": [" + string.Join(", ", entries) + "]}");
        }

        public static string Sha(string text)
        {
            using (var sha = SHA256.Create()) return Updater.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // The portal's fixed address, served by one PortalStub on 127.0.0.1:443 from a folder the
        // tests write their answers into.
        public static void Answer(string path, string json)
        {
            if (portal == null)
            {
                string d = NewDir();
                PortalStub.Start(d, 443, Path.Combine(Out, "portal.pfx"));
                portal = d;
            }
            string full = Path.Combine(portal, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, json);
        }
    }
}
