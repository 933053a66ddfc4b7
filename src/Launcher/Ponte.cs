/*
 * Bridges a browser WebSocket to a raw TCP game connection through a listener on the loopback
 * interface. The constructor creates a random token, starts listening on a port the system picks,
 * and starts a background accept thread. Endereco gives the ws URL a page must use. Each client
 * gets its own thread, which checks the upgrade request for the token, a key and an allowed port,
 * then connects to the game. From then on two loops copy data: DoNavegador unwraps browser frames
 * into the game stream, and DoJogo wraps game bytes as binary frames. Both threads write to the
 * browser stream under one lock per connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DorvoLin.Launcher
{
    internal sealed class Ponte
    {
        private readonly TcpListener escuta;
        private readonly string token;

        public Ponte()
        {
            var b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // 16 random bytes become 32 lowercase hex characters, for example "0A-FF-..." turns
            // into "0aff...".
            token = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the OS choose a free port, and Endereco reads the chosen port back from
            // LocalEndpoint.
            escuta = new TcpListener(System.Net.IPAddress.Loopback, 0);
            escuta.Start();
            new Thread(Aceitar) { IsBackground = true, Name = "ponte-aceitar" }.Start();
        }

        public string Endereco
        {
            get { return "ws://127.0.0.1:" + ((System.Net.IPEndPoint)escuta.LocalEndpoint).Port + "/" + token; }
        }

        public void Parar()
        {
            try { escuta.Stop(); } catch { }
        }

        /* Só estas portas do jogo. Sem isto o túnel viraria um relé aberto. */
        private static readonly int[] PortasJogo = { 4396, 4397 };

        private void Aceitar()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once Parar has stopped the listener, so the catch is what
                // ends this loop.
                try { c = escuta.AcceptTcpClient(); }
                catch { break; }
                new Thread(() => Atender(c)) { IsBackground = true, Name = "ponte-jogo" }.Start();
            }
        }

        private void Atender(TcpClient navegador)
        {
            TcpClient jogo = null;
            try
            {
                navegador.NoDelay = true;
                NetworkStream ns = navegador.GetStream();
                string cab = LerCabecalho(ns);
                if (cab == null) return;
                string[] linhas = cab.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] req = linhas[0].Split(' ');
                if (req.Length < 2) return;
                string[] caminho = req[1].Split('/');   /* /token/host/porta */
                string chave = null;
                foreach (string l in linhas)
                    if (l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        chave = l.Substring(18).Trim();

                int porta;
                int portaJogo = (caminho.Length == 4 && caminho[1] == token && int.TryParse(caminho[3], out porta))
                    ? porta : -1;
                // Any failed check leaves portaJogo at -1, which is not in PortasJogo. A wrong
                // token, a bad path, a non-numeric port or a missing key all end in 403.
                if (chave == null || Array.IndexOf(PortasJogo, portaJogo) < 0)
                {
                    Escrever(ns, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                    return;
                }

                jogo = new TcpClient { NoDelay = true };
                // The game connection is opened before the 101 reply, so a failed connect goes to
                // the catch and the browser never gets an upgrade.
                jogo.Connect(caminho[2], portaJogo);

                using (SHA1 sha = SHA1.Create())
                {
                    // The accept value is the Base64 of the SHA-1 of the key plus the fixed GUID
                    // defined by the WebSocket standard.
                    string aceite = Convert.ToBase64String(sha.ComputeHash(
                        Encoding.ASCII.GetBytes(chave + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    Escrever(ns, "HTTP/1.1 101 Switching Protocols\r\n"
                        + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                        + "Sec-WebSocket-Accept: " + aceite + "\r\n\r\n");
                }

                NetworkStream js = jogo.GetStream();
                object trava = new object();
                new Thread(() => DoJogo(js, ns, trava, navegador, jogo)) { IsBackground = true, Name = "ponte-retorno" }.Start();
                // DoNavegador runs on this thread. When it returns, finally closes both sockets,
                // which also ends the Read in DoJogo.
                DoNavegador(ns, js, trava);
            }
            catch (Exception e) { Log.Gravar("ponte " + e.Message); }
            finally
            {
                try { if (jogo != null) jogo.Close(); } catch { }
                try { navegador.Close(); } catch { }
            }
        }

        /* Navegador para jogo: recebe mascarado, manda para o jogo. */
        private static void DoNavegador(NetworkStream ns, NetworkStream js, object trava)
        {
            var cab = new byte[14];
            while (true)
            {
                if (!LerTudo(ns, cab, 0, 2)) break;
                int op = cab[0] & 0x0F;
                bool mascara = (cab[1] & 0x80) != 0;
                long tam = cab[1] & 0x7F;
                // 126 means a 16-bit big-endian length follows, so bytes 01 2C give 300. 127 means
                // a 64-bit length follows.
                if (tam == 126) { if (!LerTudo(ns, cab, 2, 2)) break; tam = (cab[2] << 8) | cab[3]; }
                else if (tam == 127)
                {
                    if (!LerTudo(ns, cab, 2, 8)) break;
                    tam = 0;
                    for (int i = 2; i < 10; i++) tam = (tam << 8) | cab[i];
                }
                // Capping frames at 16 MiB keeps the (int) cast below in range.
                if (tam > 16 * 1024 * 1024) break;
                byte[] chave = new byte[4];
                if (mascara && !LerTudo(ns, chave, 0, 4)) break;
                var dados = new byte[tam];
                if (!LerTudo(ns, dados, 0, (int)tam)) break;
                // The 4-byte mask repeats along the payload, and i & 3 is i mod 4.
                if (mascara) for (int i = 0; i < dados.Length; i++) dados[i] ^= chave[i & 3];

                if (op == 0x8) break;                 /* fechar */
                // A ping is answered with a pong that carries the same payload, under the lock
                // because DoJogo writes to the same stream.
                if (op == 0x9) { lock (trava) EnviarQuadro(ns, 0xA, dados, dados.Length); continue; }
                // Continuation, text and binary payloads all go to the game as raw bytes. Other
                // opcodes, such as pong, are dropped.
                if (op != 0x0 && op != 0x1 && op != 0x2) continue;
                js.Write(dados, 0, dados.Length);
            }
        }

        /* Jogo: TCP puro, sem moldura. Vai para o navegador embrulhado. */
        private static void DoJogo(NetworkStream js, NetworkStream ns, object trava, TcpClient navegador, TcpClient jogo)
        {
            var buf = new byte[64 * 1024];
            try
            {
                int n;
                // Read returns 0 when the game closes its side. An empty close frame is then sent.
                while ((n = js.Read(buf, 0, buf.Length)) > 0)
                    lock (trava) EnviarQuadro(ns, 0x2, buf, n);
                lock (trava) EnviarQuadro(ns, 0x8, new byte[0], 0);
            }
            catch { }
            try { navegador.Close(); } catch { }
            try { jogo.Close(); } catch { }
        }

        private static void EnviarQuadro(NetworkStream ns, int op, byte[] dados, int n)
        {
            // 0x80 sets FIN, so each frame goes out whole and unmasked. For example, n = 300 gives
            // the bytes 126, 0x01, 0x2C.
            var cab = new System.Collections.Generic.List<byte> { (byte)(0x80 | op) };
            if (n < 126) cab.Add((byte)n);
            else if (n <= 0xFFFF) { cab.Add(126); cab.Add((byte)(n >> 8)); cab.Add((byte)n); }
            else { cab.Add(127); for (int i = 7; i >= 0; i--) cab.Add((byte)((long)n >> (8 * i))); }
            byte[] c = cab.ToArray();
            ns.Write(c, 0, c.Length);
            if (n > 0) ns.Write(dados, 0, n);
        }

        private static string LerCabecalho(Stream s)
        {
            var sb = new StringBuilder();
            int c;
            // Reading one byte at a time stops right after the blank line, so no frame bytes are
            // consumed here.
            while ((c = s.ReadByte()) >= 0)
            {
                sb.Append((char)c);
                // If the headers pass 8192 characters, or the stream ends before the blank line,
                // the result is null and Atender returns without replying.
                if (sb.Length > 8192) return null;
                if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n")
                    return sb.ToString();
            }
            return null;
        }

        private static bool LerTudo(Stream s, byte[] b, int ini, int n)
        {
            while (n > 0)
            {
                // Read can return fewer bytes than asked for, so the loop repeats until n is
                // filled. It returns false at end of stream.
                int r = s.Read(b, ini, n);
                if (r <= 0) return false;
                ini += r; n -= r;
            }
            return true;
        }

        private static void Escrever(Stream s, string t)
        {
            byte[] b = Encoding.ASCII.GetBytes(t);
            s.Write(b, 0, b.Length);
        }
    }
}
