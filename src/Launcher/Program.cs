using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DorvoLin.Launcher
{
    static class Program
    {
        public const string Versao = "2.4.7";
        public const string ServidorPadrao = "https://servidor-jogo.example";
        /// <summary>
        /// A new launcher refuses to open once this many other complete launchers run in the same
        /// session.
        /// </summary>
        public const int MaxJanelas = 2;
        /* Quantas outras janelas já estavam abertas quando esta iniciou. */
        public static int JanelasJaAbertas = 0;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int c);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);

        public static string PastaApp
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string PastaDados
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvoLin"); }
        }

        [STAThread]
        static void Main(string[] args)
        {
            /* A pasta tem que existir antes de o diagnóstico gravar qualquer
               coisa: se ela falhar no meio, ficamos sem notícia do motivo. */
            Directory.CreateDirectory(PastaDados);
            // This cleanup runs before logging starts, once PastaDados exists.
            Atualizador.LimparSobras();
            /* A AIR saiu de cena: remove o que o ambiente antigo deixou
               na pasta do launcher. */
            LimparRestosDoAir();
            Log.Gravar("inicio versao=" + Versao + " args=" + string.Join(" ", args));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.ThreadException += (s, e) =>
            {
                Log.Gravar("erro_ui " + e.Exception);
                Entrada.Enviar("erro_launcher", e.Exception.Message);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log.Gravar("erro_geral " + e.ExceptionObject);
                // The wait is capped at 2 s so a slow send cannot hold up a process that is
                // already dying.
                try { Entrada.Enviar("erro_launcher", Convert.ToString(e.ExceptionObject)).Wait(2000); }
                catch { }
            };

            bool reaberto = Array.Exists(args, a => a.Equals("--reaberto", StringComparison.OrdinalIgnoreCase));

            // The named mutex serializes the count-and-decide step, so two launchers started
            // together cannot both see room under the limit. An abandoned mutex is still owned, so
            // it is just ignored.
            using (var trava = new System.Threading.Mutex(false, "Local\\DorvoLinPC-Abrir"))
            {
                try { trava.WaitOne(10000); }
                catch (System.Threading.AbandonedMutexException) { }
                try
                {
                    /* Depois de uma atualização, o launcher antigo ainda pode estar
                       encerrando. Contar as janelas de imediato acusa o próprio DorvoLin
                       de já estar aberto e mata o instalador novo. */
                    DateTime ate = DateTime.Now.AddSeconds(reaberto ? 30 : 0);
                    List<Process> abertos;
                    while ((abertos = LaunchersAbertos()).Count >= MaxJanelas && DateTime.Now < ate)
                        System.Threading.Thread.Sleep(500);

                    if (abertos.Count >= MaxJanelas)
                    {
                        Log.Gravar("limite_janelas abertos=" + abertos.Count);
                        foreach (Process p in abertos) TrazerParaFrente(p);
                        MessageBox.Show("O DorvoLin já está aberto em " + MaxJanelas
                            + " janelas (limite máximo).\nFeche uma delas para abrir outra.",
                            "DorvoLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // This runs only when the count is below MaxJanelas, so the value ranges from
                    // 0 to MaxJanelas-1.
                    JanelasJaAbertas = abertos.Count;
                }
                finally { try { trava.ReleaseMutex(); } catch { } }
            }

            string servidor = ResolverServidor(args);
            Entrada.Configurar(servidor);
            Entrada.Enviar("abriu", "");
            Entrada.EnviarFicha();

            Application.Run(new JanelaPrincipal(servidor));
        }

        /* Conta os outros launchers abertos na mesma sessão, só os de
           instalação completa. */
        private static List<Process> LaunchersAbertos()
        {
            var lista = new List<Process>();
            int eu = Process.GetCurrentProcess().Id;
            int sessao = Process.GetCurrentProcess().SessionId;
            foreach (Process p in Process.GetProcessesByName("DorvoLin"))
            {
                try
                {
                    if (p.Id == eu || p.SessionId != sessao || p.HasExited) continue;
                    string pasta = Path.GetDirectoryName(p.MainModule.FileName);
                    // Processes named DorvoLin in a folder without the WebView2 DLL or the web
                    // folder are not counted.
                    if (!File.Exists(Path.Combine(pasta, "Microsoft.Web.WebView2.Core.dll"))) continue;
                    if (!Directory.Exists(Path.Combine(pasta, "web"))) continue;  /* só janelas já completas */
                    lista.Add(p);
                }
                catch { }
            }
            return lista;
        }

        private static void TrazerParaFrente(Process p)
        {
            try
            {
                IntPtr h = p.MainWindowHandle;
                if (h == IntPtr.Zero) return;
                // 9 is SW_RESTORE, which un-minimizes the window before it is brought forward.
                if (IsIconic(h)) ShowWindow(h, 9);
                SetForegroundWindow(h);
            }
            catch { }
        }

        /* O que o .air ainda deixa para trás depois de migrado. */
        private static void LimparRestosDoAir()
        {
            try
            {
                string swf = Path.Combine(PastaApp, "DorvoLinPC.swf");
                string rt = Path.Combine(PastaApp, "Adobe AIR");
                // With neither the swf nor the runtime folder present, there is nothing left to
                // clean and the method returns.
                bool migrado = File.Exists(swf) || Directory.Exists(rt);
                if (!migrado) return;
                /* Só remove depois de o substituto estar de pé. Se mandou
                   migrar com o WebView2 ausente, o swf é o único jogo que
                   resta na máquina. */
                if (!File.Exists(Path.Combine(PastaApp, "Microsoft.Web.WebView2.Core.dll"))) return;

                foreach (string d in new[] { rt, Path.Combine(PastaApp, "META-INF") })
                {
                    try { if (Directory.Exists(d)) Directory.Delete(d, true); }
                    catch (Exception ex) { Log.Gravar("air_resto " + ex.Message); }
                }
                foreach (string f in new[] { swf, Path.Combine(PastaApp, "mimetype") })
                {
                    try { if (File.Exists(f)) File.Delete(f); }
                    catch (Exception ex) { Log.Gravar("air_resto " + ex.Message); }
                }
                Log.Gravar("MIGRADO_DO_AIR restos removidos");
            }
            catch { }
        }

        /* Pastas de perfil WebView2 dos launchers que não estão mais vivos. */
        public static void LimparPastasVelhas()
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(PastaDados, "WebView2-*"))
                {
                    int pid;
                    // Substring(9) drops "WebView2-". A name like "WebView2-1234" gives pid 1234,
                    // and names without a number are skipped.
                    if (!int.TryParse(Path.GetFileName(dir).Substring(9), out pid)) continue;
                    bool vivo;
                    // GetProcessById throws for a pid that no longer exists, which counts as not
                    // alive. A recycled pid keeps its folder.
                    try { vivo = !Process.GetProcessById(pid).HasExited; } catch { vivo = false; }
                    if (!vivo) { try { Directory.Delete(dir, true); } catch { } }
                }
            }
            catch { }
        }

        /* A fonte padrão é o domínio público. --local e --servidor= continuam
           valendo para quem está testando na LAN; depois vem servidor.txt. */
        private static string ResolverServidor(string[] args)
        {
            string forcado = null;
            foreach (string a in args)
            {
                if (a.StartsWith("--servidor=", StringComparison.OrdinalIgnoreCase))
                    forcado = a.Substring("--servidor=".Length);
                else if (a.Equals("--local", StringComparison.OrdinalIgnoreCase))
                    forcado = "http://dorvolin.local:8777";
            }
            string arqServidor = Path.Combine(PastaApp, "servidor.txt");
            // servidor.txt is read only when no argument forced a server. Its first line that is
            // not blank and not a "#" comment is used.
            if (forcado == null && File.Exists(arqServidor))
                forcado = File.ReadAllLines(arqServidor).Select(l => l.Trim())
                    .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("#"));
            if (string.IsNullOrEmpty(forcado)) return ServidorPadrao;

            /* Só o que bate com http(s)://host é aceito. Qualquer lixo de
               formatação no arquivo seguiria adiante, então o valor
               resultante é sempre reconstruído limpo. */
            var m = System.Text.RegularExpressions.Regex.Match(forcado.Trim(),
                @"^https?://[^\s/]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return ServidorPadrao;
            return m.Value.TrimEnd('/');
        }
    }

    static class Log
    {
        private static readonly object Trava = new object();

        public static void Gravar(string texto)
        {
            try
            {
                lock (Trava)
                {
                    string arq = Path.Combine(Program.PastaDados, "launcher.log");
                    // Once the log passes about 2 MB it is deleted and started over, not rotated.
                    if (File.Exists(arq) && new FileInfo(arq).Length > 2000000) File.Delete(arq);
                    File.AppendAllText(arq, DateTime.Now.ToString("s") + " " + texto + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    /* Só o login do jogo de cada um, protegido pela conta do Windows. */
    static class SenhaGuardada
    {
        private static string Arquivo
        {
            get { return Path.Combine(Program.PastaDados, "lembrar.dat"); }
        }
        /* Não é segredo — só serve para o blob não servir de outro aplicativo. */
        private static readonly byte[] Sal =
            System.Text.Encoding.UTF8.GetBytes("DorvoLin.Launcher.lembrar.v1");

        public static void Gravar(string usuario, string senha)
        {
            try
            {
                // An empty user or password deletes the saved login instead of saving it.
                if (string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(senha)) { Apagar(); return; }
                Directory.CreateDirectory(Program.PastaDados);
                // The newline separates the fields. A user name containing '\n' would split in the
                // wrong place when read back.
                byte[] texto = System.Text.Encoding.UTF8.GetBytes(usuario + "\n" + senha);
                File.WriteAllBytes(Arquivo, System.Security.Cryptography.ProtectedData.Protect(
                    texto, Sal, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception e) { Log.Gravar("lembrar_erro gravar " + e.GetType().Name); }
        }

        /* null se não houver nada, ou se o blob não abrir — trocou de usuário
           do Windows, apagou o perfil. Nesse caso o cliente digita de novo. */
        public static string[] Ler()
        {
            try
            {
                if (!File.Exists(Arquivo)) return null;
                byte[] texto = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(Arquivo), Sal, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string s = System.Text.Encoding.UTF8.GetString(texto);
                int i = s.IndexOf('\n');
                // Returns null if either part is empty, meaning the separator is first or last.
                // Only the first newline splits, so the password may contain newlines.
                return (i <= 0 || i == s.Length - 1) ? null : new[] { s.Substring(0, i), s.Substring(i + 1) };
            }
            catch { return null; }
        }

        public static void Apagar()
        {
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); }
            catch { }
        }
    }
}
