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
            Escutar(4396, Eco);
            Escutar(4397, Eco);
            Thread http = Escutar(porta, c => Responder(c, pasta));
            Console.WriteLine("servidor http://127.0.0.1:" + porta + " pasta " + pasta);
            http.Join();
        }

        /* Cada conexão na sua thread. */
        static Thread Escutar(int porta, Action<TcpClient> atender)
        {
            var escuta = new TcpListener(IPAddress.Loopback, porta);
            escuta.Start();
            var t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = escuta.AcceptTcpClient();
                    new Thread(() => { using (c) try { atender(c); } catch (IOException) { } }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            t.Start();
            return t;
        }

        /* Uma requisição HTTP por conexão, qualquer que seja o Host. */
        static void Responder(TcpClient c, string pasta)
        {
            NetworkStream s = c.GetStream();
            var cab = new StringBuilder();
            while (!cab.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0) return;
                cab.Append((char)b);
            }
            string[] linhas = cab.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] req = linhas[0].Split(' ');
            string caminho = Uri.UnescapeDataString(req[1].Split('?')[0]);
            int tamanho = 0;
            foreach (string l in linhas)
                if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) tamanho = int.Parse(l.Substring(15).Trim());
            var corpo = new byte[tamanho];
            for (int lido = 0, n; lido < tamanho && (n = s.Read(corpo, lido, tamanho - lido)) > 0; lido += n) { }

            string estado = "200 OK";
            byte[] resposta = new byte[0];
            if (req[0] == "POST" && caminho == "/mobile-app-log.php")
            {
                var f = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(corpo));
                Console.WriteLine("user=" + f["user"] + " server=" + f["server"] + " step=" + f["step"] + " detail=" + f["detail"]);
            }
            else
            {
                string arq = Path.GetFullPath(Path.Combine(pasta, caminho.TrimStart('/')));
                if (req[0] == "GET" && arq.StartsWith(pasta) && File.Exists(arq)) resposta = File.ReadAllBytes(arq);
                else estado = "404 Not Found";
            }
            byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + estado + "\r\nContent-Length: " + resposta.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(h, 0, h.Length);
            s.Write(resposta, 0, resposta.Length);
        }

        static void Eco(TcpClient c)
        {
            NetworkStream s = c.GetStream();
            var b = new byte[65536];
            int n;
            while ((n = s.Read(b, 0, b.Length)) > 0) s.Write(b, 0, n);
        }
    }
}
