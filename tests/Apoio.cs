using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using DorvoLin.Launcher;
using Xunit;

// uma só pasta de dados, portas fixas (4396, 47831) e janelas: um teste de cada vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoLin.Testes
{
    /// <summary>
    /// O que os testes têm em comum: a pasta de dados longe da do usuário, o servidor substituto
    /// (stubs/Servidor) e launchers de verdade abertos como o README manda.
    /// </summary>
    public abstract class Teste : IDisposable
    {
        protected static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        readonly List<Process> processos = new List<Process>();
        readonly List<string> saida = new List<string>();

        static Teste()
        {
            // o Mono tira LocalApplicationData de XDG_DATA_HOME; os launchers abertos herdam
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",
                Path.Combine(Path.GetTempPath(), "dorvolin-testes-" + Process.GetCurrentProcess().Id));
            Directory.CreateDirectory(Program.PastaDados);
        }

        protected static string LogDoLauncher
        {
            get { string a = Path.Combine(Program.PastaDados, "launcher.log"); return File.Exists(a) ? File.ReadAllText(a) : ""; }
        }

        protected static string PastaNova()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorvolin-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        protected static string Sha(string arq)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arq))).Replace("-", "");
        }

        /// <summary>O que os processos abertos aqui escreveram, linha a linha.</summary>
        protected int Conta(string trecho)
        {
            lock (saida) return saida.Count(l => l.Contains(trecho));
        }

        protected Process Abrir(string arquivo, string args)
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(arquivo, args) { UseShellExecute = false, RedirectStandardOutput = true },
            };
            p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (saida) saida.Add(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            processos.Add(p);
            return p;
        }

        /// <summary>O servidor substituto servindo a pasta; devolve o endereço.</summary>
        protected string Servidor(string pasta)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Abrir("mono", "\"" + Path.Combine(Pasta, "Servidor.exe") + "\" " + porta + " \"" + pasta + "\"");
            Esperar(() => Conta("servidor http") > 0);
            return "http://127.0.0.1:" + porta;
        }

        /// <summary>Um launcher da pasta dada, como o README o abre: o runtime chamado DorvoLin.</summary>
        protected Process Launcher(string pasta, string args)
        {
            return Abrir(Path.Combine(pasta, "DorvoLin"), "\"" + Path.Combine(pasta, "DorvoLin.exe") + "\" " + args);
        }

        /// <summary>Espera a condição, atendendo as janelas deste processo enquanto isso.</summary>
        protected static void Esperar(Func<bool> condicao, int segundos = 30)
        {
            DateTime ate = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                Assert.True(DateTime.Now < ate, "tempo esgotado");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            foreach (Process p in processos)
                try { p.Kill(); } catch { }
            // também os launchers que uma atualização reabriu; um processo morto ainda aparece por um tempo
            DateTime ate = DateTime.Now.AddSeconds(15);
            Process[] restantes;
            while ((restantes = Process.GetProcessesByName("DorvoLin")).Length > 0 && DateTime.Now < ate)
            {
                foreach (Process p in restantes)
                    try { p.Kill(); } catch { }
                Thread.Sleep(200);
            }
        }
    }
}
