using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    /// <summary>
    /// O que o launcher ja sabe que esta certo na pasta do jogo, arquivo a arquivo.
    /// E so uma dica: o launcher NUNCA confia num carimbo antigo. Antes de poupar um download o launcher
    /// confere se o arquivo continua do tamanho e com a hora de quando o hash foi marcado; se mexeram
    /// nele por fora, hasheia e confere de novo. Numa segunda rodada o que esta certo sai sem
    /// hashear nada.
    /// </summary>
    public class Estado
    {
        public class Entrada
        {
            public string Sha256;
            public long Tamanho;
            public long Mtime;
        }

        public long Serie;
        public string Versao = "";

        // Caixa alta e baixa contam como a mesma coisa, como no Windows.
        public readonly Dictionary<string, Entrada> Arquivos =
            new Dictionary<string, Entrada>(StringComparer.OrdinalIgnoreCase);

        private readonly object trava = new object();

        public static Estado Carregar(string arquivo)
        {
            Estado e = new Estado();
            // Any read or parse failure returns an empty state, which only costs re-hashing every
            // file, never a wrong skip.
            try
            {
                if (!File.Exists(arquivo)) return e;
                Dictionary<string, object> raiz = Json.Objeto(File.ReadAllText(arquivo, Encoding.UTF8));
                e.Serie = Json.Long(raiz, "serie", 0);
                e.Versao = Json.Str(raiz, "versao", "");
                Dictionary<string, object> arqs = Json.Dict(raiz, "arquivos");
                if (arqs != null)
                    foreach (KeyValuePair<string, object> kv in arqs)
                    {
                        Dictionary<string, object> en = kv.Value as Dictionary<string, object>;
                        // Entries with non-object values or invalid paths are dropped, so a
                        // tampered state file cannot name a path outside the game folder.
                        if (en == null || !Manifesto.CaminhoValido(kv.Key)) continue;
                        e.Arquivos[kv.Key] = new Entrada
                        {
                            Sha256 = Json.Str(en, "sha256", ""),
                            Tamanho = Json.Long(en, "tamanho", -1),
                            Mtime = Json.Long(en, "mtime", 0)
                        };
                    }
            }
            catch (Exception ex)
            {
                Log.L("estado.json ilegivel (" + ex.Message + "): confiro tudo de novo");
                return new Estado();
            }
            return e;
        }

        /// <summary>Anota que o arquivo esta certo com esse hash, lendo o tamanho e a hora na hora.</summary>
        public void Marcar(string caminho, string sha, FileInfo fi)
        {
            // Refresh reads size and time now, after the file was written, so the stamp matches
            // what Confere will see later.
            fi.Refresh();
            lock (trava)
                Arquivos[caminho] = new Entrada { Sha256 = sha, Tamanho = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks };
        }

        public void Tirar(string caminho)
        {
            lock (trava) Arquivos.Remove(caminho);
        }

        /// <summary>Esse carimbo ainda bate com o arquivo do disco? O tamanho e a hora anda na frente do hash, de graca.</summary>
        public bool Confere(string caminho, string sha, FileInfo fi)
        {
            Entrada en;
            lock (trava)
            {
                // Only the lookup is locked; the entry is replaced, never mutated, so reading its
                // fields outside the lock is consistent.
                if (!Arquivos.TryGetValue(caminho, out en)) return false;
            }

            // Hash, existence, size and UTC write time must all match; any change made outside the
            // launcher forces a re-check.
            return en.Sha256 == sha && fi.Exists && en.Tamanho == fi.Length && en.Mtime == fi.LastWriteTimeUtc.Ticks;
        }

        public void Salvar(string arquivo)
        {
            StringBuilder sb = new StringBuilder();
            lock (trava)
            {
                sb.Append("{\n\"serie\":").Append(Json.Num(Serie))
                  .Append(",\n\"versao\":").Append(Json.Texto(Versao))
                  .Append(",\n\"arquivos\":{");
                bool primeiro = true;
                foreach (KeyValuePair<string, Entrada> kv in Arquivos)
                {
                    sb.Append(primeiro ? "\n" : ",\n");
                    primeiro = false;
                    sb.Append(Json.Texto(kv.Key)).Append(":{\"sha256\":").Append(Json.Texto(kv.Value.Sha256))
                      .Append(",\"tamanho\":").Append(Json.Num(kv.Value.Tamanho))
                      .Append(",\"mtime\":").Append(Json.Num(kv.Value.Mtime)).Append('}');
                }
                sb.Append("\n}\n}\n");
            }

            // The state is written to a temp file and then swapped in, so a crash mid-write leaves
            // the previous estado.json intact.
            string tmp = arquivo + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Replace requires the target to exist, hence Move for the first save.
            if (File.Exists(arquivo)) File.Replace(tmp, arquivo, null);
            else File.Move(tmp, arquivo);
        }

        public List<string> Caminhos()
        {
            lock (trava)
                return new List<string>(Arquivos.Keys);
        }
    }
}
