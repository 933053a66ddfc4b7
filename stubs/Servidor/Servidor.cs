// Substituto (stand-in) dos servidores do jogo, que não existem aqui. Só em 127.0.0.1:
//  - HTTP na porta dada: GET serve o arquivo da pasta dada (pc/launcher.json, o zip), sem olhar
//    a query, 404 se não houver; POST /mobile-app-log.php escreve numa linha os campos do
//    formulário (user, server, step, detail) na saída padrão e responde 200;
//  - 4396 e 4397: devolve a cada conexão o que ela mandar, no lugar do servidor do jogo.
// Uso: mono Servidor.exe <porta> <pasta>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace DorvoLin.Servidor
{
    static class Servidor
    {
        static void Main(string[] args)
        {
            int porta = int.Parse(args[0]);
            string pasta = Path.GetFullPath(args[1]);
            foreach (int p in new[] { 4396, 4397 })
            {
                var escuta = new TcpListener(IPAddress.Loopback, p);
                escuta.Start();
                new Thread(() => Eco(escuta)) { IsBackground = true }.Start();
            }
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            http.Start();
            Console.WriteLine("servidor http://127.0.0.1:" + porta + " pasta " + pasta);
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Responder(c, pasta));
            }
        }

        static void Responder(HttpListenerContext c, string pasta)
        {
            try
            {
                HttpListenerRequest r = c.Request;
                if (r.HttpMethod == "POST" && r.Url.AbsolutePath == "/mobile-app-log.php")
                {
                    var f = HttpUtility.ParseQueryString(new StreamReader(r.InputStream, Encoding.UTF8).ReadToEnd());
                    Console.WriteLine("user=" + f["user"] + " server=" + f["server"] + " step=" + f["step"] + " detail=" + f["detail"]);
                }
                else
                {
                    string arq = Path.GetFullPath(Path.Combine(pasta, Uri.UnescapeDataString(r.Url.AbsolutePath).TrimStart('/')));
                    if (r.HttpMethod == "GET" && arq.StartsWith(pasta) && File.Exists(arq))
                    {
                        byte[] b = File.ReadAllBytes(arq);
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                    }
                    else c.Response.StatusCode = 404;
                }
                c.Response.Close();
            }
            catch (Exception e) { Console.WriteLine("erro " + e.Message); }
        }

        static void Eco(TcpListener escuta)
        {
            while (true)
            {
                TcpClient c = escuta.AcceptTcpClient();
                new Thread(() =>
                {
                    using (c)
                    try
                    {
                        NetworkStream s = c.GetStream();
                        var b = new byte[65536];
                        int n;
                        while ((n = s.Read(b, 0, b.Length)) > 0) s.Write(b, 0, n);
                    }
                    catch (IOException) { }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
