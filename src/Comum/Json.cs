using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AldaZo.Comum
{
    /// <summary>
    /// JSON pequeno para os arquivos do proprio launcher: objeto vira Dictionary, lista vira List,
    /// numero inteiro vira long e o resto double. Os leitores devolvem o padrao quando falta a chave
    /// ou o tipo nao e o esperado.
    /// </summary>
    public static class Json
    {
        public static Dictionary<string, object> Objeto(string texto)
        {
            int i = 0;
            Dictionary<string, object> d = Valor(texto, ref i) as Dictionary<string, object>;
            Espacos(texto, ref i);
            if (d == null || i != texto.Length) throw new FormatException("JSON: esperava um objeto so");
            return d;
        }

        public static string Str(Dictionary<string, object> d, string chave, string padrao)
        {
            object v;
            return d.TryGetValue(chave, out v) && v is string ? (string)v : padrao;
        }

        public static long Long(Dictionary<string, object> d, string chave, long padrao)
        {
            object v;
            return d.TryGetValue(chave, out v) && v is long ? (long)v : padrao;
        }

        public static bool Bool(Dictionary<string, object> d, string chave, bool padrao)
        {
            object v;
            return d.TryGetValue(chave, out v) && v is bool ? (bool)v : padrao;
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> d, string chave)
        {
            object v;
            return d.TryGetValue(chave, out v) ? v as Dictionary<string, object> : null;
        }

        public static List<object> Lista(Dictionary<string, object> d, string chave)
        {
            object v;
            return (d.TryGetValue(chave, out v) ? v as List<object> : null) ?? new List<object>();
        }

        public static string Num(long n) { return n.ToString(CultureInfo.InvariantCulture); }

        public static string Texto(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // ---- leitura

        private static void Espacos(string t, ref int i)
        {
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
        }

        private static FormatException Erro(int i) { return new FormatException("JSON invalido na posicao " + i); }

        private static object Valor(string t, ref int i)
        {
            Espacos(t, ref i);
            if (i >= t.Length) throw Erro(i);
            char c = t[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                Espacos(t, ref i);
                if (i < t.Length && t[i] == '}') { i++; return d; }
                while (true)
                {
                    Espacos(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw Erro(i);
                    string chave = Cadeia(t, ref i);
                    Espacos(t, ref i);
                    if (i >= t.Length || t[i++] != ':') throw Erro(i);
                    d[chave] = Valor(t, ref i);
                    Espacos(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == '}') { i++; return d; }
                    throw Erro(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Espacos(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Valor(t, ref i));
                    Espacos(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == ']') { i++; return l; }
                    throw Erro(i);
                }
            }
            if (c == '"') return Cadeia(t, ref i);
            if (string.CompareOrdinal(t, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(t, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(t, i, "null", 0, 4) == 0) { i += 4; return null; }
            int ini = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            string num = t.Substring(ini, i - ini);
            long n;
            double x;
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return x;
            throw Erro(ini);
        }

        private static string Cadeia(string t, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++; // a aspa de abertura
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) break;
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length) throw Erro(i);
                        sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw Erro(i);
        }
    }
}
