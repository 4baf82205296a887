/*
 * Provides the fixtures the launcher tests share: a loopback HTTP server and a temporary scenario
 * built around it. The server serves a folder and understands simple Range requests. For each
 * object request it records the Range header in Faixas and takes the next scripted failure from
 * Falhas. A test creates a Cenario and calls Publicar, which writes the signed manifest and
 * objects into the served folder. It then calls Atualizar to run the launcher's fetch, plan and
 * execute steps against that server. Dispose closes the server and removes the whole temporary
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AldaZo.Launcher;

namespace AldaZo.Testes
{
    /// <summary>Servidor HTTP dos testes: serve uma pasta com Range e erra de proposito quando pedido.</summary>
    public class ServidorTeste : IDisposable
    {
        /// <summary>
        /// FaixaErrada answers 206 with a Content-Range starting at 0 while the body still starts
        /// at the asked offset. Inteiro200 ignores the Range and sends the whole file. Recusa416
        /// answers 416 with no body. Corrompido flips one byte in the middle.
        /// </summary>
        public enum Falha { FaixaErrada, Inteiro200, Recusa416, Corrompido }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly string pasta;
        public readonly string Url;
        /// <summary>Falhas para os proximos pedidos de objetos, uma por pedido.</summary>
        public readonly Queue<Falha> Falhas = new Queue<Falha>();
        /// <summary>Cabecalho Range de cada pedido de objeto ("" sem Range).</summary>
        public readonly List<string> Faixas = new List<string>();

        public ServidorTeste(string pasta)
        {
            this.pasta = pasta;
            // Port 0 lets the system pick a free loopback port; the TCP listener is stopped only
            // so HttpListener can take that port under a localhost prefix.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int porta = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            Url = "http://localhost:" + porta + "/";
            ouvinte.Prefixes.Add(Url);
            ouvinte.Start();
            Task.Run(() => Atender());
        }

        private void Atender()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the loop. Errors
                // while answering are swallowed so one bad request does not stop the serving task,
                // and the response is closed in every case.
                try { c = ouvinte.GetContext(); } catch { return; }
                try { Responder(c); } catch { }
                try { c.Response.Close(); } catch { }
            }
        }

        private void Responder(HttpListenerContext c)
        {
            string arq = Path.Combine(pasta, c.Request.Url.AbsolutePath.TrimStart('/'));
            if (!File.Exists(arq)) { c.Response.StatusCode = 404; return; }
            byte[] dados = File.ReadAllBytes(arq);
            string faixa = c.Request.Headers["Range"] ?? "";
            // Only the open form bytes=N- is read: "bytes=51200-" gives 51200, and no Range gives
            // 0.
            long de = faixa.StartsWith("bytes=") ? long.Parse(faixa.Substring(6).TrimEnd('-')) : 0;
            Falha? falha = null;
            // Failures and recorded ranges apply only to /objetos/ paths, so fetching the manifest
            // or status files never consumes a queued failure.
            if (c.Request.Url.AbsolutePath.StartsWith("/objetos/"))
                lock (Falhas)
                {
                    Faixas.Add(faixa);
                    if (Falhas.Count > 0) falha = Falhas.Dequeue();
                }
            if (falha == Falha.Recusa416) { c.Response.StatusCode = 416; return; }
            if (falha == Falha.Inteiro200) de = 0;
            if (falha == Falha.Corrompido) { dados = (byte[])dados.Clone(); dados[dados.Length / 2] ^= 0xff; }
            if (de > 0)
            {
                c.Response.StatusCode = 206;
                // Example: a 204800-byte object asked from 51200 gets "bytes 51200-204799/204800",
                // or "bytes 0-204799/204800" under FaixaErrada, while the body is the last 153600
                // bytes either way.
                long ini = falha == Falha.FaixaErrada ? 0 : de;
                c.Response.Headers["Content-Range"] = "bytes " + ini + "-" + (dados.Length - 1) + "/" + dados.Length;
            }
            c.Response.ContentLength64 = dados.Length - de;
            c.Response.OutputStream.Write(dados, (int)de, (int)(dados.Length - de));
        }

        public void Dispose() { ouvinte.Close(); }
    }

    /// <summary>Uma pasta temporaria com o servidor, o jogo publicado e a raiz de teste do launcher.</summary>
    public class Cenario : IDisposable
    {
        public static readonly string Repo = AcharRepo();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "selnovan-teste-" + Guid.NewGuid().ToString("N"));
        public readonly string Servido, Fonte, Raiz;
        public readonly ServidorTeste Http;
        public readonly Config Cfg;
        public readonly Instalacao Inst;

        public Cenario()
        {
            Servido = Path.Combine(Dir, "servidor");
            Fonte = Path.Combine(Dir, "fonte");
            Raiz = Path.Combine(Dir, "raiz");
            Directory.CreateDirectory(Servido);
            Directory.CreateDirectory(Path.Combine(Fonte, "dados", "copia"));
            Http = new ServidorTeste(Servido);
            Cfg = new Config { Downloads = new Uri(Http.Url) };
            Inst = new Instalacao(Raiz, false);
            // um arquivo que comprime (vira .gz), um que nao comprime e duas copias do mesmo conteudo
            File.WriteAllText(Path.Combine(Fonte, "roteiro.txt"), string.Concat(Enumerable.Repeat("o ferreiro de ambar conta historias\n", 3000)));
            byte[] aleatorio = new byte[200 * 1024];
            new Random(3).NextBytes(aleatorio);
            File.WriteAllBytes(Path.Combine(Fonte, "dados", "mundo.pak"), aleatorio);
            File.WriteAllBytes(Path.Combine(Fonte, "dados", "copia", "mundo.pak"), aleatorio);
        }

        private static string AcharRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public void Publicar(long serie, string canal = "beta", string launcher = null, string versaoLauncher = null)
        {
            // The version text is "0." plus the series and the executable is roteiro.txt. Each
            // call rewrites manifesto.json, while objects from earlier calls stay in the served
            // folder.
            Publicador.Publicador.Publicar(Fonte, Servido, canal, serie, "0." + serie, "Beta", "roteiro.txt", launcher, versaoLauncher, ChavePrivada);
        }

        public static string ChavePrivada { get { return File.ReadAllText(Path.Combine(Repo, "stubs", "publicador", "chave_teste.privada")); } }

        public string Manifesto
        {
            get { return File.ReadAllText(Path.Combine(Servido, "manifesto.json")); }
            set { File.WriteAllText(Path.Combine(Servido, "manifesto.json"), value); }
        }

        public async Task<Atualizador> Atualizar(bool reparar = false)
        {
            Atualizador at = new Atualizador(Cfg, Inst);
            var m = await at.ObterManifesto(CancellationToken.None);
            // The launcher's own order: fetch and verify the manifest, plan against the install
            // root, then execute. The Atualizador is returned so tests can read its counters.
            await at.Executar(m, at.Planejar(m, reparar, CancellationToken.None), CancellationToken.None);
            return at;
        }

        public string Jogo(string rel) { return Path.Combine(Inst.Jogo, rel.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>O launcher de verdade (o exe do build) num processo proprio, como o README o abre.</summary>
        public static Process Launcher(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            // Puts stubs/bin ahead of PATH, colon-separated as on Unix, so commands the launcher
            // starts are looked up there first.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(psi);
        }

        public void Dispose()
        {
            Http.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
