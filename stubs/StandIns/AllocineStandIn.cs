// Stand-in for www.allocine.fr, which can't be reached here: an HTTP server on 127.0.0.1:8080 that the
// program uses as its proxy (http_proxy=http://127.0.0.1:8080), serving the pages kept in stubs/allocine/
// for the path and query asked ("/films/?page=2" is the file "films/_page=2", a folder serves its index.html).
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    public class AllocineStandIn
    {
        private readonly string root;

        public AllocineStandIn(string root)
        {
            this.root = root;
        }

        public void Start()
        {
            Listener.Listen(8080, Serve);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var target = new Uri(reader.ReadLine().Split(' ')[1]);
                while (reader.ReadLine() != "")
                {
                }

                var file = Path.Combine(root, Uri.UnescapeDataString(target.PathAndQuery).TrimStart('/').Replace('?', '_'));
                if (Directory.Exists(file))
                {
                    file = Path.Combine(file, "index.html");
                }

                var found = File.Exists(file);
                var body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes($"no page {target}");
                var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(body);
            }
        }
    }
}
