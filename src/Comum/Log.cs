using System;
using System.IO;

namespace AldaZo.Comum
{
    /// <summary>Registro do launcher: uma linha com data e hora por evento, de qualquer thread.</summary>
    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>Arquivo onde as linhas vao parar; sem ele, nada e gravado.</summary>
        public static string Arquivo;

        public static void L(string linha)
        {
            try
            {
                lock (trava)
                    if (Arquivo != null)
                        File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + linha + Environment.NewLine);
            }
            catch { /* o log nunca derruba quem chamou */ }
        }
    }

    /// <summary>Falha de uma atualizacao, com o codigo (Atualizador.Erro*) e a mensagem para o jogador.</summary>
    public class FalhaAtualizacao : Exception
    {
        public readonly int Codigo;

        public FalhaAtualizacao(int codigo, string mensagem) : base(mensagem)
        {
            Codigo = codigo;
        }
    }
}
