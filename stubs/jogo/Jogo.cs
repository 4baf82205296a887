// STAND-IN do jogo: um exe gerenciado minusculo (o Mono roda sozinho) que so anota que foi aberto,
// quando e em que pasta, no arquivo de JOGO_REGISTRO (ou jogo_aberto.log na pasta temporaria).
using System;
using System.IO;

public static class Jogo
{
    public static void Main(string[] args)
    {
        string registro = Environment.GetEnvironmentVariable("JOGO_REGISTRO") ?? Path.Combine(Path.GetTempPath(), "jogo_aberto.log");
        File.AppendAllText(registro, DateTime.Now.ToString("s") + " JOGO aberto em " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
