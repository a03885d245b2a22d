using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using updaterTalnerenNTLM;
using updaterTalnerenNTLM.NTLM;
using Xunit;

namespace brisaRex.Tests
{
    public class NtlmTests
    {
        [Fact]
        public void Message3_MatchesPublishedNtlmV1Example()
        {
            // Type 2: target "DOMAIN" in Unicode at 0x38, flags NEGOTIATE_UNICODE | NEGOTIATE_OEM |
            // NEGOTIATE_NTLM (Unicode wins over OEM), challenge 0123456789abcdef.
            byte[] target = Encoding.Unicode.GetBytes("DOMAIN");
            var type2 = new MemoryStream();
            var writer = new BinaryWriter(type2);
            writer.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            writer.Write(2);
            writer.Write((short)target.Length);
            writer.Write((short)target.Length);
            writer.Write(0x38);
            writer.Write(0x00000203);
            writer.Write(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef });
            writer.Write(new byte[24]);
            writer.Write(target);
            var message2 = new Message2("NTLM " + Convert.ToBase64String(type2.ToArray()));
            Assert.Equal("DOMAIN", message2.Target);

            byte[] msg = Convert.FromBase64String(new Message3(message2, "user", "SecREt01").GetString());

            Func<int, byte[]> content = descriptor => msg
                .Skip(BitConverter.ToInt32(msg, descriptor + 4))
                .Take(BitConverter.ToInt16(msg, descriptor)).ToArray();
            Func<byte[], string> hex = bytes => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            Assert.Equal(3, BitConverter.ToInt32(msg, 8));
            Assert.Equal("c337cd5cbd44fc9782a667af6d427c6de67c20c2d3e77c56", hex(content(0x0c)));
            Assert.Equal("25a98c1c31e81847466b29b2df4680f39958fb8c213a9cc6", hex(content(0x14)));
            Assert.Equal("DOMAIN", Encoding.Unicode.GetString(content(0x1c)));
            Assert.Equal("user", Encoding.Unicode.GetString(content(0x24)));
        }

        [Fact]
        public void TalnerenHttp_GetsFileThroughNtlmProxy_AndMaps404()
        {
            Directory.CreateDirectory("/tmp/squid-ntlm");
            Process.Start("chmod", "777 /tmp/squid-ntlm").WaitForExit();
            var squid = Process.Start(new ProcessStartInfo("squid", "-f stubs/squid-ntlm.conf -N")
                { UseShellExecute = false, WorkingDirectory = Stands.Repo });
            string root = Stands.TempDir("www");
            File.WriteAllText(Path.Combine(root, "file.txt"), "update payload");
            int port = Stands.FreePort();
            var server = Stands.Serve(root, port);
            int webPort = Stands.FreePort();
            var webServer = Answer(webPort, new Dictionary<string, string[]>
            {
                { "/redirect", new[] { "HTTP/1.1 302 Found\r\nLocation: http://127.0.0.1:" + webPort + "/moved\r\nContent-Length: 0\r\n\r\n" } },
                { "/moved", new[] { "HTTP/1.1 200 OK\r\nContent-Length: 14\r\n\r\nupdate payload" } },
                { "/open", new[] { "HTTP/1.1 200 OK\r\n\r\n", "update ", "payload", null } },
                { "/cut", new[] { "HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nupdate", null } },
            });
            IWebProxy savedProxy = WebRequest.DefaultWebProxy;
            try
            {
                Stands.WaitForPort(3128);
                WebRequest.RegisterPrefix("talneren-http", new TalnerenWebRequestCreator());
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3128")
                    { Credentials = new NetworkCredential("user", "pass", "DOMAIN") };

                var request = WebRequest.Create("talneren-http://127.0.0.1:" + port + "/file.txt");
                Assert.IsType<SHttpWebRequest>(request);
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    Assert.Equal("update payload", reader.ReadToEnd());

                string copy = Path.Combine(root, "copy.txt");
                new WebClient().DownloadFile("talneren-http://127.0.0.1:" + port + "/file.txt", copy);
                Assert.Equal("update payload", File.ReadAllText(copy));

                var missing = Assert.Throws<WebException>(() => WebRequest.Create("talneren-http://127.0.0.1:" + port + "/none.txt").GetResponse());
                Assert.Equal(WebExceptionStatus.NameResolutionFailure, missing.Status);

                // A redirect to an absolute URL; a body without a length, ended by the close, read
                // whole (also by the asynchronous download); a reply cut short by the close fails
                // the asynchronous download instead of leaving it waiting.
                string web = "talneren-http://127.0.0.1:" + webPort;
                using (var response = WebRequest.Create(web + "/redirect").GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    Assert.Equal("update payload", reader.ReadToEnd());
                Assert.Equal("update payload", new WebClient().DownloadString(web + "/open"));
                var open = new WebClient().DownloadDataTaskAsync(web + "/open");
                Assert.True(open.Wait(10000));
                Assert.Equal("update payload", Encoding.ASCII.GetString(open.Result));
                var cut = new WebClient().DownloadDataTaskAsync(web + "/cut");
                Assert.Throws<AggregateException>(() => cut.Wait(10000));
            }
            finally
            {
                WebRequest.DefaultWebProxy = savedProxy;
                Stands.Stop(server);
                webServer.Stop();
                Process.Start(new ProcessStartInfo("squid", "-f stubs/squid-ntlm.conf -k shutdown")
                    { UseShellExecute = false, WorkingDirectory = Stands.Repo }).WaitForExit();
                squid.WaitForExit(10000);
            }
        }

        /// <summary>
        /// A web server stand-in on port: answers each request of a connection with the parts
        /// given for its path, 200 ms apart; a null part closes.
        /// </summary>
        static TcpListener Answer(int port, Dictionary<string, string[]> replies)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() =>
                    {
                        using (client)
                        using (var reader = new StreamReader(client.GetStream()))
                            for (string line; (line = reader.ReadLine()) != null; )
                            {
                                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                                foreach (string part in replies[new Uri(new Uri("http://host"), line.Split(' ')[1]).AbsolutePath])
                                {
                                    if (part == null)
                                        return;
                                    client.GetStream().Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
                                    Thread.Sleep(200);
                                }
                            }
                    });
                }
            });
            return listener;
        }
    }
}
