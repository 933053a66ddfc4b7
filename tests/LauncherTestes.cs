/*
 * Starts real launcher processes against a local test server and checks what they print, what they
 * log and what they leave on disk. The assertions count output lines from the WebView2 control,
 * which prints each navigation and page message, and from the test server, which prints each log
 * POST. They also read the launcher log in the shared data folder. The tests cover a normal start,
 * the refusal of a third window, and a full update that replaces files and reopens the launcher.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using DorvoLin.Launcher;
using Xunit;

namespace DorvoLin.Testes
{
    /// <summary>O launcher inteiro, aberto como o README manda, contra o servidor substituto.</summary>
    public class LauncherTestes : Teste
    {
        [Fact]
        public void Inicio_MostraOJogoMandaAConfigEAvisaOServidor()
        {
            string url = Servidor(PastaNova());
            Process l = Launcher(Pasta, "--servidor=" + url);

            // A config message appears only after NavigationCompleted, so this also waits for the
            // page to load.
            Esperar(() => Conta("mensagem {\"tipo\":\"config\"") == 1);
            Assert.Equal(1, Conta("navegou https://dorvolin.jogo/index.html -> " + Path.Combine(Pasta, "web", "index.html") + " (existe)"));
            Assert.Equal(1, Conta("\"ponte\":\"ws://127.0.0.1:"));
            // The voice port is expected to be 47831 and the version 2.4.7, serialized in this
            // order right after the bridge address.
            Assert.Equal(1, Conta("\"voz\":47831,\"servidor\":\"" + url + "\",\"versao\":\"2.4.7\""));
            // These lines are printed by the test server for each POST to mobile-app-log.php,
            // which shows that the launcher reported its start and machine.
            Esperar(() => Conta("step=entrada detail={\"e\":\"abriu\"") == 1 && Conta("step=maquina_pc") == 1);
            Assert.Contains("inicio versao=2.4.7 args=--servidor=" + url, LogDoLauncher);
            // The profile folder is named after the launcher's process id, so it is checked with
            // l.Id.
            Assert.True(Directory.Exists(Path.Combine(Program.PastaDados, "WebView2-" + l.Id)));
        }

        [Fact]
        public void TerceiroLauncher_AvisaOLimiteENaoAbre()
        {
            string url = Servidor(PastaNova());
            Launcher(Pasta, "--servidor=" + url);
            Launcher(Pasta, "--servidor=" + url);
            // Two launchers are allowed; both must have sent their config before the third is
            // started.
            Esperar(() => Conta("mensagem {\"tipo\":\"config\"") == 2);

            Launcher(Pasta, "--servidor=" + url);
            Esperar(() => LogDoLauncher.Contains("limite_janelas abertos=2"));
            // The third one only logs the limit and never sends a config, so the count stays at 2.
            Assert.Equal(2, Conta("mensagem {\"tipo\":\"config\""));
        }

        [Fact]
        public void Atualizacao_TrocaOsArquivosLimpaAsSobrasEReabre()
        {
            string srv = PastaNova(), app = PastaNova();
            // Copies the launcher into a fresh folder so the update can replace files without
            // touching the test build.
            foreach (string f in new[] { "DorvoLin", "DorvoLin.exe", "DorvoLin.exe.config", "Microsoft.Web.WebView2.Core.dll", "libwin32.so" })
                File.Copy(Path.Combine(Pasta, f), Path.Combine(app, f));
            Directory.CreateDirectory(Path.Combine(app, "web"));
            string url = Servidor(srv);
            File.WriteAllText(Path.Combine(app, "servidor.txt"), "# do teste\n" + url + "\n");

            // sobras: a troca anterior, a AIR, o perfil de um launcher morto e o de um vivo
            File.WriteAllText(Path.Combine(app, "DorvoLin.exe.123.old"), "");
            File.WriteAllText(Path.Combine(app, "DorvoLinPC.swf"), "");
            Directory.CreateDirectory(Path.Combine(app, "Adobe AIR"));
            // int.MaxValue serves as the pid of a launcher that is no longer running, and the
            // current test process serves as a live one.
            string morto = Directory.CreateDirectory(Path.Combine(Program.PastaDados, "WebView2-" + int.MaxValue)).FullName;
            string vivo = Directory.CreateDirectory(Path.Combine(Program.PastaDados, "WebView2-" + Process.GetCurrentProcess().Id)).FullName;

            // o pacote tem uma pasta na raiz; o servidor.txt dele não vale
            string zip = Path.Combine(Directory.CreateDirectory(Path.Combine(srv, "pc")).FullName, "pacote.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                z.CreateEntryFromFile(Path.Combine(Pasta, "DorvoLin.exe"), "DorvoLin-2.4.8/DorvoLin.exe");
                z.CreateEntry("DorvoLin-2.4.8/web/novo.txt");
                // The package's own servidor.txt points elsewhere and must not overwrite the local
                // one.
                using (var w = new StreamWriter(z.CreateEntry("DorvoLin-2.4.8/servidor.txt").Open())) w.Write("http://outro");
            }
            string manifesto = Path.Combine(srv, "pc", "launcher.json");
            // The sha256 is written in lowercase, next to the exact size and the zip path relative
            // to the server.
            File.WriteAllText(manifesto, "{\"version\":\"2.4.8\",\"zip\":\"/pc/pacote.zip\",\"sha256\":\"" + Sha(zip).ToLowerInvariant()
                + "\",\"size\":" + new FileInfo(zip).Length + ",\"message\":\"Atualizando\"}");

            Launcher(app, "");
            Esperar(() => LogDoLauncher.Contains("ATUALIZACAO_PC_OK 2.4.8"));
            // Removing the manifest stops the reopened launcher from finding the same update and
            // updating again.
            File.Delete(manifesto);
            // The reopened launcher logs its arguments with --reaberto, which proves the restart
            // happened.
            Esperar(() => LogDoLauncher.Contains("args=--reaberto"));

            Assert.True(File.Exists(Path.Combine(app, "web", "novo.txt")));
            Assert.StartsWith("# do teste", File.ReadAllText(Path.Combine(app, "servidor.txt")));
            Assert.False(File.Exists(Path.Combine(app, "DorvoLin.exe.123.old")));
            Assert.False(File.Exists(Path.Combine(app, "DorvoLinPC.swf")) || Directory.Exists(Path.Combine(app, "Adobe AIR")));
            Assert.False(Directory.Exists(morto));
            // The leftover files, the old AIR files and the dead profile are gone, while the
            // profile of the live process stays.
            Assert.True(Directory.Exists(vivo));
        }
    }
}
