/*
 * Starts the launcher: picks the TLS versions, reads the command-line options, and either renders
 * a preview image and exits or removes a leftover executable from a self-update and opens
 * LauncherForm with the executable's folder, path, update URL and restart flag.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GardaLin.Launcher
{
    static class Program
    {
        public const string DefaultUpdateUrl = "https://ralmenia.example/client-update";

        [STAThread]
        static void Main(string[] args)
        {
            var proto = System.Net.SecurityProtocolType.Tls12;
            if (Environment.OSVersion.Version.Build >= 20348) proto |= System.Net.SecurityProtocolType.Tls13; // TLS 1.3, on Server 2022 and Windows 11
            System.Net.ServicePointManager.SecurityProtocol = proto;

            string url = DefaultUpdateUrl;
            bool restarted = false;
            for (int i = 0; i < args.Length; i++)
            {
                // "--update-url" consumes the following argument; as the last argument it has no
                // value and is ignored.
                if (args[i] == "--update-url" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--updated") restarted = true; // set by our own relaunch after a self-update
            }

            // For visual checks without a network or a game folder; never used by a running launcher.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                // The bound i + 1 < args.Length means "--preview-png" counts only when a file name
                // follows it.
                if (args[i] == "--preview-png") { Preview(args[i + 1]); return; }
            }

            string self = Application.ExecutablePath;
            // Updater renames the running executable to ".old" before relaunching, so the copy is
            // cleared at the next start.
            DeleteOldExe(self + ".old");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(Path.GetDirectoryName(self), self, url, restarted, args));
        }

        // CreateControl gives the stage a real handle for DrawToBitmap; it is never shown.
        static void Preview(string file)
        {
            Application.EnableVisualStyles();
            using (var stage = new LauncherStage
            {
                Width = 1200,
                Height = 1096,
            })
            {
                stage.StatusText = () => "Your game is up to date.";
                stage.Percent = () => 100;
                stage.PlayEnabled = () => true;
                stage.CreateControl();
                Thread.Sleep(1700);
                using (var bmp = new System.Drawing.Bitmap(stage.Width, stage.Height))
                {
                    stage.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, stage.Width, stage.Height));
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        static void DeleteOldExe(string old)
        {
            // Up to ten tries, 300 ms apart, about three seconds, since the file can still be
            // locked while the previous process exits; after that it is left for a later start.
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch (IOException) { Thread.Sleep(300); }
                catch (UnauthorizedAccessException) { Thread.Sleep(300); }
            }
        }
    }
}
