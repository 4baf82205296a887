using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    /// <summary>
    /// De onde o launcher tira as pastas e os atalhos. Sem raiz de teste, o jogo nasce em
    /// %LocalAppData%\AldaZo\jogo e o atalho na area de trabalho aponta para o launcher instalado.
    /// </summary>
    public class Instalacao
    {
        public const string NomeExe = "SelnoVan.exe";
        public const string NomeJogo = "Âmbar e Cinza";
        private const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AldaZo";

        /// <summary>A pasta se chama pelo nome sem acento: melhor compatibilidade com o Windows.</summary>
        public const string EmpresaJogo = "AldaZo";

        public readonly string Raiz;
        public readonly bool RaizDeTeste;
        public bool ComAtalhos;

        public Instalacao(string raizTeste, bool atalhos)
        {
            RaizDeTeste = !string.IsNullOrEmpty(raizTeste);
            Raiz = RaizDeTeste
                ? Path.GetFullPath(raizTeste)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EmpresaJogo);
            // Num teste, atalho so se for pedido: nao encho a area de trabalho de quem esta testando.
            ComAtalhos = !RaizDeTeste || atalhos;
        }

        public string Jogo { get { return Path.Combine(Raiz, "jogo"); } }
        public string Baixando { get { return Path.Combine(Raiz, "baixando"); } }
        public string ArquivoEstado { get { return Path.Combine(Raiz, "estado.json"); } }
        public string ArquivoLog { get { return Path.Combine(Raiz, "launcher.log"); } }
        public string ExeInstalado { get { return Path.Combine(Raiz, NomeExe); } }
        public static string ExeAtual { get { return Path.GetFullPath(Assembly.GetExecutingAssembly().Location); } }
        public bool RodandoInstalado { get { return string.Equals(ExeAtual, Path.GetFullPath(ExeInstalado), StringComparison.OrdinalIgnoreCase); } }
        public string AtalhoAreaDeTrabalho { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NomeJogo + ".lnk"); } }
        public string AtalhoMenuIniciar { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NomeJogo + ".lnk"); } }

        public void Instalar(string versao)
        {
            Directory.CreateDirectory(Raiz);
            string origem = ExeAtual;
            // When already running from the install folder, copying onto itself would fail, so the
            // exe copy is skipped.
            if (!RodandoInstalado)
            {
                // Para a raiz vao so o exe e, se houver, o launcher.json ao lado dele.
                string copia = ExeInstalado + ".copia";
                // Copying to a side name first means ExeInstalado is never left half-written if
                // the copy fails.
                File.Copy(origem, copia, true);
                if (File.Exists(ExeInstalado))
                {
                    string velho = ExeInstalado + ".antigo";
                    // A leftover .antigo from an earlier run is cleared so the rename below can
                    // succeed; failure here is ignored.
                    try { if (File.Exists(velho)) File.Delete(velho); } catch { }
                    try { File.Delete(ExeInstalado); }
                    catch (IOException) { File.Move(ExeInstalado, velho); } // rodando (outro launcher aberto): so troca o nome, que nao fica preso
                    catch (UnauthorizedAccessException) { File.Move(ExeInstalado, velho); }
                }
                File.Move(copia, ExeInstalado);
                string cfg = Path.Combine(Path.GetDirectoryName(origem), "launcher.json");
                if (File.Exists(cfg)) File.Copy(cfg, Path.Combine(Raiz, "launcher.json"), true);
            }
            Directory.CreateDirectory(Jogo);
            if (ComAtalhos)
            {
                CriarAtalho(AtalhoAreaDeTrabalho);
                CriarAtalho(AtalhoMenuIniciar);
                // The uninstall entry is tied to shortcuts, so test installs without shortcuts
                // leave no registry trace.
                RegistrarDesinstalacao(versao);
            }
            Log.L("INSTALAR raiz=" + Raiz + " atalhos=" + ComAtalhos + " versao=" + versao);
        }

        /// <summary>Atalho .lnk pelo WScript.Shell do proprio Windows: sem dependencia de terceiros.</summary>
        private void CriarAtalho(string lnk)
        {
            object shell = null, sl = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(t);
                sl = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type tsl = sl.GetType();
                tsl.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sl, new object[] { ExeInstalado });
                tsl.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sl, new object[] { Raiz });
                tsl.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sl, new object[] { ExeInstalado + ",0" });
                tsl.InvokeMember("Description", BindingFlags.SetProperty, null, sl, new object[] { "Abre o launcher de " + NomeJogo });
                tsl.InvokeMember("Save", BindingFlags.InvokeMethod, null, sl, null);
            }
            catch (Exception e)
            {
                Log.L("AVISO atalho nao criado (" + lnk + "): " + e.Message);
            }
            finally
            {
                // COM objects are released explicitly, even after a failure, rather than waiting
                // for the finalizer.
                if (sl != null) Marshal.FinalReleaseComObject(sl);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        public void RegistrarDesinstalacao(string versao)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar))
                {
                    k.SetValue("DisplayName", NomeJogo);
                    k.SetValue("DisplayVersion", string.IsNullOrEmpty(versao) ? "0" : versao);
                    k.SetValue("Publisher", NomeJogo);
                    k.SetValue("DisplayIcon", ExeInstalado + ",0");
                    k.SetValue("InstallLocation", Raiz);
                    k.SetValue("UninstallString", "\"" + ExeInstalado + "\" --desinstalar");
                    k.SetValue("QuietUninstallString", "\"" + ExeInstalado + "\" --desinstalar --sim");
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is a DWord, so the KB total is capped at int.MaxValue before
                    // the cast.
                    k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, TamanhoKB()), RegistryValueKind.DWord);
                }
            }
            catch (Exception e) { Log.L("AVISO chave de desinstalacao nao gravada: " + e.Message); }
        }

        public long TamanhoKB()
        {
            long total = 0;
            try
            {
                if (Directory.Exists(Raiz))
                    foreach (string arq in Directory.GetFiles(Raiz, "*", SearchOption.AllDirectories))
                        total += new FileInfo(arq).Length;
            }
            catch { }
            // Sizes are summed in bytes and divided once, so 1536 bytes in total reports 1 KB;
            // unreadable folders simply give a smaller total.
            return total / 1024;
        }

        /// <summary>O Windows ainda lista o programa em "Instalar/Remover Programas"?</summary>
        public static bool ChaveDesinstalacaoExiste()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ChaveDesinstalar))
                return k != null;
        }

        public void Desinstalar(bool apagarConfig)
        {
            Log.L("DESINSTALAR raiz=" + Raiz + " apagarConfig=" + apagarConfig);
            if (ComAtalhos)
            {
                foreach (string lnk in new[] { AtalhoAreaDeTrabalho, AtalhoMenuIniciar })
                    try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
                // Shortcuts and the uninstall key are removed only when this install made them
                // (ComAtalhos), matching Instalar.
                try { Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false); } catch { }
            }
            foreach (string pasta in new[] { Jogo, Baixando })
                try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
                catch (Exception e) { Log.L("AVISO nao apaguei " + pasta + ": " + e.Message); }
            foreach (string arq in new[] { ArquivoEstado, Path.Combine(Raiz, "launcher.json") })
                try { if (File.Exists(arq)) File.Delete(arq); } catch { }
            // Settings under the user's registry and LocalLow are touched only for a real install
            // and only when asked.
            if (apagarConfig && !RaizDeTeste)
            {
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\AldaZo", false); } catch { }
                try
                {
                    string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                "AppData", "LocalLow", EmpresaJogo);
                    if (Directory.Exists(local)) Directory.Delete(local, true);
                }
                catch { }
            }
            // Com o launcher rodando, o exe dele fica travado e a raiz nao some por dentro do processo.
            // Se a raiz nao e a de um disco e so tem coisas do launcher, sai um ajudante que espera o
            // Windows soltar o arquivo e manda a pasta inteira embora.
            if (File.Exists(ExeInstalado) && Path.GetPathRoot(Raiz) != Raiz && SoCoisasDoLauncher())
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"%RAIZ_APAGAR%\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() };
                // The path goes through an environment variable, not the command text, so
                // characters in it are not parsed by cmd.
                psi.EnvironmentVariables["RAIZ_APAGAR"] = Raiz;
                Process.Start(psi);
            }
        }

        /// <summary>Launcher instalado por engano numa pasta cheia de outras coisas: nao apago a pasta toda.</summary>
        private bool SoCoisasDoLauncher()
        {
            foreach (string e in Directory.GetFileSystemEntries(Raiz))
            {
                string nome = Path.GetFileName(e).ToLowerInvariant();
                // Coisas do launcher: pastas dele, o exe e suas copias, o log, o estado e a config.
                if (nome == "jogo" || nome == "baixando" || nome.StartsWith(NomeExe.ToLowerInvariant()) ||
                    nome.StartsWith("launcher.log") || nome.StartsWith("estado.json") || nome == "launcher.json")
                    continue;
                Log.L("AVISO a raiz tem " + nome + ": nao apago a pasta inteira, so o que e do launcher");
                return false;
            }
            return true;
        }

        /// <summary>
        /// O jogo esta aberto? Compara o caminho do processo de verdade, porque outros processos podem
        /// ter o mesmo nome — so o que esta rodando da pasta do jogo conta.
        /// </summary>
        public bool JogoAberto(string exe)
        {
            // Slashes are normalised so the path compares equal to the system-style MainModule
            // path.
            string caminho = Path.GetFullPath(Path.Combine(Jogo, exe.Replace('/', Path.DirectorySeparatorChar)));
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                try
                {
                    if (string.Equals(p.MainModule.FileName, caminho, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { /* processo de outro usuario ou que ja saiu: nao e o nosso */ }
                finally { p.Dispose(); }
            return false;
        }
    }
}
