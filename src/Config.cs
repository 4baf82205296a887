using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace AldaZo.Launcher
{
    /// <summary>
    /// O que vem do launcher.json: de onde baixar, o que mostrar, e a chave com a qual a gente confia.
    /// </summary>
    public class Config
    {
        /// <summary>Pasta de downloads. Termina em "/".</summary>
        public Uri Downloads;
        /// <summary>JSON com as noticias.</summary>
        public Uri Novidades;
        /// <summary>JSON de status dos servidores.</summary>
        public Uri Status;
        /// <summary>Link para criar conta.</summary>
        public Uri CriarConta;
        /// <summary>Nome do release dentro da pasta de downloads. Trocar sem recompilar.</summary>
        public string Canal = "beta";
        /// <summary>Quantos arquivos baixar ao mesmo tempo.</summary>
        public int Paralelos = 4;
        /// <summary>De onde veio a configuracao (embutida ou do disco), para o log.</summary>
        public string Origem = "embutida";
        /// <summary>Problemas achados ao ler a configuracao.</summary>
        public readonly List<string> Avisos = new List<string>();

        /// <summary>
        /// URL que a gente aceita abrir (no navegador ou baixando). So https — exceto http para a maquina
        /// propria, que e o que o teste local usa. Num link que vem do servidor a mensagem nao basta:
        /// o launcher recusa qualquer coisa fora disso.
        /// </summary>
        public static bool UrlPermitida(Uri u)
        {
            // Relative or null URIs are refused first, since Scheme and Host are only defined on
            // absolute ones.
            if (u == null || !u.IsAbsoluteUri) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            if (u.Scheme == Uri.UriSchemeHttp)
            {
                // Plain http is accepted only for the local machine; any other host over http
                // falls through to false.
                if (u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
                IPAddress ip;
                return IPAddress.TryParse(u.Host.Trim('[', ']'), out ip) && IPAddress.IsLoopback(ip);
            }
            return false;
        }

        private static Uri Url(string s, string campo, List<string> avisos)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            Uri u; // links relativos nao valem: aqui sempre tem que sair do servidor
            // Failing either the parse or the scheme rule gives null plus a warning, so a bad
            // value leaves the field empty rather than stopping the load.
            if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out u) || !UrlPermitida(u))
            {
                avisos.Add(campo + ": endereco recusado (so https; http so para localhost): " + s);
                return null;
            }
            return u;
        }

        private static void Aplicar(Config c, Dictionary<string, object> d)
        {
            if (d.ContainsKey("downloads"))
            {
                string s = Comum.Json.Str(d, "downloads", "").Trim();
                // Without the trailing slash, new Uri(base, "x") would replace the last segment:
                // ".../files" + "x" gives ".../x", while ".../files/" gives ".../files/x".
                if (s.Length > 0 && !s.EndsWith("/")) s += "/"; // o BaseUri so conta a pasta se vier a barra
                c.Downloads = Url(s, "downloads", c.Avisos);
            }
            if (d.ContainsKey("novidades")) c.Novidades = Url(Comum.Json.Str(d, "novidades", null), "novidades", c.Avisos);
            if (d.ContainsKey("status")) c.Status = Url(Comum.Json.Str(d, "status", null), "status", c.Avisos);
            if (d.ContainsKey("criar_conta")) c.CriarConta = Url(Comum.Json.Str(d, "criar_conta", null), "criar_conta", c.Avisos);
            if (d.ContainsKey("canal")) c.Canal = Comum.Json.Str(d, "canal", c.Canal);
            if (d.ContainsKey("paralelos"))
                c.Paralelos = (int)Math.Max(1, Math.Min(8, Comum.Json.Long(d, "paralelos", 4)));
        }

        /// <summary>
        /// The embedded file is applied first and the disk file second, so each key present on disk
        /// overrides the embedded value and absent keys keep it.
        /// </summary>
        public static Config Carregar(string pastaExe)
        {
            Config c = new Config();
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.json"))
            using (StreamReader leitor = new StreamReader(r, Encoding.UTF8))
                Aplicar(c, Comum.Json.Objeto(leitor.ReadToEnd()));

            // Um launcher.json ao lado do exe vence o de dentro: serve a um teste local sem refazer o build.
            string arq = Path.Combine(pastaExe, "launcher.json");
            if (File.Exists(arq))
            {
                try
                {
                    // A disk file that fails partway leaves the keys already applied in place;
                    // only Origem stays "embutida".
                    Aplicar(c, Comum.Json.Objeto(File.ReadAllText(arq, Encoding.UTF8)));
                    c.Origem = arq;
                }
                catch (Exception e) { c.Avisos.Add("launcher.json ao lado do exe ilegivel (" + e.Message + "): usando o embutido"); }
            }
            return c;
        }

        /// <summary>
        /// Downloads may be null if the configured address was refused, so this call requires a
        /// valid Downloads.
        /// </summary>
        public Uri UrlDe(string relativo)
        {
            return new Uri(Downloads, relativo);
        }

        public static Dictionary<string, byte[]> ChavesConfiaveis()
        {
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream("chaves_confiaveis.txt"))
            using (StreamReader leitor = new StreamReader(r, Encoding.UTF8))
                return Comum.Chaves.LerConfiaveis(leitor.ReadToEnd());
        }
    }
}
