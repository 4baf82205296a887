using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldaZo.Comum
{
    public static class Hash
    {
        /// <summary>SHA-256 do arquivo em hexa minusculo, lido em blocos; o progresso recebe os bytes de cada bloco.</summary>
        public static string Sha256Arquivo(string arquivo, Action<long> progresso)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (progresso != null) progresso(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
