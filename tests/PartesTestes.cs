/*
 * Tests the launcher's parts one by one inside the test process. These are server resolution, the
 * main window's login flow and its WebView2 error path, the bridge, the voice, version comparison,
 * update refusals, saved passwords and log rotation. Window tests redirect Console.Out to capture
 * the messages the WebView2 control prints. They then close every open form in finally, so no
 * window leaks into later tests. Network tests start the local test server for its echo port and
 * its log endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorvoLin.Launcher;
using Xunit;

namespace DorvoLin.Testes
{
    /// <summary>As partes do launcher, as regras e os caminhos de erro em que os trabalhos se apoiam.</summary>
    public class PartesTestes : Teste
    {
        static string Resolver(params string[] args)
        {
            // ResolverServidor is private, so it is called through reflection. The args array is
            // wrapped in object[] so it arrives as a single parameter.
            return (string)typeof(Program).GetMethod("ResolverServidor", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        [Fact]
        public void Servidor_ArgumentoDepoisArquivoDepoisPadrao()
        {
            string arq = Path.Combine(Program.PastaApp, "servidor.txt");
            try
            {
                File.WriteAllLines(arq, new[] { "# comentario", "  ", " https://lan.exemplo:8080/jogo ", "http://segunda" });
                Assert.Equal("http://a.exemplo:1", Resolver("--servidor=http://a.exemplo:1/x/"));
                Assert.Equal("http://dorvolin.local:8777", Resolver("--local"));
                Assert.Equal("https://lan.exemplo:8080", Resolver());
                // A line with another scheme is not accepted, so resolution falls back to the
                // default server.
                File.WriteAllText(arq, "ftp://lixo");
                Assert.Equal(Program.ServidorPadrao, Resolver());
                File.Delete(arq);
                Assert.Equal(Program.ServidorPadrao, Resolver());
            }
            finally { File.Delete(arq); }
        }

        [Fact]
        public void Janela_LoginLembradoVoltaNaConfigEEsquecidoSome()
        {
            string url = Servidor(PastaNova());
            // Entrada reports to the test server, whose printed lines are read with Conta.
            Entrada.Configurar(url);
            SenhaGuardada.Apagar();
            TextWriter antes = Console.Out;
            var pagina = new StringWriter();
            // The WebView2 control prints each page message to standard output, so capturing
            // Console.Out lets the test read what the page would receive.
            Console.SetOut(pagina);
            try
            {
                var janela = new JanelaPrincipal(url);
                janela.Show();
                // Nothing is saved yet, so the config carries null login fields.
                Esperar(() => pagina.ToString().Contains("\"usuario\":null,\"senha\":null"));
                janela.Receber("{\"tipo\":\"login\",\"usuario\":\"ana\",\"senha\":\"x1\",\"servidor\":\"s1\",\"lembrar\":true}");
                // The test server prints user and server from Entrada's report, confirming
                // DefinirConta got "ana" and "s1".
                Esperar(() => Conta("user=ana server=s1 step=maquina_pc") == 1);
                janela.Close();

                janela = new JanelaPrincipal(url);
                janela.Show();
                // The second window finds the login saved by the first.
                Esperar(() => pagina.ToString().Contains("\"usuario\":\"ana\",\"senha\":\"x1\""));
                janela.Receber("{\"tipo\":\"login\",\"usuario\":\"ana\",\"senha\":\"x1\",\"lembrar\":false}");
                // lembrar false erases the saved login at once.
                Assert.Null(SenhaGuardada.Ler());
                janela.Receber("lixo");
                Assert.Contains("mensagem_invalida", LogDoLauncher);
            }
            finally
            {
                Console.SetOut(antes);
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            }
        }

        [Fact]
        public void Janela_SemWebView2AvisaNaJanelaENoLog()
        {
            // o perfil desta janela não pode ser criado: o WebView2 não sobe
            string perfil = Path.Combine(Program.PastaDados, "WebView2-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            if (Directory.Exists(perfil)) Directory.Delete(perfil, true);
            // A plain file at the profile path makes creating the folder fail, which sends
            // AbrirJogo into its error branch.
            File.WriteAllText(perfil, "");
            try
            {
                var janela = new JanelaPrincipal("http://127.0.0.1:1");
                janela.Show();
                Esperar(() => LogDoLauncher.Contains("webview2_ausente"));
                Assert.Contains(janela.Controls.OfType<Label>(), l => l.Visible && l.Text.Contains("WebView2 Runtime não está instalado"));
            }
            finally
            {
                // Removes the blocking file so later windows of this process can create their
                // profile.
                File.Delete(perfil);
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            }
        }

        [Fact]
        public async Task Ponte_LevaAoJogoETrazDeVolta_RecusaTokenOuPortaErrados()
        {
            // Started only for its echo on port 4396, which plays the game server.
            Servidor(PastaNova());
            var ponte = new Ponte();
            try
            {
                using (var ws = new ClientWebSocket())
                {
                    // The bridge target is written as host and port after the address; the echo
                    // sends "ola" back unchanged.
                    await ws.ConnectAsync(new Uri(ponte.Endereco + "/127.0.0.1/4396"), CancellationToken.None);
                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("ola")), WebSocketMessageType.Text, true, CancellationToken.None);
                    var buf = new byte[100];
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    Assert.Equal("ola", Encoding.UTF8.GetString(buf, 0, r.Count));
                }
                // Cuts off the last segment of the address, which is the token, so "/errado"
                // stands in its place.
                string semToken = ponte.Endereco.Substring(0, ponte.Endereco.LastIndexOf('/'));
                foreach (string errado in new[] { semToken + "/errado/127.0.0.1/4396", ponte.Endereco + "/127.0.0.1/22" })
                    await Assert.ThrowsAnyAsync<WebSocketException>(() => new ClientWebSocket().ConnectAsync(new Uri(errado), CancellationToken.None));
            }
            finally { ponte.Parar(); }
        }

        /// <summary>
        /// Reads one byte per character until the terminator or the end of the stream, so it only
        /// suits ASCII replies.
        /// </summary>
        static string LerAte(NetworkStream s, char fim)
        {
            var t = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) >= 0 && c != fim) t.Append((char)c);
            return t.ToString();
        }

        [Fact]
        public void Voz_LinhasDoJogoMudamAFalaELinhasDaPaginaChegamAoJogo()
        {
            var falas = new List<bool>();
            var voz = new VozLocal(v => { lock (falas) falas.Add(v); });
            voz.Ligar(() => 0);
            try
            {
                using (var jogo = new TcpClient("127.0.0.1", voz.Porta))
                {
                    NetworkStream s = jogo.GetStream();
                    // "fala 1\n" is 7 bytes, which matches the count passed to Write.
                    s.Write(Encoding.UTF8.GetBytes("fala 1\n"), 0, 7);
                    Esperar(() => { lock (falas) return falas.Count == 1; });
                    voz.ParaJogo("oi\njogo");
                    // The newline inside the page's line becomes a space, so the game still
                    // receives exactly one line.
                    Assert.Equal("oi jogo", LerAte(s, '\n'));
                    s.Write(Encoding.UTF8.GetBytes("fala 0\n"), 0, 7);
                    Esperar(() => { lock (falas) return falas.Count == 2; });
                }
                Assert.Equal(new[] { true, false }, falas);

                using (var flash = new TcpClient("127.0.0.1", voz.Porta))
                {
                    // The 22-character policy request plus its NUL terminator make 23 bytes. The
                    // reply also ends in NUL and must name ports 47831-47832.
                    flash.GetStream().Write(Encoding.ASCII.GetBytes("<policy-file-request/>\0"), 0, 23);
                    Assert.Contains("to-ports=\"47831-47832\"", LerAte(flash.GetStream(), '\0'));
                }
            }
            finally { voz.Desligar(); }
        }

        [Fact]
        public void MaisNova_ComparaParteAParteComoNumeros()
        {
            // Parts are compared as numbers, so 10 beats 7. An extra part such as 7.1 makes a
            // version newer.
            Assert.True(Atualizador.MaisNova("2.4.10", "2.4.7"));
            Assert.True(Atualizador.MaisNova("2.4.7.1", "2.4.7"));
            Assert.False(Atualizador.MaisNova("2.4.7", "2.4.7"));
            // A missing part counts the same as 0, so 2.4 is not newer than 2.4.0, and a part that
            // is not numeric is never newer.
            Assert.False(Atualizador.MaisNova("2.4", "2.4.0"));
            Assert.False(Atualizador.MaisNova("2.4.x", "2.4.7"));
        }

        [Fact]
        public async Task Aplicar_RecusaPacoteSemExeHashErradoEEnderecoFora()
        {
            string srv = PastaNova();
            string zip = Path.Combine(Directory.CreateDirectory(Path.Combine(srv, "pc")).FullName, "p.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("leia-me.txt");
            var atualizador = new Atualizador(Servidor(srv));
            // Sha returns uppercase hex, and the first refusal is about the missing exe, so the
            // hash check accepts uppercase.
            var info = new Atualizador.Info { Versao = "9", Zip = "/pc/p.zip", Sha256 = Sha(zip) };

            // Each step breaks one more thing, so each expected message shows which check Aplicar
            // makes first: address, then hash, then the exe.
            async Task Recusa(string motivo) =>
                Assert.Contains(motivo, (await Assert.ThrowsAsync<InvalidDataException>(() => atualizador.Aplicar(info, p => { }, ""))).Message);
            await Recusa("pacote sem DorvoLin.exe");
            info.Sha256 = new string('0', 64);
            await Recusa("SHA-256 diferente");
            // "//outro.exemplo" is a protocol-relative address that points to another host, so it
            // is refused before any download.
            info.Zip = "//outro.exemplo/p.zip";
            await Recusa("fora do servidor");
            // A refused package leaves nothing extracted in the app folder.
            Assert.False(File.Exists(Path.Combine(Program.PastaApp, "leia-me.txt")));
        }

        [Fact]
        public void SenhaGuardada_SenhaComQuebraCampoVazioEArquivoEstragado()
        {
            SenhaGuardada.Gravar("ana", "a\nb");
            // A newline inside the password survives the round trip.
            Assert.Equal(new[] { "ana", "a\nb" }, SenhaGuardada.Ler());
            SenhaGuardada.Gravar("ana", "");
            // An empty password saves nothing, so Ler returns null.
            Assert.Null(SenhaGuardada.Ler());
            File.WriteAllBytes(Path.Combine(Program.PastaDados, "lembrar.dat"), new byte[] { 1, 2, 3 });
            // A damaged file makes Ler return null instead of throwing.
            Assert.Null(SenhaGuardada.Ler());
        }

        [Fact]
        public void Log_RecomecaPassandoDe2MB()
        {
            string arq = Path.Combine(Program.PastaDados, "launcher.log");
            // 2000001 characters puts the log just over 2 MB.
            File.WriteAllText(arq, new string('x', 2000001));
            Log.Gravar("depois");
            Assert.EndsWith(" depois" + Environment.NewLine, File.ReadAllText(arq));
            // The log restarts with only the new line, which ends in " depois".
            Assert.True(new FileInfo(arq).Length < 100);
        }
    }
}
