using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AldaZo.Comum
{
    /// <summary>HTTP do launcher: um cliente so, sem prazo geral (objetos podem ter gigabytes).</summary>
    public static class Rede
    {
        private static readonly HttpClient cliente = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>Corpo em UTF-8. Status de erro, prazo esgotado ou mais que maxBytes: excecao.</summary>
        public static async Task<string> Texto(Uri u, int maxBytes, CancellationToken ct, int segundos)
        {
            TimeSpan prazo = TimeSpan.FromSeconds(segundos);
            using (CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limite.CancelAfter(prazo);
                HttpResponseMessage r;
                try { r = await cliente.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, limite.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("o servidor não respondeu a tempo"); }
                using (r)
                {
                    if (!r.IsSuccessStatusCode) throw new IOException("HTTP " + (int)r.StatusCode + " em " + u.AbsolutePath);
                    using (Stream s = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream m = new MemoryStream())
                    {
                        byte[] buf = new byte[16 * 1024];
                        int n;
                        while ((n = await LerComPrazo(s, buf, 0, buf.Length, prazo, ct).ConfigureAwait(false)) > 0)
                        {
                            m.Write(buf, 0, n);
                            if (m.Length > maxBytes) throw new IOException("resposta maior que " + maxBytes + " bytes");
                        }
                        return Encoding.UTF8.GetString(m.ToArray());
                    }
                }
            }
        }

        /// <summary>Pede o objeto a partir de um byte (Range) e volta assim que os cabecalhos chegam.</summary>
        public static Task<HttpResponseMessage> Get(Uri u, long deByte, CancellationToken ct)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, u);
            if (deByte > 0) req.Headers.Range = new RangeHeaderValue(deByte, null);
            return cliente.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        /// <summary>
        /// Uma leitura que trava por mais que o prazo vira TimeoutException (e a conexao e fechada),
        /// nunca cancelamento: quem baixa tenta de novo. So o ct de quem chamou cancela.
        /// </summary>
        public static async Task<int> LerComPrazo(Stream s, byte[] buf, int ini, int n, TimeSpan prazo, CancellationToken ct)
        {
            Task<int> leitura = s.ReadAsync(buf, ini, n, ct);
            Task fim = await Task.WhenAny(leitura, Task.Delay(prazo, ct)).ConfigureAwait(false);
            if (fim != leitura)
            {
                ct.ThrowIfCancellationRequested();
                s.Dispose();
                throw new TimeoutException("a conexão parou de mandar dados");
            }
            return await leitura.ConfigureAwait(false);
        }
    }
}
