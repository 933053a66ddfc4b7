// Substituto (stand-in) do runtime Microsoft Edge WebView2, que só existe no Windows.
// Só os membros que o DorvoLin chama, com os nomes do pacote de verdade. Não desenha página
// nenhuma: mostra em linhas de texto o endereço navegado, o arquivo que o mapeamento dá para
// ele e cada mensagem mandada à página, e escreve as mesmas linhas na saída padrão. O que se
// digita na caixa de baixo vai, no Enter, ao launcher como a mensagem (JSON) da página.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment() { }

        /// <summary>
        /// Ignores browserExecutableFolder and never looks for a runtime; it fails only if the data
        /// folder cannot be created. The real method throws when the WebView2 Runtime is missing.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return "substituto " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 controle;
        readonly Dictionary<string, string> pastas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(WinForms.WebView2 controle) { this.controle = controle; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Returns this process's own id, whereas the real control returns the id of its separate
        /// browser process.
        /// </summary>
        public uint BrowserProcessId { get { return (uint)Process.GetCurrentProcess().Id; } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            pastas[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            string arq = pastas.TryGetValue(u.Host, out var pasta)
                ? Path.Combine(pasta, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')) : null;
            controle.Escrever("navegou " + uri + " -> " +
                (arq == null ? "sem mapeamento" : arq + (File.Exists(arq) ? " (existe)" : " (ausente)")));
            controle.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        /// <summary>
        /// Only writes the message as a line; no page receives it, unlike the real control.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            controle.Escrever("mensagem " + webMessageAsJson);
        }

        internal void Receber(string json)
        {
            controle.Escrever("pagina " + json);
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly ListBox linhas = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        readonly TextBox caixa = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(linhas);
            Controls.Add(caixa);
            caixa.KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                string t = caixa.Text;
                caixa.Clear();
                CoreWebView2.Receber(t);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void Escrever(string linha)
        {
            Console.WriteLine(linha);
            linhas.Items.Add(linha);
        }
    }
}
