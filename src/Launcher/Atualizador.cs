/*
 * Checks a JSON manifest on the configured server and, when asked, replaces the application folder
 * with a newer package. Verificar reads the manifest into an Info. The caller compares its Versao
 * using MaisNova and hands the same Info to Aplicar. Aplicar downloads the zip into a fresh temp
 * folder, checks its SHA-256 against the manifest, finds the folder holding DorvoLin.exe, copies
 * its files over Program.PastaApp and starts the new executable. Files that cannot be deleted are
 * renamed to .old, and LimparSobras removes them on a later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorvoLin.Launcher
{
    /// <summary>
    /// Atualização do pacote pelo próprio aplicativo.
    ///
    /// O servidor publica launcher.json com a versão, o zip e o SHA-256.
    /// </summary>
    internal sealed class Atualizador
    {
        public const string Manifesto = "/pc/launcher.json";
        /// <summary>
        /// One client is shared by every instance and serves both the manifest and the package; the
        /// ten-minute timeout leaves room for slow package transfers.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        readonly string servidor;
        public Atualizador(string servidor) { this.servidor = servidor; }

        public sealed class Info
        {
            public string Versao, Zip, Sha256, Mensagem;
            public long Tamanho;
        }

        public async Task<Info> Verificar()
        {
            // The ticks in the query make each request URL unique, so a cache along the way cannot
            // return an earlier manifest.
            string txt = await Http.GetStringAsync(servidor + Manifesto + "?t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false);
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt);
            // Sha256 is upper-cased because Aplicar compares it with BitConverter.ToString output,
            // which is upper-case hex.
            var i = new Info
            {
                Versao = campo("version"), Zip = campo("zip"),
                Sha256 = campo("sha256").ToUpperInvariant(), Mensagem = campo("message"),
            };
            // A missing or non-numeric size leaves Tamanho at 0, and Aplicar then relies on
            // Content-Length alone for progress.
            long.TryParse(campo("size"), out i.Tamanho);
            // Only version is required here; an empty sha256 or zip passes and is rejected later
            // by Aplicar's own checks.
            if (i.Versao == "") throw new InvalidDataException("launcher.json sem version");
            return i;

            // Missing keys and JSON null both become "", and other values are turned into text, so
            // no Info string is ever null.
            string campo(string k) { return m.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : ""; }
        }

        /// <summary>Compara parte a parte como números; parte ausente ou inválida vale 0.</summary>
        public static bool MaisNova(string remota, string local)
        {
            // Example: "1.2.10" against "1.2.9" is decided at the third part, where 10 > 9, so it
            // returns true. "1.2" against "1.2.0" pads the missing part with 0, finds no
            // difference and returns false.
            var r = remota.Split('.'); var l = local.Split('.');
            for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
            {
                int a = i < r.Length && int.TryParse(r[i], out var x) ? x : 0;
                int b = i < l.Length && int.TryParse(l[i], out var y) ? y : 0;
                // The first differing part decides, and equal versions fall through to false, so
                // only a strictly higher remote counts as newer.
                if (a != b) return a > b;
            }
            return false;
        }

        /// <summary>
        /// Baixa, confere o SHA-256 contra o manifesto e confere que veio o
        /// DorvoLin.exe antes de copiar qualquer coisa por cima do que funciona.
        /// O arquivo que não dá para apagar é posto de lado com .old; depois
        /// reabre o novo.
        /// </summary>
        public async Task Aplicar(Info info, Action<int> progresso, string argumentos)
        {
            // o zip vem do mesmo servidor; nunca seguir a URL inteira
            if (!info.Zip.StartsWith("/") || info.Zip.StartsWith("//"))
                throw new InvalidDataException("endereco do pacote fora do servidor");
            // The digest must be 64 hex characters, and this is checked before any download, so a
            // manifest without one never creates the temp folder.
            if (info.Sha256.Length != 64) throw new InvalidDataException("launcher.json sem sha256");
            // Each call gets its own folder, named with eight hex characters from a new GUID,
            // holding the zip and its extracted copy.
            string tmp = Path.Combine(Path.GetTempPath(), "DorvoLin-PC-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            string zip = Path.Combine(tmp, "pacote.zip");
            string app = Program.PastaApp;

            // o que falhar no caminho não deixa o pacote baixado no temp
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in chunks instead of being held in memory.
                using (var resp = await Http.GetAsync(servidor + info.Zip + "?v=" + Uri.EscapeDataString(info.Versao),
                    HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // Content-Length takes priority over the manifest size; if both are missing,
                    // the percentage stays 0 throughout.
                    long total = resp.Content.Headers.ContentLength ?? info.Tamanho, lido = 0;
                    using (var fluxo = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var saida = File.Create(zip))
                    {
                        var b = new byte[81920]; int n, ultimo = -1;
                        while ((n = await fluxo.ReadAsync(b, 0, b.Length).ConfigureAwait(false)) > 0)
                        {
                            saida.Write(b, 0, n); lido += n;
                            // Example: 2,000,000 of 8,000,000 bytes gives 25. After
                            // ConfigureAwait(false), progresso may run on a thread-pool thread, so
                            // a UI callback must marshal itself.
                            int pct = total > 0 ? (int)(lido * 100 / total) : 0;
                            // The callback fires only when the whole percentage changes, so it
                            // runs at most about 101 times however many chunks arrive.
                            if (pct != ultimo) { ultimo = pct; progresso(pct); }
                        }
                    }
                }

                // Hashing reads the finished file back from disk after the writing stream has
                // closed, and a mismatch throws before anything is extracted.
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(zip))
                {
                    // BitConverter yields pairs like "AB-CD"; removing the dashes gives the same
                    // 64-character form that Verificar stored.
                    var h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    if (h != info.Sha256) throw new InvalidDataException("SHA-256 diferente (" + h + ")");
                }

                string novo = Path.Combine(tmp, "novo");
                ZipFile.ExtractToDirectory(zip, novo);
                // o zip pode ter uma pasta na raiz
                string raiz = File.Exists(Path.Combine(novo, "DorvoLin.exe")) ? novo : null;
                // Only the root and its immediate subfolders are searched, and the first subfolder
                // holding DorvoLin.exe wins.
                if (raiz == null)
                    foreach (var d in Directory.GetDirectories(novo))
                        if (File.Exists(Path.Combine(d, "DorvoLin.exe"))) { raiz = d; break; }
                if (raiz == null) throw new InvalidDataException("pacote sem DorvoLin.exe");

                foreach (var f in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories))
                {
                    // Cutting off the raiz prefix and its separator gives the package-relative
                    // path, such as "lib\x.dll", which is recreated under app.
                    string rel = f.Substring(raiz.Length).TrimStart('\\', '/');
                    // servidor.txt é da máquina, não do pacote
                    if (rel.Equals("servidor.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    string alvo = Path.Combine(app, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(alvo));
                    // When the delete throws, the old file is renamed with the current ticks plus
                    // .old so the name is free for the copy; the ticks keep repeated updates from
                    // colliding on one name.
                    if (File.Exists(alvo))
                    {
                        try { File.Delete(alvo); }
                        catch { File.Move(alvo, alvo + "." + DateTime.Now.Ticks + ".old"); }
                    }
                    File.Copy(f, alvo);
                }
            }
            catch { try { Directory.Delete(tmp, true); } catch { } throw; }
            // Reached only after every file has been copied.
            Log.Gravar("ATUALIZACAO_PC_OK " + info.Versao);
            // A cleanup failure here is ignored so it cannot block the restart.
            try { Directory.Delete(tmp, true); } catch { }
            // Starts the new DorvoLin.exe from the app folder with the caller's arguments plus
            // --reaberto; an empty argumentos trims down to just "--reaberto". Nothing here ends
            // the current process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(app, "DorvoLin.exe"),
                Arguments = (argumentos + " --reaberto").Trim(),
                WorkingDirectory = app,
                UseShellExecute = false,
            });
        }

        /// <summary>Apaga os restos .old de uma troca anterior.</summary>
        public static void LimparSobras()
        {
            try
            {
                // Every *.old under the app folder is targeted. A file that is still locked stays
                // for the next call, and a missing folder is swallowed by the outer catch.
                foreach (var f in Directory.GetFiles(Program.PastaApp, "*.old", SearchOption.AllDirectories))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
