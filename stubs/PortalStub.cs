// Stand-in for the game's web portal and for the update server: answers GET requests on
// 127.0.0.1:PORT from the files under ROOT, over HTTPS when a PFX is given. A query ?name=value
// picks the file ROOT/<path>/<value>. Usage: mono PortalStub.exe ROOT PORT [PFX]. The tests
// compile this file too and call Start on their own folders.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

static class PortalStub
{
    static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : null);
        Thread.Sleep(Timeout.Infinite);
    }

    public static TcpListener Start(string root, int port, string pfx)
    {
        X509Certificate2 cert = pfx != null ? new X509Certificate2(pfx, "") : null;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var accept = new Thread(() =>
        {
            for (;;)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // the listener was stopped
                new Thread(() => Serve(c, root, cert)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true };
        accept.Start();
        return listener;
    }

    static void Serve(TcpClient client, string root, X509Certificate2 cert)
    {
        using (client)
        {
            try
            {
                Stream s = client.GetStream();
                if (cert != null)
                {
                    var ssl = new SslStream(s);
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    s = ssl;
                }
                string request = ReadLine(s);
                while (ReadLine(s).Length > 0) { }   // the headers are not needed
                Console.WriteLine(request);
                string[] parts = request.Split(' ');
                byte[] body = parts.Length > 1 && parts[0] == "GET" ? Find(root, parts[1]) : null;
                string head = (body != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                              "\r\nContent-Length: " + (body != null ? body.Length : 0) + "\r\nConnection: close\r\n\r\n";
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                if (body != null) s.Write(body, 0, body.Length);
                s.Flush();
                s.Close();
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    // The file's bytes, or null when there is no such file under root.
    static byte[] Find(string root, string target)
    {
        int q = target.IndexOf('?');
        string path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q)).Trim('/');
        if (q >= 0)
        {
            int eq = target.IndexOf('=', q);
            path += "/" + Uri.UnescapeDataString(target.Substring(eq < 0 ? q + 1 : eq + 1));
        }
        foreach (string seg in path.Split('/'))
            if (seg == "..") return null;
        string file = Path.Combine(root, path);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n')
            if (b != '\r') sb.Append((char)b);
        return sb.ToString();
    }
}
