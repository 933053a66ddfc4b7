/*
 * Sends launcher events and a one-time machine profile to the server's mobile-app-log.php as form
 * posts. All state is static: the address from Configurar, the account and game server from
 * DefinirConta, and a per-run session id and start time stamped on events. Until Configurar
 * supplies a non-empty address, Postar returns without sending, so earlier calls are dropped, not
 * queued. Network and collection errors go to Log and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorvoLin.Launcher
{
    /// <summary>
    /// Diagnóstico que chega sozinho ao mobile-app-log.php do servidor.
    /// </summary>
    internal static class Entrada
    {
        /// <summary>
        /// The ten-second timeout and a User-Agent carrying Program.Versao are set once and apply
        /// to every post.
        /// </summary>
        static readonly HttpClient Http = CriarCliente();
        /// <summary>
        /// Eight hex characters from a new GUID identify this run, so the server can group its
        /// events.
        /// </summary>
        static readonly string Sessao = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Set at type initialization; Enviar reports the whole seconds elapsed since then as t.
        /// </summary>
        static readonly DateTime Inicio = DateTime.Now;
        static string servidor = "";
        static string conta = "";
        static string servidorJogo = "";

        private static HttpClient CriarCliente()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DorvoLinPC/" + Program.Versao);
            return c;
        }

        public static void Configurar(string endereco) { servidor = endereco; }

        public static void DefinirConta(string usuario, string serv)
        {
            // mudou is computed before the null check, so DefinirConta(null) with an empty account
            // still counts as a change. Repeating the same user sends nothing. Account and game
            // server are stored first, so the profile post carries them.
            bool mudou = conta != usuario;
            conta = usuario ?? "";
            servidorJogo = serv ?? "";
            // a ficha vai uma vez por conta, não em todo evento
            if (mudou) EnviarFicha();
        }

        public static Task Enviar(string etapa, string extra = "")
        {
            // Short keys: e is the step, p the fixed "pc", s the session, v the version, t the
            // seconds since start, and x the extra text cut to 300 characters.
            var d = new Dictionary<string, object>
            {
                { "e", etapa }, { "p", "pc" }, { "s", Sessao }, { "v", Program.Versao },
                { "t", (int)(DateTime.Now - Inicio).TotalSeconds }, { "x", Curto(extra, 300) },
            };
            // Every event is posted under step "entrada" with this JSON as its detail. Network
            // errors are caught inside Postar, so callers may await the task or ignore it.
            return Postar("entrada", new JavaScriptSerializer().Serialize(d));
        }

        /// <summary>
        /// Uma vez por conta: sistema, WebView2, placa de vídeo, processador, RAM, disco e tela.
        /// </summary>
        public static void EnviarFicha()
        {
            // Building the profile runs on the thread pool so registry and screen queries do not
            // block the caller. Task.Run unwraps the returned Postar task, and nothing awaits it.
            Task.Run(() =>
            {
                // Exceptions thrown while building the profile are logged with "ficha"; send
                // errors are logged by Postar itself.
                try { return Postar("maquina_pc", new JavaScriptSerializer().Serialize(Ficha())); }
                catch (Exception e) { Log.Gravar("ficha " + e.Message); return Task.CompletedTask; }
            });
        }

        private static async Task Postar(string etapa, string detalhe)
        {
            // An empty address means Configurar has not supplied one, and the post is skipped
            // silently.
            if (servidor.Length == 0) return;
            try
            {
                // The account and game server travel with every post, so events after DefinirConta
                // are tied to that account.
                var f = new Dictionary<string, string>
                {
                    { "user", conta }, { "server", servidorJogo }, { "step", etapa }, { "detail", detalhe },
                };
                // The response is disposed unread, and a non-success status is not treated as an
                // error.
                using (var form = new FormUrlEncodedContent(f))
                    (await Http.PostAsync(servidor + "/mobile-app-log.php", form).ConfigureAwait(false))?.Dispose();
            }
            catch (Exception e) { Log.Gravar("entrada_envio " + e.Message); }
        }

        /// <summary>
        /// Example: Curto("abcdef", 3) gives "abc"; null gives "", and shorter strings pass
        /// unchanged.
        /// </summary>
        private static string Curto(string s, int n)
        {
            return s == null ? "" : (s.Length <= n ? s : s.Substring(0, n));
        }

        private static Dictionary<string, object> Ficha()
        {
            // PrimaryScreen can be null, in which case tela is sent as an empty string.
            var tela = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
            string so = "", gpu = "", driver = "", cpu = "", motor = "";
            // Each probe has its own try, so one failure leaves only its own field empty and the
            // others are still filled.
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string nome = Convert.ToString(k?.GetValue("ProductName"));
                    int.TryParse(Convert.ToString(k?.GetValue("CurrentBuildNumber")), out int b);
                    // Example: a ProductName of "Windows 10 Pro" with build 22500 becomes "Windows
                    // 11 Pro <DisplayVersion> (build 22500)". An unreadable build stays 0 and
                    // keeps the name as read.
                    if (b >= 22000) nome = nome.Replace("Windows 10", "Windows 11");
                    so = nome + " " + (k?.GetValue("DisplayVersion")) + " (build " + b + ")";
                }
            }
            catch { }
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    cpu = Convert.ToString(k?.GetValue("ProcessorNameString")).Trim();
            }
            catch { }
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    var nomes = new List<string>();
                    foreach (var c in k?.GetSubKeyNames() ?? new string[0])
                    {
                        // Only four-character subkeys starting with a digit are opened, and those
                        // without a DriverDesc are skipped.
                        if (c.Length != 4 || !char.IsDigit(c[0])) continue;
                        using (var s = k.OpenSubKey(c))
                        {
                            string d = Convert.ToString(s?.GetValue("DriverDesc"));
                            if (d.Length == 0) continue;
                            nomes.Add(d);
                            // Every description is joined, for example "A + B", but the driver
                            // version comes only from the first described entry.
                            if (driver.Length == 0) driver = Convert.ToString(s.GetValue("DriverVersion"));
                        }
                    }
                    gpu = string.Join(" + ", nomes);
                }
            }
            catch { }
            // If the WebView2 runtime version cannot be read, the field is set to "ausente".
            try { motor = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch { motor = "ausente"; }
            long livre = 0;
            // Free space on the drive holding Program.PastaDados, in whole gigabytes; the integer
            // division truncates 1.9 to 1.
            try { livre = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Program.PastaDados)).AvailableFreeSpace / 1073741824; }
            catch { }
            return new Dictionary<string, object>
            {
                { "p", "pc" }, { "exata", 1 }, { "s", Sessao }, { "versao", Program.Versao },
                { "so", Curto(so, 120) }, { "gpu", Curto(gpu, 160) }, { "driver", Curto(driver, 40) },
                { "cpu", Curto(cpu, 80) }, { "x64", Environment.Is64BitOperatingSystem },
                { "nucleos", Environment.ProcessorCount }, { "ram_gb", Math.Round(MemoriaGb(), 1) },
                { "disco_livre_gb", livre }, { "motor", motor },
                { "tela", tela.HasValue ? tela.Value.Width + "x" + tela.Value.Height : "" },
                { "monitores", System.Windows.Forms.Screen.AllScreens.Length },
                { "idioma", System.Globalization.CultureInfo.CurrentUICulture.Name },
            };
        }

        /// <summary>
        /// Sequential layout, with fields in this order, lets the class be passed by reference to
        /// GlobalMemoryStatusEx, and [In, Out] copies the filled values back into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class Memoria
        {
            /// <summary>
            /// The call expects the structure's size in its first field before it runs, so the size
            /// is set at construction.
            /// </summary>
            public uint Tamanho = (uint)Marshal.SizeOf(typeof(Memoria));
            public uint Carga; public ulong Total, Livre, TotalPag, LivrePag, TotalVirt, LivreVirt, LivreExt;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] Memoria m);

        private static double MemoriaGb()
        {
            var m = new Memoria();
            // Total physical memory in gigabytes, or 0 if the call fails. Example: 17,179,869,184
            // bytes gives 16.0, which Ficha then rounds to one decimal.
            return GlobalMemoryStatusEx(m) ? m.Total / 1073741824.0 : 0;
        }
    }
}
