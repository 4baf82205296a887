/*
 * Runs one test per launcher job through the launcher's own code: updating from a signed manifest,
 * repairing, reading config, installing and uninstalling, self-replacement, and the captured
 * window. The update, repair, config and install tests work in-process, with a Cenario where they
 * need a server. The last two start the built launcher under mono in a separate process and judge
 * it by files, its log and a screenshot. Waits are polling loops with fixed caps.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldaZo.Comum;
using AldaZo.Launcher;
using Xunit;

namespace AldaZo.Testes
{
    /// <summary>Um teste por trabalho do launcher, pelo codigo dele, juntado como o programa junta.</summary>
    public class TestesTrabalhos
    {
        [Fact]
        public async Task AtualizaDoManifestoAssinadoEDepoisNaoConfereNada()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(1);
                Atualizador at = await c.Atualizar();
                Assert.Equal(3, at.Baixados);
                foreach (string rel in new[] { "roteiro.txt", "dados/mundo.pak", "dados/copia/mundo.pak" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(c.Fonte, rel)), File.ReadAllBytes(c.Jogo(rel)));
                Assert.Equal(1, Estado.Carregar(c.Inst.ArquivoEstado).Serie);
                // gz e puro, e o mesmo conteudo baixado uma vez so
                Assert.Equal(2, c.Http.Faixas.Count);
                Assert.NotEmpty(Directory.GetFiles(c.Servido, "*.gz", SearchOption.AllDirectories));

                Atualizador segunda = await c.Atualizar();
                Assert.Equal(0, segunda.Baixados);
                // Right after a run the saved state matches every file, so the second run
                // downloads nothing and hashes nothing: ConferirTotal is 0 bytes.
                Assert.Equal(0, segunda.ConferirTotal);

                // o mesmo sha com e sem gz, baixados juntos: cada um no seu arquivo temporario
                byte[] puro = File.ReadAllBytes(Path.Combine(c.Fonte, "dados", "mundo.pak"));
                string sha = Hash.Sha256Arquivo(Path.Combine(c.Fonte, "dados", "mundo.pak"), null);
                string objeto = "objetos/" + sha.Substring(0, 2) + "/" + sha;
                // The publisher stored mundo.pak plain, so a gz copy of the same content is
                // written by hand beside it with .gz added.
                using (var gz = new GZipStream(File.Create(Path.Combine(c.Servido, objeto + ".gz")), CompressionMode.Compress))
                    gz.Write(puro, 0, puro.Length);
                // The lambda's gz (0 or 1) picks the plain or the .gz object. BytesDownload is
                // read from the served file's size so it matches what the server sends.
                string[] prontos = await Task.WhenAll(new[] { 0, 1 }.Select(gz => segunda.BaixarObjeto(new ArquivoManifesto
                {
                    Caminho = "dados/mundo.pak", Sha256 = sha, Tamanho = puro.Length, Gz = gz, Objeto = objeto + (gz > 0 ? ".gz" : ""),
                    BytesDownload = new FileInfo(Path.Combine(c.Servido, objeto + (gz > 0 ? ".gz" : ""))).Length
                }, CancellationToken.None)));
                Assert.NotEqual(prontos[0], prontos[1]);
                foreach (string pronto in prontos) Assert.Equal(puro, File.ReadAllBytes(pronto));
            }
        }

        [Fact]
        public async Task ReparoBaixaOAlteradoEApagaOEstranho()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(1);
                await c.Atualizar();
                byte[] b = File.ReadAllBytes(c.Jogo("dados/mundo.pak"));
                // Flipping one bit keeps the size, so only the hash shows the change. The copy
                // under dados/copia is untouched, so one file is downloaded and the player's extra
                // file is the one deletion.
                b[10] ^= 1;
                File.WriteAllBytes(c.Jogo("dados/mundo.pak"), b);
                File.WriteAllText(c.Jogo("dados/estranho.txt"), "do jogador");

                Atualizador at = await c.Atualizar(true);
                Assert.Equal(1, at.Baixados);
                Assert.Equal(1, at.Apagados);
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Fonte, "dados", "mundo.pak")), File.ReadAllBytes(c.Jogo("dados/mundo.pak")));
                Assert.False(File.Exists(c.Jogo("dados/estranho.txt")));
            }
        }

        [Fact]
        public void LauncherJsonAoLadoDoExeVenceOEmbutidoChaveAChave()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selnovan-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "launcher.json"),
                "{\"canal\":\"alfa\",\"downloads\":\"http://localhost:8377/d\",\"status\":\"http://exemplo.com/s.json\"}");
            Config cfg = Config.Carregar(dir);
            // The folder is deleted before the asserts, so everything checked was already read by
            // Carregar.
            Directory.Delete(dir, true);

            Assert.Equal("alfa", cfg.Canal);
            Assert.Equal(4, cfg.Paralelos);   // do embutido
            // The downloads address gains a trailing slash. status is http to a non-local host, so
            // it becomes null with a warning instead of failing the load.
            Assert.Equal("http://localhost:8377/d/", cfg.Downloads.AbsoluteUri);
            Assert.Null(cfg.Status);
            Assert.Contains(cfg.Avisos, a => a.StartsWith("status: endereco recusado"));
        }

        [Fact]
        public void InstalaEDesinstalaNumaRaizDeTeste()
        {
            using (Cenario c = new Cenario())
            {
                // stubs/bin goes ahead of PATH for this whole test process, so commands started by
                // the install are found there first.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Cenario.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
                Instalacao inst = new Instalacao(c.Raiz, true);
                inst.Instalar("0.1");
                Assert.True(File.Exists(inst.ExeInstalado));
                Assert.True(Directory.Exists(inst.Jogo));
                Assert.True(Instalacao.ChaveDesinstalacaoExiste());
                File.WriteAllText(inst.ArquivoEstado, "{}");

                inst.Desinstalar(false);
                Assert.False(Instalacao.ChaveDesinstalacaoExiste());
                Assert.False(Directory.Exists(inst.Jogo));
                Assert.False(File.Exists(inst.ArquivoEstado));
                // o ajudante (cmd.exe) leva a raiz inteira logo depois
                for (int i = 0; i < 100 && Directory.Exists(c.Raiz); i++) Thread.Sleep(100);
                // The loop above gives the root up to 100 waits of 100 ms, 10 s in all, to
                // disappear.
                Assert.False(Directory.Exists(c.Raiz));
            }
        }

        [Fact]
        public void LauncherInstaladoSeTrocaPeloDoManifestoEReabre()
        {
            using (Cenario c = new Cenario())
            {
                Directory.CreateDirectory(c.Raiz);
                string exe = Path.Combine(c.Raiz, Instalacao.NomeExe);
                // The built assembly itself becomes the installed launcher in the test root.
                File.Copy(typeof(Instalacao).Assembly.Location, exe);
                // o "novo" launcher: a mesma versao com outros bytes tambem troca
                string novo = Path.Combine(c.Dir, Instalacao.NomeExe);
                File.WriteAllBytes(novo, File.ReadAllBytes(exe).Concat(new byte[] { 1, 2, 3 }).ToArray());
                c.Publicar(1, launcher: novo, versaoLauncher: Atualizador.VersaoPropria);
                // launcher.json beside the installed exe points downloads at the test server.
                File.WriteAllText(Path.Combine(c.Raiz, "launcher.json"), "{\"downloads\":\"" + c.Http.Url + "\"}");

                // The finally block runs pkill -f on the root path, killing every process whose
                // command line holds it, so no relaunched launcher outlives the test.
                try
                {
                    // The first process gets 60 s to exit; afterwards the installed exe must hold
                    // the new bytes.
                    using (var p = Cenario.Launcher(exe, "--raiz \"" + c.Raiz + "\" --captura x.png --captura-apos 60"))
                        Assert.True(p.WaitForExit(60000));
                    Assert.Equal(File.ReadAllBytes(novo), File.ReadAllBytes(exe));
                    // o novo abriu e, ao abrir, apagou o .antigo
                    string log = Path.Combine(c.Raiz, "launcher.log");
                    Func<int> inicios = () => File.ReadAllLines(log).Count(l => l.Contains(" INICIO "));
                    // Polls the log up to 300 times at 100 ms, 30 s in all, for a second " INICIO
                    // " line, one being written per launcher start.
                    for (int i = 0; i < 300 && inicios() < 2; i++) Thread.Sleep(100);
                    // sem o segundo INICIO, a mensagem mostra o log e os processos que citam a raiz
                    Assert.True(inicios() == 2, File.ReadAllText(log) + string.Join("\n", Directory.GetDirectories("/proc")
                        .Select(d => { try { return File.ReadAllText(d + "/cmdline").Replace('\0', ' '); } catch { return ""; } })
                        .Where(l => l.Contains(c.Raiz))));
                    Assert.False(File.Exists(exe + ".antigo"));
                    Assert.Contains("LAUNCHER trocado", File.ReadAllText(log));
                }
                finally { System.Diagnostics.Process.Start("pkill", "-f \"" + c.Raiz + "\"").WaitForExit(); }
            }
        }

        [Fact]
        public void JanelaComNovidadesEStatusECapturada()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(1);
                File.WriteAllText(Path.Combine(c.Servido, "status.json"), "{\"online\":true,\"jogadores\":7,\"mensagem\":\"ok\"}");
                File.WriteAllText(Path.Combine(c.Servido, "novidades.json"), "{\"novidades\":[{\"titulo\":\"Novo\",\"texto\":\"t\"}]}");
                string pasta = Path.Combine(c.Dir, "build");
                Directory.CreateDirectory(pasta);
                string exe = Path.Combine(pasta, Instalacao.NomeExe);
                File.Copy(typeof(Instalacao).Assembly.Location, exe);
                // launcher.json in the build folder sends downloads, status and news to the test
                // server. All are http on localhost, so no AVISO is expected in the log.
                File.WriteAllText(Path.Combine(pasta, "launcher.json"), "{\"downloads\":\"" + c.Http.Url + "\",\"status\":\"" + c.Http.Url +
                    "status.json\",\"novidades\":\"" + c.Http.Url + "novidades.json\"}");
                string png = Path.Combine(c.Dir, "janela.png");

                using (var p = Cenario.Launcher(exe, "--raiz \"" + c.Raiz + "\" --captura \"" + png + "\" --captura-apos 4"))
                {
                    Assert.True(p.WaitForExit(60000));
                    Assert.Equal(0, p.ExitCode);
                }
                // The test placed the exe and launcher.json only in the build folder, so finding
                // them in the root shows the launcher copied them there.
                Assert.True(File.Exists(Path.Combine(c.Raiz, Instalacao.NomeExe)));
                Assert.True(File.Exists(Path.Combine(c.Raiz, "launcher.json")));
                string ultima = File.ReadAllLines(Path.Combine(c.Raiz, "launcher.log")).Last();
                // The last log line must be the capture taken once the phase reached Pronto.
                Assert.Contains("CAPTURA " + png + " fase=Pronto", ultima);
                Assert.DoesNotContain("AVISO", File.ReadAllText(Path.Combine(c.Raiz, "launcher.log")));
                using (Bitmap b = new Bitmap(png))
                {
                    Assert.Equal(new Size(960, 580), b.Size);
                    Color ponto = b.GetPixel(646, 88);   // a bolinha do status: verde = no ar
                    // A loose colour check: green above 150 and red below 150, with the pixel
                    // printed on failure.
                    Assert.True(ponto.G > 150 && ponto.R < 150, ponto.ToString());
                }
            }
        }
    }
}
