/*
 * Tracks whether the local player is talking by combining two inputs. One is right Ctrl held while
 * this process's or the game's window is in front, polled every 40 ms. The other is the "fala
 * 1"/"fala 0" lines the game sends over a loopback TCP connection. aoFalar runs only when the
 * combined state flips. Ligar opens the listener on the first free of two ports and starts the
 * poll; Desligar stops both and reports silence. The newest game connection is held in jogo under
 * trava for ParaJogo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace DorvoLin
{
    /// <summary>
    /// Estado de fala do próprio jogador: a tecla apertada com a janela em foco
    /// ou o aviso que o jogo manda pela porta local.
    /// </summary>
    internal sealed class VozLocal
    {
        public const int PortaBase = 47831;

        readonly Action<bool> aoFalar;
        TcpListener escuta;
        NetworkStream jogo;          // o jogo conectado, para devolver linhas
        readonly object trava = new object();
        /// <summary>
        /// Atender calls this from socket threads to set jogoApertado; the default runs the action
        /// inline there, so an owner that wants aoFalar on its UI thread replaces it.
        /// </summary>
        public Action<Action> Executar = a => a();
        /// <summary>
        /// A WinForms timer, so each Tick runs through the message loop of the thread that started
        /// it in Ligar.
        /// </summary>
        Timer tecla;
        bool teclaApertada;          // Ctrl direito com a janela do DorvoLin ou do jogo em foco
        bool jogoApertado;           // o jogo avisou que está falando
        bool falando;

        public VozLocal(Action<bool> aoFalar) { this.aoFalar = aoFalar; }
        /// <summary>
        /// Stays 0 while nothing is listening, including when both ports were already taken.
        /// </summary>
        public int Porta { get; private set; }

        /// <summary>Sobe a escuta e o monitor da tecla. Idempotente.</summary>
        public void Ligar(Func<int> pidJogo)
        {
            if (escuta == null)
            {
                // Tries PortaBase and the next port; a port in use throws SocketException and the
                // loop moves on. If neither binds, only the key poll starts.
                for (int p = PortaBase; p <= 47832 && escuta == null; p++)
                {
                    try { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); escuta = l; Porta = p; }
                    catch (SocketException) { }
                }
                // The accept loop runs on a background thread, so it does not keep the process
                // alive.
                if (escuta != null)
                    new Thread(Aceitar) { IsBackground = true, Name = "voz-local" }.Start();
            }
            if (tecla == null)
            {
                tecla = new Timer { Interval = 40 };
                tecla.Tick += (o, e) =>
                {
                    bool naOurives = false;
                    try
                    {
                        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                        // pidJogo returns 0 when there is no game; a failed lookup leaves
                        // naOurives false, so the key counts as released.
                        naOurives = (int)pid == Process.GetCurrentProcess().Id ||
                                    (pidJogo() != 0 && (int)pid == pidJogo());
                    }
                    catch { }
                    // The high bit of GetAsyncKeyState is set while the key is down at the moment
                    // of the call.
                    bool v = naOurives && (GetAsyncKeyState(0xA3) & 0x8000) != 0;  // VK_RCONTROL
                    // Only a change calls Atualizar, so holding the key produces one report rather
                    // than one per tick.
                    if (v != teclaApertada) { teclaApertada = v; Atualizar(); }
                };
                tecla.Start();
            }
        }

        public void Desligar()
        {
            tecla?.Stop(); tecla = null;
            // The flags are cleared and Atualizar runs before the sockets close, so a listener
            // that heard "speaking" now receives false.
            teclaApertada = jogoApertado = false;
            Atualizar();
            lock (trava) { try { jogo?.Close(); } catch { } jogo = null; }
            // Stopping the listener makes AcceptTcpClient throw, which ends Aceitar's loop.
            try { escuta?.Stop(); } catch { }
            escuta = null;
            Porta = 0;
        }

        /// <summary>Manda uma linha ao jogo conectado, se houver.</summary>
        public void ParaJogo(string linha)
        {
            // Empty lines and lines over 2000 characters are dropped; CR and LF become spaces so
            // each call is exactly one line on the wire.
            if (string.IsNullOrEmpty(linha) || linha.Length > 2000) return;
            var bruto = Encoding.UTF8.GetBytes(linha.Replace("\r", " ").Replace("\n", " ") + "\n");
            // A failed write forgets the connection, and later calls do nothing until the game
            // connects again.
            lock (trava) { try { jogo?.Write(bruto, 0, bruto.Length); } catch { jogo = null; } }
        }

        void Atualizar()
        {
            // Either source alone means speaking; aoFalar fires only when this combined value
            // changes.
            bool v = teclaApertada || jogoApertado;
            if (v == falando) return;
            falando = v;
            aoFalar(v);
        }

        void Aceitar()
        {
            // The listener is read once here; the loop ends through the exception from the stopped
            // listener, not through l becoming null.
            var l = escuta;
            while (l != null)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { break; }
                // Each connection gets its own background thread, so a new game connection is
                // served while an older one is still open.
                new Thread(() => Atender(c)) { IsBackground = true, Name = "voz-jogo" }.Start();
            }
        }

        /// <summary>
        /// O jogo manda cada mudança de estado do microfone como uma linha UTF-8:
        ///   fala 1      fala 0
        /// </summary>
        void Atender(TcpClient c)
        {
            NetworkStream s = null;
            using (c)
            try
            {
                c.NoDelay = true;
                s = c.GetStream();
                var linha = new StringBuilder();
                var buf = new byte[256];
                bool primeira = true;
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Each byte becomes one char. A newline or NUL ends the line, and
                        // characters past the 200th are dropped until it ends.
                        char ch = (char)buf[i];
                        if (ch != '\n' && ch != '\0') { if (linha.Length < 200) linha.Append(ch); continue; }
                        string t = linha.ToString().Trim();
                        linha.Clear();

                        // Only the first line may ask for the policy. The reply allows ports
                        // PortaBase to PortaBase+1 and ends in NUL, and the return closes the
                        // connection without touching jogo.
                        if (primeira && t.StartsWith("<policy-file-request"))
                        {
                            var p = Encoding.ASCII.GetBytes(
                                "<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"" +
                                PortaBase + "-" + (PortaBase + 1) + "\"/></cross-domain-policy>\0");
                            s.Write(p, 0, p.Length);
                            return;
                        }
                        // Any other first line makes this the current connection and closes the
                        // earlier one, so ParaJogo writes only to the newest game.
                        if (primeira)
                        {
                            lock (trava) { try { jogo?.Close(); } catch { } jogo = s; }
                            primeira = false;
                        }

                        // Any other text is ignored; the state change is handed to Executar.
                        if (t == "fala 1" || t == "fala 0")
                        {
                            bool v = t == "fala 1";
                            Executar(() => { jogoApertado = v; Atualizar(); });
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            finally
            {
                // a conexão que outra tomou não apaga a fala da nova
                bool atual;
                // If a newer connection has already taken jogo, this one ending leaves its state
                // alone; otherwise the game's flag is cleared so a dropped connection cannot leave
                // the player speaking.
                lock (trava) { atual = jogo == null || jogo == s; }
                if (atual) Executar(() => { jogoApertado = false; Atualizar(); });
            }
        }

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    }
}
