using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AldaZo.Comum
{
    /// <summary>O manifesto nao merece confianca: a mensagem diz por que, em poucas palavras.</summary>
    public class ManifestoRecusado : Exception
    {
        public ManifestoRecusado(string motivo) : base(motivo) { }
    }

    /// <summary>Um arquivo do jogo (ou o proprio launcher) e o objeto que o servidor guarda dele.</summary>
    public class ArquivoManifesto
    {
        public string Caminho;
        public string Sha256;
        public long Tamanho;
        public int Gz;
        public long BytesDownload;
        public string Objeto;
        /// <summary>So na entrada do launcher.</summary>
        public string Versao;
    }

    /// <summary>
    /// Manifesto assinado: um envelope {"chave", "assinatura", "corpo"} em que o corpo e o texto
    /// exato que foi assinado (RSA, SHA-256, PKCS#1 v1.5). Nada do corpo e lido antes da assinatura conferir.
    /// </summary>
    public class Manifesto
    {
        public string Canal;
        public long Serie;
        public string Versao;
        public string Texto;
        public string Executavel;
        public readonly List<ArquivoManifesto> Arquivos = new List<ArquivoManifesto>();
        public ArquivoManifesto Launcher;

        public long Total { get { return Arquivos.Sum(a => a.Tamanho); } }
        public long TotalDownload { get { return Arquivos.Sum(a => a.BytesDownload); } }

        public static Manifesto LerAssinado(string texto, Dictionary<string, byte[]> chaves, out string chave)
        {
            Dictionary<string, object> env, corpo;
            byte[] assinatura;
            string textoCorpo;
            try
            {
                env = Json.Objeto(texto);
                chave = Json.Str(env, "chave", "");
                textoCorpo = Json.Str(env, "corpo", null);
                assinatura = Convert.FromBase64String(Json.Str(env, "assinatura", ""));
            }
            catch (FormatException) { throw new ManifestoRecusado("envelope ilegível"); }
            byte[] publica;
            if (!chaves.TryGetValue(chave, out publica)) throw new ManifestoRecusado("chave desconhecida '" + chave + "'");
            if (textoCorpo == null) throw new ManifestoRecusado("manifesto sem corpo");
            bool confere;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(publica);
                    confere = rsa.VerifyData(Encoding.UTF8.GetBytes(textoCorpo), "SHA256", assinatura);
                }
            }
            catch (CryptographicException) { confere = false; }
            if (!confere) throw new ManifestoRecusado("assinatura inválida");

            try { corpo = Json.Objeto(textoCorpo); }
            catch (FormatException) { throw new ManifestoRecusado("corpo malformado"); }
            Manifesto m = new Manifesto
            {
                Canal = Json.Str(corpo, "canal", ""),
                Serie = Json.Long(corpo, "serie", -1),
                Versao = Json.Str(corpo, "versao", ""),
                Texto = Json.Str(corpo, "texto", ""),
                Executavel = Json.Str(corpo, "executavel", "")
            };
            if (m.Serie < 0) throw new ManifestoRecusado("série ausente");
            if (!CaminhoValido(m.Executavel)) throw new ManifestoRecusado("executável inválido: " + m.Executavel);
            foreach (object o in Json.Lista(corpo, "arquivos"))
                m.Arquivos.Add(Entrada(o as Dictionary<string, object>, false));
            Dictionary<string, object> l = Json.Dict(corpo, "launcher");
            if (l != null) m.Launcher = Entrada(l, true);
            return m;
        }

        private static ArquivoManifesto Entrada(Dictionary<string, object> d, bool launcher)
        {
            if (d == null) throw new ManifestoRecusado("entrada malformada");
            ArquivoManifesto a = new ArquivoManifesto
            {
                Caminho = Json.Str(d, "caminho", ""),
                Sha256 = Json.Str(d, "sha256", ""),
                Tamanho = Json.Long(d, "tamanho", -1),
                Gz = (int)Json.Long(d, "gz", 0),
                BytesDownload = Json.Long(d, "bytes_download", -1),
                Objeto = Json.Str(d, "objeto", ""),
                Versao = launcher ? Json.Str(d, "versao", "") : null
            };
            // O objeto tambem e um caminho: relativo a pasta de downloads, nunca outro endereco.
            if (!CaminhoValido(a.Caminho) || !CaminhoValido(a.Objeto))
                throw new ManifestoRecusado("caminho inválido: " + a.Caminho + " / " + a.Objeto);
            if (a.Sha256.Length != 64 || a.Sha256.Any(c => "0123456789abcdef".IndexOf(c) < 0))
                throw new ManifestoRecusado("sha256 inválido em " + a.Caminho);
            if (a.Tamanho < 0 || a.BytesDownload < 0) throw new ManifestoRecusado("tamanho negativo em " + a.Caminho);
            if (launcher && a.Versao.Length == 0) throw new ManifestoRecusado("launcher sem versão");
            return a;
        }

        /// <summary>Relativo, separado por '/', sem pedaco vazio, '.' ou '..', sem '\' nem ':'.</summary>
        public static bool CaminhoValido(string c)
        {
            if (string.IsNullOrEmpty(c) || c.IndexOf('\\') >= 0 || c.IndexOf(':') >= 0) return false;
            foreach (string p in c.Split('/'))
                if (p.Length == 0 || p == "." || p == "..") return false;
            return true;
        }

        /// <summary>Versoes com pontos comparadas numero a numero: "1.10.0" vem depois de "1.9.2".</summary>
        public static int CompararVersao(string a, string b)
        {
            string[] pa = (a ?? "").Split('.'), pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x, y;
                long.TryParse(i < pa.Length ? pa[i] : "0", out x);
                long.TryParse(i < pb.Length ? pb[i] : "0", out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }

    public static class Chaves
    {
        /// <summary>Linhas "nome base64" (a chave publica RSA em blob CSP); '#' comeca um comentario.</summary>
        public static Dictionary<string, byte[]> LerConfiaveis(string texto)
        {
            Dictionary<string, byte[]> d = new Dictionary<string, byte[]>();
            foreach (string linha in texto.Split('\n'))
            {
                string l = linha.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                string[] p = l.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2) d[p[0]] = Convert.FromBase64String(p[1].Trim());
            }
            return d;
        }
    }
}
