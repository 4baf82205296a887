/*
 * Checks the rules the update jobs rely on through the launcher's own classes. It covers manifest
 * rejection, removal of files dropped from the manifest, path and entry validation, and resuming
 * partial downloads under each scripted server failure. It also covers the read deadline, reuse of
 * saved state, version ordering and allowed URLs. Server-backed tests build a Cenario, publish,
 * run Atualizar and then assert on counters, recorded Range headers and files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AldaZo.Comum;
using AldaZo.Launcher;
using Xunit;

namespace AldaZo.Testes
{
    /// <summary>As regras e os caminhos de erro em que os trabalhos se apoiam.</summary>
    public class TestesRegras
    {
        private static async Task<FalhaAtualizacao> Falha(Cenario c)
        {
            // Expects the manifest step alone to throw FalhaAtualizacao and returns it so the
            // caller can check its message and code.
            return await Assert.ThrowsAsync<FalhaAtualizacao>(() => new Atualizador(c.Cfg, c.Inst).ObterManifesto(CancellationToken.None));
        }

        [Fact]
        public async Task ManifestoRecusadoOuServidorForaNaoMexemNoJogo()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(2);
                await c.Atualizar();
                string[] antes = Directory.GetFiles(c.Inst.Jogo, "*", SearchOption.AllDirectories);
                string bom = c.Manifesto;

                // The signed body sits in the envelope as a JSON string with escaped quotes;
                // editing it there without re-signing must break the signature.
                c.Manifesto = bom.Replace("\\\"serie\\\":2", "\\\"serie\\\":3");
                Assert.Contains("assinatura inválida", (await Falha(c)).Message);
                c.Manifesto = bom.Replace("\"chave\":\"teste-local\"", "\"chave\":\"outra\"");
                Assert.Contains("chave desconhecida", (await Falha(c)).Message);
                // Publishing again writes a correctly signed manifest, so these two failures come
                // from the channel and series checks, not the signature.
                c.Publicar(2, "alfa");
                Assert.Contains("canal 'alfa'", (await Falha(c)).Message);
                c.Publicar(1);
                FalhaAtualizacao velha = await Falha(c);
                Assert.Equal(Atualizador.ErroManifesto, velha.Codigo);
                Assert.Contains("série 1 < 2", velha.Message);

                // With the server closed the fetch fails as a network error. Then none of the
                // failures above may have touched the installed files, and the saved state must
                // still be at series 2.
                c.Http.Dispose();
                Assert.Equal(Atualizador.ErroRede, (await Falha(c)).Codigo);
                Assert.Equal(antes, Directory.GetFiles(c.Inst.Jogo, "*", SearchOption.AllDirectories));
                Assert.Equal(2, Estado.Carregar(c.Inst.ArquivoEstado).Serie);
            }
        }

        [Fact]
        public async Task SerieNovaApagaOQueSaiuDoManifestoEAPastaVazia()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(1);
                await c.Atualizar();
                Directory.Delete(Path.Combine(c.Fonte, "dados", "copia"), true);
                c.Publicar(2);
                Atualizador at = await c.Atualizar();
                // Only dados/copia/mundo.pak left the manifest: one file is deleted, its emptied
                // folder goes too, and the identical dados/mundo.pak stays.
                Assert.Equal(1, at.Apagados);
                Assert.False(Directory.Exists(c.Jogo("dados/copia")));
                Assert.True(File.Exists(c.Jogo("dados/mundo.pak")));
            }
        }

        [Fact]
        public void CaminhosEEntradasInvalidasSaoRecusados()
        {
            // Rejected forms: empty, parent or current segments, absolute, an empty segment,
            // backslash, a drive prefix and a trailing slash. Non-ASCII letters and spaces are
            // accepted.
            foreach (string c in new[] { "", "../x", "a/../b", "./a", "/abs", "a//b", "a\\b", "C:x", "a/" })
                Assert.False(Manifesto.CaminhoValido(c), c);
            Assert.True(Manifesto.CaminhoValido("dados/Âmbar e Cinza.pak"));

            string sha = new string('a', 64);
            var chaves = Config.ChavesConfiaveis();
            foreach (string entrada in new[]
            {
                "{\"caminho\":\"../fora.dll\",\"tamanho\":1,\"sha256\":\"" + sha + "\",\"bytes_download\":1,\"objeto\":\"o/1\"}",
                "{\"caminho\":\"a.dll\",\"tamanho\":1,\"sha256\":\"" + sha + "\",\"bytes_download\":1,\"objeto\":\"http://outro/o\"}",
                "{\"caminho\":\"a.dll\",\"tamanho\":1,\"sha256\":\"" + sha.ToUpper() + "\",\"bytes_download\":1,\"objeto\":\"o/1\"}",
                "{\"caminho\":\"a.dll\",\"tamanho\":-1,\"sha256\":\"" + sha + "\",\"bytes_download\":1,\"objeto\":\"o/1\"}"
            })
            {
                // Each entry is validly signed, so the rejection must come from the entry itself:
                // a path leaving the folder, an object given as a full URL, an upper-case hash, or
                // a negative size.
                string corpo = "{\"canal\":\"beta\",\"serie\":1,\"executavel\":\"a.dll\",\"arquivos\":[" + entrada + "]}";
                string chave;
                Assert.Throws<ManifestoRecusado>(() => Manifesto.LerAssinado(Publicador.Publicador.Assinar(corpo, Cenario.ChavePrivada), chaves, out chave));
            }
        }

        private static Cenario SoUmObjeto(long parcial)
        {
            // Leaves only mundo.pak in the source. When parcial is above zero, it writes the
            // file's first parcial bytes as Baixando/<sha256>.parte, as an interrupted download
            // would. The caller disposes the Cenario.
            Cenario c = new Cenario();
            File.Delete(Path.Combine(c.Fonte, "roteiro.txt"));
            Directory.Delete(Path.Combine(c.Fonte, "dados", "copia"), true);
            c.Publicar(1);
            string sha = Hash.Sha256Arquivo(Path.Combine(c.Fonte, "dados", "mundo.pak"), null);
            Directory.CreateDirectory(c.Inst.Baixando);
            byte[] inicio = new byte[parcial];
            Array.Copy(File.ReadAllBytes(Path.Combine(c.Fonte, "dados", "mundo.pak")), inicio, parcial);
            if (parcial > 0) File.WriteAllBytes(Path.Combine(c.Inst.Baixando, sha + ".parte"), inicio);
            return c;
        }

        [Theory]
        [InlineData(null, 1, "bytes=51200-")]
        [InlineData(ServidorTeste.Falha.FaixaErrada, 1, "bytes=51200-|bytes=51200-")]
        [InlineData(ServidorTeste.Falha.Inteiro200, 0, "bytes=51200-")]
        [InlineData(ServidorTeste.Falha.Recusa416, 0, "bytes=51200-|")]
        public async Task RetomaDaParcialOuRecomecaDoZero(ServidorTeste.Falha? falha, int retomados, string pedidos)
        {
            // A 51200-byte partial makes the first object request "bytes=51200-"; pedidos joins
            // Faixas with "|", where "" is a request without Range. A wrong Content-Range is
            // followed by a second ranged request and still counts as one resume. A full 200 body
            // is taken without resuming, and a 416 leads to a fresh request from zero.
            using (Cenario c = SoUmObjeto(50 * 1024))
            {
                if (falha != null) c.Http.Falhas.Enqueue(falha.Value);
                Atualizador at = await c.Atualizar();
                Assert.Equal(retomados, at.Retomados);
                Assert.Equal(pedidos, string.Join("|", c.Http.Faixas));
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Fonte, "dados", "mundo.pak")), File.ReadAllBytes(c.Jogo("dados/mundo.pak")));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public async Task ObjetoCorrompidoEBaixadoDoZeroUmaVezSo(int vezes)
        {
            using (Cenario c = SoUmObjeto(0))
            {
                // With no partial file every request is unranged. One corrupt answer is followed
                // by a second download that ends correct, while two corrupt answers fail with
                // ErroArquivo, so only one retry is made.
                for (int i = 0; i < vezes; i++) c.Http.Falhas.Enqueue(ServidorTeste.Falha.Corrompido);
                if (vezes == 1)
                {
                    await c.Atualizar();
                    Assert.Equal(new[] { "", "" }, c.Http.Faixas);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(c.Fonte, "dados", "mundo.pak")), File.ReadAllBytes(c.Jogo("dados/mundo.pak")));
                }
                else
                    Assert.Equal(Atualizador.ErroArquivo, (await Assert.ThrowsAsync<FalhaAtualizacao>(() => c.Atualizar())).Codigo);
            }
        }

        private class Parada : MemoryStream
        {
            /// <summary>
            /// The returned task never completes and the token is ignored, so only the deadline or
            /// the caller's cancellation can end the read.
            /// </summary>
            public override Task<int> ReadAsync(byte[] b, int o, int n, CancellationToken ct) { return new TaskCompletionSource<int>().Task; }
        }

        [Fact]
        public async Task LeituraParadaViraTimeoutENaoCancelamento()
        {
            // A stall past the 200 ms deadline must surface as TimeoutException. A token cancelled
            // after 200 ms under a 30 s deadline must surface as cancellation, and ThrowsAnyAsync
            // also accepts a TaskCanceledException.
            await Assert.ThrowsAsync<TimeoutException>(() =>
                Rede.LerComPrazo(new Parada(), new byte[10], 0, 10, TimeSpan.FromMilliseconds(200), CancellationToken.None));
            var cts = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                Rede.LerComPrazo(new Parada(), new byte[10], 0, 10, TimeSpan.FromSeconds(30), cts.Token));
        }

        [Fact]
        public async Task EstadoSoPoupaOQueConfere()
        {
            using (Cenario c = new Cenario())
            {
                c.Publicar(1);
                await c.Atualizar();
                // mexido por fora (mesmo conteudo, outra hora): hasheado de novo, e nada baixado
                File.SetLastWriteTimeUtc(c.Jogo("roteiro.txt"), DateTime.UtcNow.AddHours(-3));
                Atualizador at = new Atualizador(c.Cfg, c.Inst);
                var m = await at.ObterManifesto(CancellationToken.None);
                var plano = at.Planejar(m, false, CancellationToken.None);
                // ConferirTotal equal to roteiro.txt's length shows that only the file whose time
                // changed was hashed again.
                Assert.Equal(new FileInfo(c.Jogo("roteiro.txt")).Length, at.ConferirTotal);
                Assert.Empty(plano.Baixar);

                // estado adulterado: o caminho que sai da pasta e descartado; o resto volta igual
                at.Estado.Marcar("dados/\"Âmbar\".txt", "ab", new FileInfo(c.Jogo("roteiro.txt")));
                at.Estado.Salvar(c.Inst.ArquivoEstado);
                // The quoted "roteiro.txt" in the saved JSON becomes "../roteiro.txt" and is
                // dropped on load, leaving 3 paths: both mundo.pak copies and the added quoted
                // one.
                string texto = File.ReadAllText(c.Inst.ArquivoEstado).Replace("\"roteiro.txt\"", "\"../roteiro.txt\"");
                File.WriteAllText(c.Inst.ArquivoEstado, texto);
                List<string> caminhos = Estado.Carregar(c.Inst.ArquivoEstado).Caminhos();
                Assert.DoesNotContain("../roteiro.txt", caminhos);
                Assert.Contains("dados/\"Âmbar\".txt", caminhos);
                Assert.Equal(3, caminhos.Count);
            }
        }

        [Fact]
        public void VersoesComparadasNumeroANumero()
        {
            // Parts are compared as numbers, so 10 beats 9, and a missing part acts as 0: 1.2 is
            // below 1.2.1 and 1.0 equals 1.0.0.
            Assert.True(Manifesto.CompararVersao("1.10.0", "1.9.2") > 0);
            Assert.True(Manifesto.CompararVersao("1.2", "1.2.1") < 0);
            Assert.Equal(0, Manifesto.CompararVersao("1.0", "1.0.0"));
        }

        [Fact]
        public void SoHttpsOuHttpParaAPropriaMaquina()
        {
            foreach (string u in new[] { "https://exemplo.com/x", "http://localhost:8377/a", "http://127.0.0.1/a", "http://[::1]/a" })
                Assert.True(Config.UrlPermitida(new Uri(u)), u);
            foreach (string u in new[] { "http://exemplo.com/x", "ftp://localhost/a", "file:///etc/passwd" })
                Assert.False(Config.UrlPermitida(new Uri(u)), u);
            Assert.False(Config.UrlPermitida(new Uri("/relativo", UriKind.Relative)));
            Assert.False(Config.UrlPermitida(null));
        }
    }
}
