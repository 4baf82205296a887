using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    public static class Program
    {
        /// <summary>
        /// SelnoVan.exe [--raiz PASTA] [--atalhos] [--desinstalar [--sim]] [--captura ARQ.png [--captura-apos SEGUNDOS]]
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string raiz = null, captura = null, capturaApos = null;
            bool atalhos = false, desinstalar = false, sim = false;
            for (int i = 0; i < args.Length; i++)
            {
                string proximo = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--raiz": raiz = proximo; i++; break;
                    case "--atalhos": atalhos = true; break;
                    case "--desinstalar": desinstalar = true; break;
                    case "--sim": sim = true; break;
                    case "--captura": captura = proximo; i++; break;
                    case "--captura-apos": capturaApos = proximo; i++; break;
                }
            }

            Instalacao inst = new Instalacao(raiz, atalhos);
            Log.Arquivo = inst.ArquivoLog;
            if (!(desinstalar && sim)) // desinstalar sem perguntar nao abre janela: dispensa a tela
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }

            if (desinstalar)
            {
                bool apagarConfig = false;
                if (!sim && Dialogo.PerguntarComOpcao("Desinstalar " + Instalacao.NomeJogo,
                        "O jogo, os downloads pela metade e o launcher serão removidos deste computador.",
                        "Apagar também as configurações e o progresso salvo", "Desinstalar", "Cancelar",
                        out apagarConfig) != true)
                {
                    Log.L("DESINSTALAR cancelado");
                    return 1;
                }
                inst.Desinstalar(apagarConfig);
                return 0;
            }

            Atualizador.LimparAntigos(inst);
            if (!inst.RodandoInstalado) inst.Instalar(Estado.Carregar(inst.ArquivoEstado).Versao);
            Config cfg = Config.Carregar(Path.GetDirectoryName(Instalacao.ExeAtual));
            Log.L("INICIO launcher " + Atualizador.VersaoPropria + " config=" + cfg.Origem);
            foreach (string aviso in cfg.Avisos) Log.L("AVISO config: " + aviso);

            using (JanelaPrincipal janela = new JanelaPrincipal(cfg, inst, captura, capturaApos))
            {
                Application.Run(janela);
                return janela.CodigoSaida;
            }
        }

        /// <summary>Abre o launcher instalado (depois da troca); numa raiz de teste, ela vai junto.</summary>
        public static void AbrirInstalado(Instalacao inst, bool desinstalar, bool mesmaRaiz)
        {
            string args = desinstalar ? "--desinstalar" : "";
            if (mesmaRaiz && inst.RaizDeTeste)
                args += " --raiz \"" + inst.Raiz + "\"" + (inst.ComAtalhos ? " --atalhos" : "");
            Process.Start(new ProcessStartInfo(inst.ExeInstalado, args.Trim())
            {
                WorkingDirectory = inst.Raiz,
                UseShellExecute = false
            });
        }
    }
}
