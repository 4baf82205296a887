// STAND-IN do publicador (a ferramenta de publicacao da empresa): transforma uma pasta do jogo em
// objetos (gzip quando encolhe, senao puros) e num manifesto assinado com a chave de TESTE local
// (chave_teste.privada, ao lado). Usa o Json e o Hash do proprio launcher (compilado com -r:SelnoVan.exe).
//   mono publicador.exe ORIGEM DESTINO canal serie versao texto executavel [launcher.exe versao_launcher]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AldaZo.Comum;

namespace AldaZo.Publicador
{
    public static class Publicador
    {
        public static int Main(string[] a)
        {
            if (a.Length != 7 && a.Length != 9)
            {
                Console.Error.WriteLine("uso: publicador ORIGEM DESTINO canal serie versao texto executavel [launcher.exe versao]");
                return 2;
            }
            string chave = Path.Combine(Path.GetDirectoryName(typeof(Publicador).Assembly.Location), "chave_teste.privada");
            Publicar(a[0], a[1], a[2], long.Parse(a[3]), a[4], a[5], a[6],
                     a.Length == 9 ? a[7] : null, a.Length == 9 ? a[8] : null, File.ReadAllText(chave));
            Console.WriteLine("publicado em " + a[1]);
            return 0;
        }

        public static void Publicar(string origem, string destino, string canal, long serie, string versao, string texto,
                                    string executavel, string launcher, string versaoLauncher, string chavePrivada)
        {
            origem = Path.GetFullPath(origem);
            StringBuilder corpo = new StringBuilder();
            corpo.Append("{\"canal\":").Append(Json.Texto(canal)).Append(",\"serie\":").Append(Json.Num(serie))
                 .Append(",\"versao\":").Append(Json.Texto(versao)).Append(",\"texto\":").Append(Json.Texto(texto))
                 .Append(",\"executavel\":").Append(Json.Texto(executavel)).Append(",\"arquivos\":[");
            string[] arquivos = Directory.GetFiles(origem, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < arquivos.Length; i++)
            {
                string rel = arquivos[i].Substring(origem.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                corpo.Append(i > 0 ? "," : "").Append(Entrada(arquivos[i], rel, destino, null));
            }
            corpo.Append("]");
            if (launcher != null)
                corpo.Append(",\"launcher\":").Append(Entrada(launcher, Path.GetFileName(launcher), destino, versaoLauncher));
            corpo.Append("}");

            File.WriteAllText(Path.Combine(destino, "manifesto.json"), Assinar(corpo.ToString(), chavePrivada), new UTF8Encoding(false));
        }

        /// <summary>O envelope que o launcher le: a chave, a assinatura e o corpo exato que foi assinado.</summary>
        public static string Assinar(string corpo, string chavePrivada)
        {
            byte[] assinatura;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                string b64 = chavePrivada.Split('\n').First(l => l.Length > 0 && !l.StartsWith("#")).Trim();
                rsa.ImportCspBlob(Convert.FromBase64String(b64));
                assinatura = rsa.SignData(Encoding.UTF8.GetBytes(corpo), "SHA256");
            }
            return "{\"chave\":\"teste-local\",\"assinatura\":" + Json.Texto(Convert.ToBase64String(assinatura)) +
                   ",\"corpo\":" + Json.Texto(corpo) + "}";
        }

        /// <summary>Grava o objeto (gzip so quando fica menor) e devolve a entrada do manifesto.</summary>
        private static string Entrada(string arquivo, string caminho, string destino, string versao)
        {
            string sha = Hash.Sha256Arquivo(arquivo, null);
            byte[] puro = File.ReadAllBytes(arquivo);
            byte[] gz;
            using (MemoryStream m = new MemoryStream())
            {
                using (GZipStream z = new GZipStream(m, CompressionMode.Compress)) z.Write(puro, 0, puro.Length);
                gz = m.ToArray();
            }
            bool comprime = gz.Length < puro.Length * 9 / 10;
            string objeto = "objetos/" + sha.Substring(0, 2) + "/" + sha + (comprime ? ".gz" : "");
            Directory.CreateDirectory(Path.Combine(destino, "objetos", sha.Substring(0, 2)));
            File.WriteAllBytes(Path.Combine(destino, objeto), comprime ? gz : puro);
            return "{" + (versao != null ? "\"versao\":" + Json.Texto(versao) + "," : "") +
                   "\"caminho\":" + Json.Texto(caminho) + ",\"tamanho\":" + Json.Num(puro.Length) +
                   ",\"sha256\":\"" + sha + "\",\"gz\":" + (comprime ? 1 : 0) +
                   ",\"bytes_download\":" + Json.Num(comprime ? gz.Length : puro.Length) +
                   ",\"objeto\":" + Json.Texto(objeto) + "}";
        }
    }
}
