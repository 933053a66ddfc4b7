/*
 * Hosts the game's web client in a WebView2 and links it to the launcher's bridge, voice, saved
 * login and update check. On Load, AbrirJogo and VerificarAtualizacao both start as async void
 * methods. The update check therefore runs alongside page loading instead of waiting for it. Every
 * message to the page goes through Postar as JSON, including the config sent after each completed
 * navigation and the voice "fala" events. Messages from the page come back through Receber.
 * Closing the form shuts down the voice first and then the bridge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorvoLin.Launcher
{
    /// <summary>
    /// A janela do jogo: o cliente web da pasta web/ num WebView2, a ponte e a voz desta janela,
    /// e a atualização do launcher. Página e launcher conversam por mensagens JSON.
    /// </summary>
    internal sealed class JanelaPrincipal : Form
    {
        const string Host = "dorvolin.jogo";

        readonly string servidor;
        readonly Ponte ponte = new Ponte();
        readonly VozLocal voz;
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        readonly Label aviso = new Label { Dock = DockStyle.Top, Height = 60, Visible = false, TextAlign = ContentAlignment.MiddleCenter };

        public JanelaPrincipal(string servidor)
        {
            this.servidor = servidor;
            // When Program reports exactly one window already open, this window gets the title
            // "DorvoLin (2)" so the two can be told apart.
            Text = Program.JanelasJaAbertas == 1 ? "DorvoLin (2)" : "DorvoLin";
            ClientSize = new Size(1024, 700);
            Controls.Add(web);
            Controls.Add(aviso);

            // Each speaking change reported by the voice is forwarded to the page as
            // {"tipo":"fala","valor":v}.
            voz = new VozLocal(v => Postar(new Dictionary<string, object> { { "tipo", "fala" }, { "valor", v } }));
            // Voice callbacks are marshalled to the UI thread with BeginInvoke. The
            // InvalidOperationException that BeginInvoke throws when the handle is missing or
            // already destroyed is swallowed, so late callbacks after closing are dropped.
            voz.Executar = a => { try { BeginInvoke(a); } catch (InvalidOperationException) { } };

            Load += (o, e) => { AbrirJogo(); VerificarAtualizacao(); };
            FormClosed += (o, e) => { voz.Desligar(); ponte.Parar(); };
        }

        async void AbrirJogo()
        {
            try
            {
                Program.LimparPastasVelhas();
                // The user data folder is named after this process id, so two launchers never
                // share a WebView2 profile. Old folders are cleaned up before this one is created.
                var ambiente = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Program.PastaDados, "WebView2-" + Process.GetCurrentProcess().Id));
                await web.EnsureCoreWebView2Async(ambiente);
            }
            catch (Exception ex)
            {
                // Any failure from creating the environment or the control is treated as a missing
                // runtime. The report to Entrada is not awaited, and the early return leaves only
                // the warning label on screen.
                Log.Gravar("webview2_ausente " + ex.Message);
                _ = Entrada.Enviar("webview2_ausente", ex.Message);
                Avisar("Não foi possível abrir o jogo: o Microsoft Edge WebView2 Runtime não está instalado.\n" +
                       "Instale-o e abra o DorvoLin de novo.");
                return;
            }
            CoreWebView2 core = web.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(Program.PastaApp, "web"), CoreWebView2HostResourceAccessKind.Allow);
            // The config is sent again after every navigation, so a reloaded page gets it again.
            core.NavigationCompleted += (o, e) => EnviarConfig();
            core.WebMessageReceived += (o, e) => Receber(e.WebMessageAsJson);
            // The voice receives a function rather than a value, so the browser process id is read
            // only when the voice needs it.
            voz.Ligar(() => (int)core.BrowserProcessId);
            core.Navigate("https://" + Host + "/index.html");
        }

        /* O que a página precisa: ponte, porta da voz, servidor, versão e o login guardado. */
        void EnviarConfig()
        {
            // With no saved login, login is null and login?[0] gives null, so the page receives
            // "usuario":null,"senha":null.
            string[] login = SenhaGuardada.Ler();
            Postar(new Dictionary<string, object>
            {
                { "tipo", "config" }, { "ponte", ponte.Endereco }, { "voz", voz.Porta }, { "servidor", servidor },
                { "versao", Program.Versao }, { "usuario", login?[0] }, { "senha", login?[1] },
            });
        }

        void Postar(Dictionary<string, object> m)
        {
            // Until the control exists, CoreWebView2 is null and the message is dropped without
            // error.
            web.CoreWebView2?.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(m));
        }

        /* Mensagens da página: login e linhas para o jogo; o resto só vai para o log. */
        internal void Receber(string json)
        {
            Dictionary<string, object> m;
            // JSON that does not parse into a dictionary is only logged as mensagem_invalida.
            try { m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch (Exception ex) { Log.Gravar("mensagem_invalida " + ex.Message); return; }
            string tipo = Campo(m, "tipo");
            if (tipo == "login")
            {
                string usuario = Campo(m, "usuario");
                // Only a JSON boolean true saves the password. A string "true", a 1 or a missing
                // key all erase whatever was saved.
                if (m.TryGetValue("lembrar", out var lembrar) && true.Equals(lembrar))
                    SenhaGuardada.Gravar(usuario, Campo(m, "senha"));
                else
                    SenhaGuardada.Apagar();
                // The account is set for Entrada whether or not the password was remembered.
                Entrada.DefinirConta(usuario, Campo(m, "servidor"));
            }
            else if (tipo == "voz") voz.ParaJogo(Campo(m, "linha"));
            else Log.Gravar("mensagem_ignorada " + (json.Length > 200 ? json.Substring(0, 200) : json));
        }

        static string Campo(Dictionary<string, object> m, string k)
        {
            // A null dictionary, a missing key or a null value all give "". Other values go
            // through Convert.ToString, so a number 5 becomes "5".
            return m != null && m.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
        }

        /* Versão nova no servidor: baixa, troca os arquivos e dá lugar ao launcher novo. */
        async void VerificarAtualizacao()
        {
            // Records whether the label was shown, so an error hides it only if this update had
            // shown it.
            bool avisou = false;
            try
            {
                var atualizador = new Atualizador(servidor);
                Atualizador.Info info = await atualizador.Verificar();
                // Returns silently unless the server version is newer; for example 2.4.10 beats
                // 2.4.7.
                if (!Atualizador.MaisNova(info.Versao, Program.Versao)) return;
                Log.Gravar("atualizacao " + info.Versao);
                Avisar(info.Mensagem);
                avisou = true;
                // os argumentos deste launcher seguem para o novo, que já ganha o seu --reaberto
                var args = Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--reaberto");
                // Progress may be reported off the UI thread, so the label update goes through
                // BeginInvoke and shows, for example, "Atualizando 40%".
                await atualizador.Aplicar(info, pct => BeginInvoke((Action)(() => Avisar(info.Mensagem + " " + pct + "%"))),
                    string.Join(" ", args));
                // Closing after Aplicar fires FormClosed, which stops the voice and the bridge.
                Close();
            }
            catch (Exception ex)
            {
                Log.Gravar("atualizacao_erro " + ex.Message);
                _ = Entrada.Enviar("atualizacao_erro", ex.Message);
                if (avisou) aviso.Visible = false;
            }
        }

        void Avisar(string texto)
        {
            aviso.Text = texto;
            aviso.Visible = true;
        }
    }
}
