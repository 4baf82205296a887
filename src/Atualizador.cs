using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    /// <summary>
    /// O coração: pega a instalação do jogo do jeito que ela está no disco e faz
    /// passar a ser EXATAMENTE a do manifesto, baixando só o diferente.
    ///
    /// Passo a passo de uma atualização:
    ///   1. baixa o manifesto e CHECA A ASSINATURA (ou para aqui, antes de tocar no
    ///      disco);
    ///   2. CONFERE cada arquivo do manifesto contra tamanho + sha256, procurando
    ///      primeiro no estado que ele guardou da última vez (estado.json): o que
    ///      já está bom não é lido de novo;
    ///   3. apaga o que sobrou que não é do manifesto (o jogo não pode sobrar lixo
    ///      que mude os reparos);
    ///   4. baixa de novo, em paralelo, os objetos que faltam — já descomprimidos e
    ///      verificados bit a bit. Objeto quebrado no meio do caminho RETOMA de onde
    ///      parou (HTTP Range / Content-Range), e mesmo um arquivo inteiro corrompido
    ///      por um repetidor doido é DESCARTADO e baixado do zero;
    ///   5. o estado é gravado a cada 2 segundos: se o launcher for fechado no meio
    ///      de um download de 6 GB, o próximo continua de onde parou.
    /// </summary>
    public class Atualizador
    {
        /// <summary>
        /// These codes are what FalhaAtualizacao carries, so callers can tell the kinds of failure
        /// apart.
        /// </summary>
        public const int OkCodigo = 0;
        public const int ErroRede = 10;
        public const int ErroManifesto = 11;   // recusado: assinatura/canal/ordem
        public const int ErroArquivo = 12;     // não conseguiu gravar no disco
        public const int ErroJogoAberto = 13;
        public const int ErroConfig = 14;

        private readonly Config cfg;
        private readonly Instalacao inst;
        private readonly Dictionary<string, byte[]> chaves;

        public Estado Estado;

        // ---- progresso (lido pela JanelaPrincipal, em outra thread) ----
        public long BytesTotal;     // bytes que falta baixar (depois da verificação)
        public long BytesFeitos;    // já baixados NESTA passada (inclui conferências)
        public long BytesRede;      // só o que veio pela internet (descartado ou não)
        public long ArquivosTotal;  // objetos a baixar
        public long ArquivosFeitos;
        public long ConferirTotal;  // bytes do disco a conferir
        public long ConferirFeitos;
        public int Retomados;       // downloads continuados de onde pararam
        public int Baixados;
        public int Apagados;
        public volatile string Etapa = "";

        public Atualizador(Config cfg, Instalacao inst)
        {
            this.cfg = cfg;
            this.inst = inst;
            chaves = Config.ChavesConfiaveis();
        }

        private void Zerar()
        {
            // BytesRede is not reset here, so it keeps adding up across passes within one
            // instance.
            Interlocked.Exchange(ref BytesTotal, 0);
            Interlocked.Exchange(ref BytesFeitos, 0);
            Interlocked.Exchange(ref ArquivosTotal, 0);
            Interlocked.Exchange(ref ArquivosFeitos, 0);
            Interlocked.Exchange(ref ConferirTotal, 0);
            Interlocked.Exchange(ref ConferirFeitos, 0);
            Retomados = Baixados = Apagados = 0;
        }

        // ===================================================================
        // Manifesto
        // ===================================================================
        public async Task<Manifesto> ObterManifesto(CancellationToken ct)
        {
            if (cfg.Downloads == null)
                throw new FalhaAtualizacao(ErroConfig, "endereço dos downloads não configurado (launcher.json)");
            Etapa = "Procurando atualizações...";
            // The changing tick value makes each query string unique, so a cache or CDN cannot
            // serve an older manifest.
            Uri url = cfg.UrlDe("manifesto.json?t=" + DateTime.UtcNow.Ticks);  // nunca cache
            string texto;
            try
            {
                texto = await Rede.Texto(url, 16 * 1024 * 1024, ct, 30).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                throw new FalhaAtualizacao(ErroRede,
                    "Não foi possível falar com o servidor de downloads (" + e.Message + ").");
            }
            Manifesto m;
            string chave;
            try
            {
                m = Manifesto.LerAssinado(texto, chaves, out chave);
            }
            catch (ManifestoRecusado e)
            {
                // o manifesto NÃO é confiável: nada a baixar, nada a apagar.
                Log.L("MANIFESTO RECUSADO: " + e.Message);
                throw new FalhaAtualizacao(ErroManifesto, "Atualização recusada: " + e.Message + ".");
            }
            if (!string.Equals(m.Canal, cfg.Canal, StringComparison.OrdinalIgnoreCase))
                throw new FalhaAtualizacao(ErroManifesto,
                    "Atualização recusada: manifesto do canal '" + m.Canal +
                    "', este launcher é do canal '" + cfg.Canal + "'.");
            // Estado carregado ANTES da conferência: manifesto mais velho que o
            // instalado é recusado (não baixa nada, não toca no estado). Jogo velho
            // que não guarda estado nenhum começa de série 0 e aceita qualquer uma.
            Estado = Estado.Carregar(inst.ArquivoEstado);
            // The series only ever moves forward. A manifest with an equal series is accepted,
            // which allows repairs and retries on the same release.
            if (m.Serie < Estado.Serie)
                throw new FalhaAtualizacao(ErroManifesto,
                    "Atualização recusada: o servidor mandou uma versão mais antiga que a instalada " +
                    "(série " + m.Serie + " < " + Estado.Serie + ").");
            Log.L("MANIFESTO ok chave=" + chave + " versao=" + m.Versao + " serie=" + m.Serie +
                  " arquivos=" + m.Arquivos.Count + " total=" + m.Total + " download=" + m.TotalDownload +
                  (m.Launcher != null ? " launcher=" + m.Launcher.Versao : ""));
            return m;
        }

        private string Destino(string caminho)
        {
            // The trailing separator matters: without it, a sibling folder such as "Jogo2" would
            // pass the prefix test for "Jogo". GetFullPath resolves any ".." first, so a manifest
            // path like "../x.dll" ends up outside the base and is refused before anything is
            // read, written or deleted.
            string baseDir = Path.GetFullPath(inst.Jogo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string dest = Path.GetFullPath(Path.Combine(inst.Jogo, caminho.Replace('/', Path.DirectorySeparatorChar)));
            // The comparison ignores case because Windows paths do. A refusal here is raised as a
            // manifest error, not a disk error.
            if (!dest.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new FalhaAtualizacao(ErroManifesto, "caminho fora da pasta do jogo: " + caminho);
            return dest;
        }

        // ===================================================================
        // Planejar: o que falta (e o que sobra para apagar)
        // ===================================================================
        public class Plano
        {
            public readonly List<ArquivoManifesto> Baixar = new List<ArquivoManifesto>();
            public readonly List<string> Apagar = new List<string>();      // do estado velho, sumiu do manifesto
            public readonly List<string> Estranhos = new List<string>();   // só no modo reparar
        }

        public Plano Planejar(Manifesto m, bool reparar, CancellationToken ct)
        {
            Zerar();
            Etapa = reparar ? "Conferindo todos os arquivos..." : "Conferindo a instalação...";
            var plano = new Plano();
            Directory.CreateDirectory(inst.Jogo);

            var esperados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ArquivoManifesto a in m.Arquivos) esperados.Add(a.Caminho);

            // 1) barato primeiro: o estado guarda (data + tamanho + sha256). Se o arquivo no
            //    disco tem esses três, ele está exato — NÃO é lido de novo. Logo depois de um
            //    download ou de reparar, nada é reconferido.
            var suspeitos = new List<Tuple<ArquivoManifesto, string>>();
            foreach (ArquivoManifesto a in m.Arquivos)
            {
                ct.ThrowIfCancellationRequested();
                string dest = Destino(a.Caminho);
                var fi = new FileInfo(dest);
                // When not repairing, a file whose date, size and sha match the saved state is
                // skipped without being read. In repair mode every file drops through to the
                // checks below.
                if (reparar || !Estado.Confere(a.Caminho, a.Sha256, fi))
                {
                    // A file of the right size still has to be hashed before it is trusted. A
                    // missing file, or one whose size differs, is downloaded at once without
                    // reading it.
                    if (fi.Exists && fi.Length == a.Tamanho)
                    {
                        suspeitos.Add(Tuple.Create(a, dest));
                        Interlocked.Add(ref ConferirTotal, a.Tamanho);
                    }
                    else
                        plano.Baixar.Add(a);   // ausente, tamanho errado ou sem estado: direto
                }
            }

            // 2) os suspeitos são os únicos arquivos lidos inteiros. Paralelo e limitado: no
            //    máximo 4 leituras ao mesmo tempo.
            var ruins = new ConcurrentBag<ArquivoManifesto>();
            var paralelo = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)),
                CancellationToken = ct
            };
            Parallel.ForEach(suspeitos, paralelo, t =>
            {
                string sha;
                try
                {
                    // Progress is reported during hashing so that ConferirFeitos moves up towards
                    // ConferirTotal while large files are read.
                    sha = Hash.Sha256Arquivo(t.Item2, n => Interlocked.Add(ref ConferirFeitos, n));
                }
                catch (IOException)
                {
                    sha = "";   // sumiu no meio da conferência
                }
                if (sha == t.Item1.Sha256)
                    Estado.Marcar(t.Item1.Caminho, sha, new FileInfo(t.Item2));
                else
                {
                    ruins.Add(t.Item1);
                    Log.L("CONFERIR diferente: " + t.Item1.Caminho);
                }
            });
            plano.Baixar.AddRange(ruins);

            // estado velho: o que o manifesto não lista mais é apagado
            foreach (string c in Estado.Caminhos())
                if (!esperados.Contains(c)) plano.Apagar.Add(c);
            // modo reparar: arquivos fora do manifesto dentro da pasta (coisa do jogador)
            if (reparar)
            {
                string baseDir = Path.GetFullPath(inst.Jogo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string f in Directory.GetFiles(inst.Jogo, "*", SearchOption.AllDirectories))
                {
                    // This gives the path relative to the game folder, using '/' as the manifest
                    // does. Example: base "C:\J\" and file "C:\J\d\a.pak" give "d/a.pak".
                    string rel = Path.GetFullPath(f).Substring(baseDir.Length).Replace(Path.DirectorySeparatorChar, '/');
                    // Paths already queued for deletion from the old state are left out, so
                    // nothing is deleted twice.
                    if (!esperados.Contains(rel) && !plano.Apagar.Contains(rel, StringComparer.OrdinalIgnoreCase))
                        plano.Estranhos.Add(rel);
                }
            }
            // grandes antes: o canal lento fica preenchido enquanto há o que pegar
            plano.Baixar.Sort((x, y) => y.BytesDownload.CompareTo(x.BytesDownload));

            Log.L("PLANO reparar=" + reparar + " baixar=" + plano.Baixar.Count +
                  " (" + plano.Baixar.Sum(x => x.BytesDownload) + " bytes) conferidos=" + suspeitos.Count +
                  " diferentes=" + ruins.Count + " apagar=" + plano.Apagar.Count +
                  " estranhos=" + plano.Estranhos.Count);
            return plano;
        }

        // ===================================================================
        // Executar
        // ===================================================================
        public async Task Executar(Manifesto m, Plano p, CancellationToken ct)
        {
            // The check runs before anything is deleted or replaced, so an open game is left
            // untouched.
            if (inst.JogoAberto(m.Executavel))
                throw new FalhaAtualizacao(ErroJogoAberto, "O jogo está aberto: feche-o para atualizar.");
            Directory.CreateDirectory(inst.Baixando);

            // 1) sobras
            foreach (string c in p.Apagar.Concat(p.Estranhos))
            {
                try
                {
                    string dest = Destino(c);
                    if (File.Exists(dest)) { File.Delete(dest); Apagados++; Log.L("APAGADO " + c); }
                    Estado.Tirar(c);
                    ApagarPastasVazias(Path.GetDirectoryName(dest));
                }
                catch (FalhaAtualizacao) { Estado.Tirar(c); }
                catch (Exception e) { Log.L("AVISO nao apaguei " + c + ": " + e.Message); }
            }

            // 2) grupos: cada objeto (sha + gz) uma vez, cópias dele para cada arquivo
            Interlocked.Exchange(ref ArquivosTotal, p.Baixar.Count);
            // The key is sha plus gz. Two manifest entries with the same content and the same
            // compression share one download, and each group is then written to every path in it.
            // Entries with the same sha but different gz become separate groups and separate
            // partial files.
            var grupos = p.Baixar.GroupBy(a => a.Sha256 + "|" + a.Gz).Select(g => g.ToList()).ToList();
            long totalDl = 0, jaBaixado = 0;
            foreach (var g in grupos)
            {
                ArquivoManifesto a = g[0];
                totalDl += a.BytesDownload;
                var parcial = new FileInfo(Parte(a));
                // A partial counts as progress only if it is not larger than the object. A larger
                // partial is discarded later in BaixarObjeto, so counting it here would push
                // BytesFeitos above BytesTotal.
                if (parcial.Exists && parcial.Length <= a.BytesDownload) jaBaixado += parcial.Length;
            }
            Interlocked.Exchange(ref BytesTotal, totalDl);
            Interlocked.Exchange(ref BytesFeitos, jaBaixado);

            if (p.Baixar.Count > 0)
            {
                Etapa = "Baixando...";
                Log.L("BAIXAR arquivos=" + p.Baixar.Count + " bytes=" + totalDl +
                      " ja_baixados=" + jaBaixado + " paralelos=" + cfg.Paralelos);
                // Only cfg.Paralelos groups download at the same time. Each task waits for a slot
                // before doing anything.
                var sem = new SemaphoreSlim(cfg.Paralelos);
                var salvar = Stopwatch.StartNew();
                Exception primeiro = null;
                var tarefas = grupos.Select(async g =>
                {
                    await sem.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // Once any group has failed, groups still waiting on the semaphore return
                        // without downloading. Groups already running are allowed to finish.
                        if (primeiro != null) return;
                        await BaixarGrupo(g, ct).ConfigureAwait(false);
                        Interlocked.Add(ref ArquivosFeitos, g.Count);
                        // The lock lets only one task at a time check and restart the timer, so
                        // the state is saved at most once every 2 seconds.
                        lock (salvar)
                            if (salvar.ElapsedMilliseconds > 2000)
                            {
                                salvar.Restart();
                                // A failed periodic save does not stop the downloads. The save in
                                // the finally block below tries again.
                                try { Estado.Salvar(inst.ArquivoEstado); } catch { }
                            }
                    }
                    catch (Exception e) { if (primeiro == null) primeiro = e; }
                    finally { sem.Release(); }
                }).ToArray();
                try
                {
                    await Task.WhenAll(tarefas).ConfigureAwait(false);
                }
                finally
                {
                    // gravado MESMO com erro ou cancelamento: quem fechou o launcher no
                    // 2 GB de 6 GB, ou caiu a internet, não perde o que entrou no estado
                    try { Estado.Salvar(inst.ArquivoEstado); } catch { }
                }
                if (primeiro != null)
                {
                    // Cancellation and FalhaAtualizacao are rethrown as they are, so the caller
                    // still sees the original error code. Any other exception is reported as a
                    // network error.
                    if (primeiro is OperationCanceledException) throw primeiro;
                    if (primeiro is FalhaAtualizacao) throw primeiro;
                    throw new FalhaAtualizacao(ErroRede, "Falha no download: " + primeiro.Message);
                }
            }

            // 3) ponteiro da instalação local
            Estado.Serie = m.Serie;
            Estado.Versao = m.Versao;
            Estado.Salvar(inst.ArquivoEstado);
            // o que sobrou na pasta temporária (foi tudo movido para o jogo)
            try { foreach (string f in Directory.GetFiles(inst.Baixando)) File.Delete(f); } catch { }
            Etapa = "Pronto para jogar";
            Log.L("PRONTO versao=" + m.Versao + " serie=" + m.Serie + " baixados=" + Baixados +
                  " retomados=" + Retomados + " apagados=" + Apagados + " bytes_rede=" + Interlocked.Read(ref BytesRede));
        }

        private void ApagarPastasVazias(string pasta)
        {
            string baseDir = Path.GetFullPath(inst.Jogo).TrimEnd('\\');
            // The walk goes up one folder at a time. It stops at the game folder itself, at a
            // folder that is not empty, or at a path outside the base, so the game folder is never
            // removed.
            while (pasta != null && pasta.Length > baseDir.Length &&
                   pasta.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) &&
                   Directory.Exists(pasta) && !Directory.EnumerateFileSystemEntries(pasta).Any())
            {
                Directory.Delete(pasta);
                pasta = Path.GetDirectoryName(pasta);
            }
        }

        private string Parte(ArquivoManifesto a)
        {
            // o mesmo objeto pode ser baixado duas vezes ao mesmo tempo com sha iguais
            // mas gz diferentes: nome da parcial inclui os dois
            return Path.Combine(inst.Baixando, a.Sha256 + (a.Gz > 0 ? ".gz" : "") + ".parte");
        }

        // um objeto só, para todos os arquivos do grupo: baixa uma vez, descomprime,
        // confere e grava onde precisa (a cópia só para se o grupo tem mais de um)
        private async Task BaixarGrupo(List<ArquivoManifesto> grupo, CancellationToken ct)
        {
            ArquivoManifesto exemplo = grupo[0];
            string pronto = await BaixarObjeto(exemplo, ct).ConfigureAwait(false);
            for (int i = 0; i < grupo.Count; i++)
            {
                ArquivoManifesto a = grupo[i];
                string dest = Destino(a.Caminho);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                try
                {
                    // The attributes are reset first so that a read-only file can be deleted.
                    // Deleting it first also lets the Copy and Move below succeed, since neither
                    // overwrites an existing file.
                    if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                    // Every destination except the last gets a copy. The last one receives the
                    // temporary file itself, so nothing is left behind in the Baixando folder.
                    if (i < grupo.Count - 1) File.Copy(pronto, dest);
                    else File.Move(pronto, dest);
                }
                catch (IOException e)
                {
                    throw new FalhaAtualizacao(ErroArquivo,
                        "Não consegui gravar " + a.Caminho + " (" + e.Message + "). O jogo está aberto?");
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new FalhaAtualizacao(ErroArquivo, "Sem permissão para gravar " + a.Caminho + " (" + e.Message + ").");
                }
                Estado.Marcar(a.Caminho, a.Sha256, new FileInfo(dest));
                Interlocked.Increment(ref Baixados);
            }
        }

        // ===================================================================
        // Um objeto do CDN: baixa (com Range), descomprime, confere sha, renomeia
        // ===================================================================
        // Falha de rede/disco: até 3 novas tentativas, com espera crescente e retomando
        // a parcial; a 4ª falha seguida desiste. Conteúdo que não confere (hash ou
        // tamanho errados) é descartado e baixado de novo do zero na hora; se chegar
        // corrompido pela segunda vez, desiste.
        public async Task<string> BaixarObjeto(ArquivoManifesto a, CancellationToken ct)
        {
            string parte = Parte(a);                                      // ...\Baixando\<sha>[.gz].parte
            // The decompressed output is named like the partial, sha plus gz, so the same sha with
            // the other gz flag, downloading at the same time, writes its own file. The caller moves
            // it into place.
            string novo = Path.ChangeExtension(parte, ".novo");           // ...\Baixando\<sha>[.gz].novo
            Uri url = cfg.UrlDe(a.Objeto);
            int falhasConteudo = 0;
            for (int tentativa = 1; ; tentativa++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // If a partial file from an earlier run or attempt exists, the download
                    // resumes from its length.
                    long tem = File.Exists(parte) ? new FileInfo(parte).Length : 0;
                    if (tem > a.BytesDownload)
                    {
                        // parcial maior que o objeto (lixo de outra coisa): descarta
                        // Its bytes were never counted as progress, so nothing is taken off it.
                        File.Delete(parte);
                        tem = 0;
                    }
                    if (tem < a.BytesDownload)
                        await Transferir(url, parte, tem, a.BytesDownload, ct).ConfigureAwait(false);
                    // Even after a successful transfer, the size on disk must match exactly. A
                    // short body is sent to the retry path, which keeps the partial and resumes.
                    if (new FileInfo(parte).Length != a.BytesDownload)
                        throw new IOException("tamanho do download diferente do manifesto");

                    // descomprime e confere bit a bit enquanto grava no destino temporário
                    string sha;
                    long bytes = 0;
                    using (var sha256 = SHA256.Create())
                    {
                        using (var fonte = new FileStream(parte, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                        using (Stream entrada = a.Gz > 0 ? (Stream)new GZipStream(fonte, CompressionMode.Decompress) : fonte)
                        using (var saida = new FileStream(novo, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                        {
                            byte[] buf = new byte[1024 * 1024];
                            try
                            {
                                int n;
                                while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
                                {
                                    sha256.TransformBlock(buf, 0, n, null, 0);
                                    saida.Write(buf, 0, n);
                                    bytes += n;
                                    // The loop stops reading as soon as the output exceeds the
                                    // expected size. The byte count is then already wrong, and the
                                    // object is rejected without decompressing the rest.
                                    if (bytes > a.Tamanho) break; // mais que esperado, nem termina de ler
                                }
                            }
                            catch (InvalidDataException)
                            {
                                // Corrupt gzip data stops the read. Setting -1 guarantees the byte
                                // check below fails whatever the hash turns out to be.
                                bytes = -1; // objeto corrompido no repetidor: força o sha a sair errado
                            }
                        }
                        sha256.TransformFinalBlock(new byte[0], 0, 0);
                        sha = Hash.Hex(sha256.Hash);
                    }
                    // The content is checked against both the decompressed size and the sha from
                    // the manifest. Either mismatch throws away both the partial and the temporary
                    // output.
                    if (bytes != a.Tamanho || sha != a.Sha256)
                    {
                        // objeto corrompido no repetidor ou só o repetidor cochilou: NUNCA
                        // retomar daqui — descarta e baixa de novo do zero, confere de novo
                        Log.L("CONTEUDO NAO CONFERE " + a.Caminho + " (bytes=" + bytes + "/" + a.Tamanho + "): baixando de novo do zero");
                        TentarApagar(novo);
                        long jaFoi = File.Exists(parte) ? new FileInfo(parte).Length : 0;
                        TentarApagar(parte);
                        Interlocked.Add(ref BytesFeitos, -jaFoi);
                        // A content failure also uses up one pass of the loop counter. The second
                        // content mismatch for the same object ends the download for good.
                        if (++falhasConteudo >= 2)
                            throw new FalhaAtualizacao(ErroArquivo,
                                "O arquivo " + a.Caminho + " chegou corrompido duas vezes. Tente de novo mais tarde.");
                        // The loop goes round again with no wait. The partial has been deleted, so
                        // the next pass downloads from byte 0.
                        continue; // sem esperar
                    }
                    TentarApagar(parte);
                    return novo; // o chamador move/copia para o destino e descarta
                }
                catch (OperationCanceledException) { throw; }
                catch (FalhaAtualizacao) { throw; }
                catch (Exception e) when (tentativa < 4)
                {
                    // The wait grows quadratically: 1000, 4000 and 9000 ms for attempts 1 to 3. A
                    // fourth failure no longer matches the filter, so the exception goes to the
                    // caller.
                    int espera = 1000 * tentativa * tentativa;
                    Log.L("TENTATIVA " + tentativa + " " + a.Caminho + ": " + e.Message +
                          " (de novo em " + espera + " ms, retomando)");
                    // a parcial fica! a próxima volta manda só o que falta (ou revalida)
                    await Task.Delay(espera, ct).ConfigureAwait(false);
                }
            }
        }

        private static void TentarApagar(string f)
        {
            try { if (File.Exists(f)) File.Delete(f); }
            catch { }
        }

        private async Task Transferir(Uri url, string parte, long tem, long esperado, CancellationToken ct)
        {
            using (HttpResponseMessage r = await Rede.Get(url, tem, ct).ConfigureAwait(false))
            {
                var status = r.StatusCode;
                bool anexar = false;
                if (tem > 0 && status == System.Net.HttpStatusCode.PartialContent)
                {
                    // a faixa TEM que ser exatamente a que pedimos — senão grava em
                    // lugar errado e o sha rejeita tudo feito até o limite de tentativas
                    var cr = r.Content.Headers.ContentRange;
                    // When resuming, the server's Content-Range must start exactly at the length
                    // already on disk. Appending data from any other offset would corrupt the
                    // file.
                    if (cr == null || cr.From != tem)
                        throw new IOException("retomada com faixa errada");
                    anexar = true;
                    Interlocked.Increment(ref Retomados);
                    Log.L("RETOMANDO " + url.AbsolutePath + " a partir de " + tem + " bytes");
                }
                else if (status == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // parcial maior que o que o servidor tem (objeto trocado): descarta
                    TentarApagar(parte);
                    // Status 416 means the partial does not fit the object on the server. The
                    // partial is deleted and its bytes are taken back off the progress, and the
                    // exception sends it to a retry that starts from zero.
                    Interlocked.Add(ref BytesFeitos, -tem);
                    throw new IOException("faixa recusada pelo servidor (recomeço do zero)");
                }
                else if (status != System.Net.HttpStatusCode.OK)
                    throw new IOException("HTTP " + (int)status + " em " + url.AbsolutePath);

                // A 200 response to a range request carries the whole object. The file is
                // recreated, and the previously counted bytes are removed from progress so they
                // are not counted twice.
                if (!anexar && tem > 0)
                {
                    // servidor mandou o objeto inteiro (HTTP 200 numa retomada): regrava
                    Interlocked.Add(ref BytesFeitos, -tem);
                    tem = 0;
                }
                using (Stream rede = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var saida = new FileStream(parte, anexar ? FileMode.Append : FileMode.Create,
                                                 FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    byte[] buf = new byte[64 * 1024];
                    long escrito = tem;
                    int n;
                    while ((n = await Rede.LerComPrazo(rede, buf, 0, buf.Length, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false)) > 0)
                    {
                        // This guard stops the partial from ever growing past the size in the
                        // manifest, even when the server keeps sending data.
                        if (escrito + n > esperado)
                            throw new IOException("o servidor mandou mais bytes do que o manifesto diz");
                        await saida.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        escrito += n;
                        Interlocked.Add(ref BytesFeitos, n);
                        Interlocked.Add(ref BytesRede, n);
                    }
                }
            }
        }

        // ===================================================================
        // Auto-troca do launcher: o .exe em uso é renomeado para .antigo (não
        // apagado) e o novo toma o lugar dele
        // ===================================================================
        public static string VersaoPropria =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Pedido E conferido: a versão do manifesto tem que ser no mínimo esta build
        /// (um reempacotamento do canal não baixa uma mais velha e trava o launcher
        /// em reinício) e o sha do .exe em disco tem que ser diferente do pedido.
        /// </summary>
        public bool LauncherDesatualizado(Manifesto m)
        {
            if (m.Launcher == null) return false;
            if (!inst.RodandoInstalado) return false;   // instalação de teste: mexe no quê?
            // The running exe is hashed each time. Matching bytes mean there is nothing to
            // replace, whatever the version numbers say.
            if (Hash.Sha256Arquivo(Instalacao.ExeAtual, null) == m.Launcher.Sha256) return false;
            // Only a manifest version that is not older than this build replaces it. An equal
            // version with different bytes still does.
            if (Manifesto.CompararVersao(m.Launcher.Versao, VersaoPropria) < 0)
            {
                Log.L("AVISO o manifesto traz um launcher mais velho (" + m.Launcher.Versao +
                      " < " + VersaoPropria + "): mantenho este");
                return false;
            }
            return true;
        }

        public async Task TrocarLauncher(Manifesto m, CancellationToken ct)
        {
            Etapa = "Atualizando o launcher...";
            Zerar();
            // The launcher download reports progress through the same counters as the game
            // download.
            Interlocked.Exchange(ref BytesTotal, m.Launcher.BytesDownload);
            Directory.CreateDirectory(inst.Baixando);
            string pronto = await BaixarObjeto(m.Launcher, ct).ConfigureAwait(false);
            string atual = Instalacao.ExeAtual;
            string antigo = atual + ".antigo";
            try
            {
                if (File.Exists(antigo)) File.Delete(antigo);
            }
            catch
            {
                // If the old backup cannot be deleted, for example because it is still running, a
                // name with the ticks makes the new backup name unique.
                antigo = atual + "." + DateTime.UtcNow.Ticks + ".antigo";
            }
            // On Windows a running exe can be renamed but not overwritten. It is moved aside
            // first, and the new file takes its name.
            File.Move(atual, antigo);
            try
            {
                File.Move(pronto, atual);
            }
            catch
            {
                // If the new file cannot be put in place, the old exe goes back to its name so
                // there is still a launcher to start.
                File.Move(antigo, atual);   // volta o que tinha
                throw;
            }
            Log.L("LAUNCHER trocado " + VersaoPropria + " -> " + m.Launcher.Versao);
        }

        /// <summary>Apaga sobras de trocas antigas (nomes diferentes a cada troca).</summary>
        public static void LimparAntigos(Instalacao inst)
        {
            try
            {
                if (!Directory.Exists(inst.Raiz)) return;
                // The pattern matches both the fixed ".antigo" backup and the names with ticks
                // left by earlier replacements.
                foreach (string f in Directory.GetFiles(inst.Raiz, Instalacao.NomeExe + "*.antigo"))
                    try { File.Delete(f); } catch { }
                string copia = inst.ExeInstalado + ".copia";
                if (File.Exists(copia)) try { File.Delete(copia); } catch { }
            }
            catch { }
        }
    }
}
