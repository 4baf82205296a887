/*
 * Runs the launcher's main borderless window, which checks and downloads game files, shows news
 * and server status, and starts the game. The constructor builds the controls and, on Shown,
 * starts one update cycle, the news load and, if configured, a server status poll. Iniciar drives
 * the cycle on worker threads through the Atualizador, while a 150 ms timer reads its shared
 * counters into the progress bar and text. The fase field holds the current phase and decides
 * which buttons are enabled and what is painted. In capture mode the window opens off-screen,
 * saves a PNG of itself after a delay, and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    public class JanelaPrincipal : Form
    {
        /// <summary>
        /// Phases of a cycle: Verificando and Baixando are the normal check and download steps,
        /// Pronto and Erro end a cycle, and Launcher covers replacing the launcher itself.
        /// </summary>
        enum Fase { Verificando, Baixando, Pronto, Erro, Launcher }

        private readonly Config cfg;
        private readonly Instalacao inst;
        private readonly Atualizador at;
        /// <summary>
        /// Scale factor from the screen DPI over 96, used by S to turn the 96-dpi layout numbers
        /// into pixels.
        /// </summary>
        private readonly float k;

        private readonly BotaoAmbar bJogar;
        private readonly BotaoAmbar bConta;
        private readonly BotaoAmbar bReparar;
        private readonly BotaoAmbar bSair;
        private readonly BarraProgresso barra;
        private readonly PainelNovidades novidades;
        /// <summary>
        /// The fast timer refreshes the progress strip about seven times a second; the slow one
        /// polls server status once a minute.
        /// </summary>
        private readonly System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer { Interval = 150 };
        private readonly System.Windows.Forms.Timer relogioStatus = new System.Windows.Forms.Timer { Interval = 60000 };
        private readonly CultureInfo br = new CultureInfo("pt-BR");
        private readonly string captura;
        private readonly double capturaApos;
        /// <summary>
        /// Non-null only while a cycle runs; Iniciar uses it to refuse a second concurrent cycle,
        /// and OnFormClosing uses it to cancel the running one.
        /// </summary>
        private CancellationTokenSource cts;
        private Fase fase = Fase.Verificando;
        private Manifesto manifesto;
        private bool reparo;
        private string erro = "";
        private string etapa = "Procurando atualizações...";
        private string detalhe = "";
        private DateTime ultT = DateTime.UtcNow;
        /// <summary>
        /// Byte count and time of the last speed sample, so AtualizarProgresso can measure the
        /// network speed between samples.
        /// </summary>
        private long ultBytes;
        private double velocidade;
        private string statusTexto = "";
        private string statusMsg = "";
        private Color statusCor = Tema.Cinza;
        private bool statusVisivel;
        private Bitmap fundo;
        /// <summary>
        /// Mouse offset where a title-bar drag began; Point.Empty means no drag is in progress.
        /// </summary>
        private Point arrasto;
        /// <summary>
        /// Exit code left for the caller; the launcher-replacement path sets it to 0 before
        /// closing.
        /// </summary>
        public int CodigoSaida;

        public JanelaPrincipal(Config cfg, Instalacao inst, string captura, string capturaApos)
        {
            this.cfg = cfg;
            this.inst = inst;
            this.captura = captura;
            double seg;
            // The delay is read with the invariant culture, so "1.5" means 1.5 seconds; a null or
            // unparsable value falls back to 4 seconds.
            this.capturaApos = double.TryParse(capturaApos, NumberStyles.Float,
                CultureInfo.InvariantCulture, out seg) ? seg : 4;
            at = new Atualizador(cfg, inst);
            at.Estado = Estado.Carregar(inst.ArquivoEstado);
            k = Tema.Dpi / 96f;

            Text = "Âmbar e Cinza";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Capture mode puts the window far off-screen and keeps it off the taskbar, so the
            // screenshot can be taken without the window showing.
            if (captura != null)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-5000, -5000);
                ShowInTaskbar = false;
            }
            ClientSize = new Size(S(960), S(580));
            BackColor = Tema.Fundo;
            DoubleBuffered = true;
            Font = Tema.Corpo;
            // A missing or unreadable icon resource is ignored and the form keeps the default
            // icon.
            try { using (var s = typeof(JanelaPrincipal).Assembly.GetManifestResourceStream("icone.ico")) Icon = new Icon(s); } catch { }

            var fechar = new BotaoJanela { Fechar = true, Bounds = new Rectangle(S(916), 0, S(44), S(32)) };
            fechar.Click += delegate { Close(); };
            var minimizar = new BotaoJanela { Bounds = new Rectangle(S(872), 0, S(44), S(32)) };
            minimizar.Click += delegate { WindowState = FormWindowState.Minimized; };

            novidades = new PainelNovidades { Bounds = new Rectangle(S(32), S(184), S(560), S(244)) };
            novidades.AbrirLink += AbrirNavegador;

            bConta = new BotaoAmbar { Text = "Criar conta", Bounds = new Rectangle(S(624), S(296), S(304), S(40)) };
            bConta.Click += delegate { if (cfg.CriarConta != null) AbrirNavegador(cfg.CriarConta); };
            // The account button stays disabled when no account-creation address is configured.
            bConta.Enabled = cfg.CriarConta != null;
            bReparar = new BotaoAmbar { Text = "Reparar", Bounds = new Rectangle(S(624), S(344), S(304), S(40)) };
            bReparar.Click += delegate { Iniciar(true); };
            bSair = new BotaoAmbar { Text = "Sair", Bounds = new Rectangle(S(624), S(392), S(304), S(40)) };
            bSair.Click += delegate { Close(); };

            barra = new BarraProgresso { Bounds = new Rectangle(S(32), S(500), S(560), S(16)), Indeterminada = true };

            // Jogar starts disabled; Botoes enables it only once a cycle ends in Pronto or Erro.
            bJogar = new BotaoAmbar
            {
                Text = "Jogar", Primario = true, Font = Tema.BotaoGrande,
                Bounds = new Rectangle(S(624), S(470), S(304), S(74)), Enabled = false
            };
            // The same button plays when ready and, after a failure, starts a normal (non-repair)
            // cycle again.
            bJogar.Click += delegate
            {
                if (fase == Fase.Pronto) Jogar();
                else if (fase == Fase.Erro) Iniciar(false);
            };

            Controls.AddRange(new Control[]
            {
                fechar, minimizar, novidades, bConta, bReparar, bSair, barra, bJogar
            });

            relogio.Tick += delegate { AtualizarProgresso(); };
            relogioStatus.Tick += delegate { CarregarStatus(); };
            MouseDown += delegate(object s, MouseEventArgs e)
            {
                // A drag starts only with the left button inside the top 40 scaled pixels, which
                // is the custom title bar.
                if (e.Button == MouseButtons.Left && e.Y < S(40)) arrasto = e.Location; else arrasto = Point.Empty;
            };
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                // The window moves by how far the mouse has moved from the recorded press point.
                if (e.Button == MouseButtons.Left && arrasto != Point.Empty)
                    Location = new Point(Location.X + e.X - arrasto.X, Location.Y + e.Y - arrasto.Y);
            };
            Shown += delegate
            {
                // The progress timer starts before the first cycle, so counters are shown from the
                // first tick.
                relogio.Start();
                Iniciar(false);
                CarregarNovidades();
                // Status is fetched once right away, and then the timer repeats it every minute.
                if (cfg.Status != null) { CarregarStatus(); relogioStatus.Start(); }
                if (captura != null)
                {
                    // The one-shot timer stops itself on its first tick so the capture happens
                    // exactly once. A delay under 1 ms waits 1 ms: the timer refuses an interval of 0.
                    var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)(this.capturaApos * 1000)) };
                    t.Tick += delegate { t.Stop(); Capturar(); };
                    t.Start();
                }
            };
        }

        // ------------------------------------------------------------- ciclo

        private async void Iniciar(bool reparar)
        {
            // Only one cycle at a time: a call while cts is set returns without doing anything.
            if (cts != null) return;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            reparo = reparar;
            erro = "";
            fase = Fase.Verificando;
            // A repair checks every file, while a normal run only looks for updates; the text
            // shows which one is running.
            etapa = reparar ? "Conferindo todos os arquivos..." : "Procurando atualizações...";
            detalhe = "";
            Botoes();

            try
            {
                // Each step runs on a pool thread, and the await resumes on the UI thread, so
                // fields and controls are only touched from the UI thread between steps.
                Manifesto m = await Task.Run(() => at.ObterManifesto(ct));
                manifesto = m;
                Invalidate();

                // When the manifest asks for a newer launcher, the cycle stops here: the launcher
                // is replaced, the installed copy is opened, and this window closes without
                // touching game files.
                if (at.LauncherDesatualizado(m))
                {
                    // Ciclo único: troca o launcher, reabre e sai.
                    fase = Fase.Launcher;
                    Botoes();
                    await Task.Run(() => at.TrocarLauncher(m, ct));
                    Program.AbrirInstalado(inst, false, true);
                    CodigoSaida = 0;
                    // cts is cleared before Close so that OnFormClosing neither cancels the
                    // finished swap nor logs it as an interrupted update.
                    cts = null;
                    Close();
                    return;
                }

                // The plan is computed from the manifest first (all files in repair mode), then
                // executed, with the phase switching to Baixando between the two steps.
                Atualizador.Plano plano = await Task.Run(() => at.Planejar(m, reparar, ct));

                fase = Fase.Baixando;
                Botoes();
                await Task.Run(() => at.Executar(m, plano, ct));

                fase = Fase.Pronto;
                etapa = reparar ? "Reparo concluído: tudo conferido" : "Pronto para jogar";
                detalhe = Resumo(plano);
                // The uninstall entry is refreshed with the new version only for installs made
                // with shortcuts and only when the entry already exists.
                if (inst.ComAtalhos && Instalacao.ChaveDesinstalacaoExiste())
                    inst.RegistrarDesinstalacao(m.Versao);
            }
            catch (OperationCanceledException) { return; }
            catch (FalhaAtualizacao fa)
            {
                fase = Fase.Erro;
                erro = fa.Message;
            }
            catch (Exception ex)
            {
                Log.L("ERRO " + ex);
                fase = Fase.Erro;
                erro = "Erro inesperado: " + ex.Message;
            }
            finally
            {
                // The source is disposed only if it is still the one this call created; the
                // launcher path has already set it to null.
                if (cts != null && cts.Token == ct) { cts.Dispose(); cts = null; }
            }
            // In the Erro phase detalhe is cleared, so the error message painted in that same area
            // below the heading is not drawn over.
            if (fase == Fase.Erro)
            {
                etapa = "Não foi possível atualizar";
                detalhe = "";
            }
            Botoes();
            AtualizarProgresso();
            Invalidate();
        }

        /// <summary>
        /// Builds the success line from the updater's counters, for example 3 downloaded and 1
        /// deleted gives "3 arquivos atualizados (12,0 MB baixados) · 1 arquivo antigo apagado";
        /// with nothing changed it gives "Tudo em dia".
        /// </summary>
        private string Resumo(Atualizador.Plano p)
        {
            var partes = new List<string>();
            if (at.Baixados > 0)
                partes.Add(at.Baixados + (at.Baixados == 1 ? " arquivo atualizado" : " arquivos atualizados")
                           + " (" + Mb(Interlocked.Read(ref at.BytesRede)) + " baixados)");
            if (at.Apagados > 0)
                partes.Add(at.Apagados + (at.Apagados == 1 ? " arquivo antigo apagado" : " arquivos antigos apagados"));
            if (partes.Count == 0) partes.Add("Tudo em dia");
            return string.Join(" · ", partes);
        }

        private void Botoes()
        {
            // Repair is blocked while busy and until a manifest has been loaded, since it needs
            // the file list.
            bool ocupado = fase == Fase.Verificando || fase == Fase.Baixando || fase == Fase.Launcher;
            bReparar.Enabled = !ocupado && manifesto != null;
            bJogar.Enabled = fase == Fase.Pronto || fase == Fase.Erro;
            bJogar.Text = fase == Fase.Erro ? "Tentar de novo" : "Jogar";
            bJogar.Font = fase == Fase.Erro ? Tema.Botao : Tema.BotaoGrande;
            // The bar runs as indeterminate until a total is known; AtualizarProgresso switches it
            // to a value once counters arrive.
            barra.Indeterminada = (fase == Fase.Verificando || fase == Fase.Launcher);
            if (fase == Fase.Pronto) barra.Valor = 1;
            if (fase == Fase.Erro) barra.Valor = 0;
        }

        private void AtualizarProgresso()
        {
            // Runs on every 150 ms tick but reads counters only while a cycle is active; the
            // counters are written by worker threads, so they are read with Interlocked.Read.
            if (fase == Fase.Verificando || fase == Fase.Baixando || fase == Fase.Launcher)
            {
                // The updater's step text replaces the local one only when it is not empty.
                etapa = at.Etapa.Length > 0 ? at.Etapa : etapa;
                long total = Interlocked.Read(ref at.ConferirTotal);
                long feitos = Interlocked.Read(ref at.ConferirFeitos);
                long bytesT = Interlocked.Read(ref at.BytesTotal);
                long bytesF = Interlocked.Read(ref at.BytesFeitos);
                long bytesRede = Interlocked.Read(ref at.BytesRede);
                DateTime agora = DateTime.UtcNow;
                double dt = (agora - ultT).TotalSeconds;
                // Speed is sampled at most every 0.5 s and smoothed: with a prior speed of 1 MB/s
                // and a new sample of 2 MB/s, the new value is 0.75×1 + 0.25×2 = 1.25 MB/s; the
                // first sample is taken as it is.
                if (dt >= 0.5)
                {
                    double v = (bytesRede - ultBytes) / dt;
                    velocidade = velocidade <= 0 ? v : velocidade * 0.75 + v * 0.25;
                    ultBytes = bytesRede;
                    ultT = agora;
                }
                // While checking, progress counts bytes checked against the total to check.
                if (fase == Fase.Verificando && total > 0)
                {
                    barra.Indeterminada = false;
                    barra.Valor = (double)feitos / total;
                    detalhe = Mb(feitos) + " de " + Mb(total) + " conferidos";
                }
                else if (fase == Fase.Baixando || fase == Fase.Launcher)
                {
                    if (bytesT > 0)
                    {
                        barra.Indeterminada = false;
                        barra.Valor = (double)bytesF / bytesT;
                        // The remaining time is shown only above 1024 bytes/s, so that a stalled
                        // or starting download does not show a huge estimate.
                        string eta = velocidade > 1024
                            ? " · faltam " + Tempo((bytesT - bytesF) / velocidade) : "";
                        long afeitos = Interlocked.Read(ref at.ArquivosFeitos);
                        long atotal = Interlocked.Read(ref at.ArquivosTotal);
                        detalhe = Mb(bytesF) + " de " + Mb(bytesT) + " · " + Mb((long)velocidade) + "/s" + eta
                                  + (atotal > 0 ? " · " + afeitos + " de " + atotal + " arquivos" : "");
                    }
                    else if (fase == Fase.Baixando && bytesT == 0) barra.Indeterminada = true;
                }
            }
            // Only the bottom strip with the bar and text is repainted, not the whole window.
            Invalidate(new Rectangle(0, S(440), S(610), S(140)));
        }

        /// <summary>
        /// Divides by 1048576 and formats with the pt-BR decimal comma: 1572864 bytes gives "1,5
        /// MB"; from 100 MB upward no decimal is shown, so 157286400 gives "150 MB".
        /// </summary>
        private string Mb(long b) { return (b / 1048576.0).ToString(b >= 100L * 1024 * 1024 ? "0" : "0.0", br) + " MB"; }
        private static string Tempo(double s)
        {
            // Infinite, NaN or anything above 359999 s (99:59:59) shows "--"; otherwise seconds
            // are rounded up, so 61.2 s gives "1:02" and 3725 s gives "1:02:05".
            if (double.IsInfinity(s) || double.IsNaN(s) || s > 359999) return "--";
            var t = TimeSpan.FromSeconds(Math.Ceiling(s));
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        // ------------------------------------------------------------- ações

        private void Jogar()
        {
            // Without a manifest the executable path is not known, so nothing is started.
            if (manifesto == null) return;
            if (inst.JogoAberto(manifesto.Executavel))
            {
                Dialogo.Aviso("Âmbar e Cinza", "O jogo já está aberto.");
                return;
            }
            // Manifest paths use forward slashes and are converted to the system separator before
            // they are joined with the game folder.
            string exe = Path.Combine(inst.Jogo, manifesto.Executavel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // The game starts with its own folder as the working directory, and the launcher
                // closes only after the start call returned without an exception.
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false
                });
                Log.L("JOGAR " + exe);
                Close();
            }
            catch (Exception ex)
            {
                // A failed start points the user to Reparar, since the executable may be missing
                // or damaged.
                Dialogo.Aviso("Âmbar e Cinza", "Não foi possível abrir o jogo: " + ex.Message +
                    "\nUse Reparar.");
            }
        }

        private void AbrirNavegador(Uri u)
        {
            // Only addresses that pass Config.UrlPermitida are opened; a failure to open is
            // logged, not shown.
            if (u == null || !Config.UrlPermitida(u)) return;
            // O shell-execute do Mono nao chega ao xdg-open com um endereco: ali ele e chamado direto.
            try { Process.Start(Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", "\"" + u.AbsoluteUri + "\"")
                                                                     : new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Log.L("AVISO navegador: " + ex.Message); }
        }

        private async void CarregarNovidades()
        {
            // With no news address configured, the panel shows a fixed message and no request is
            // made.
            if (cfg.Novidades == null) { novidades.Definir(null, "Sem novidades configuradas."); return; }
            try
            {
                string texto = await Task.Run(() => Rede.Texto(cfg.Novidades, 512 * 1024, CancellationToken.None, 15));
                var raiz = Json.Objeto(texto);
                var lista = new List<Novidade>();
                // Entries that are not JSON objects are skipped, and the list stops at 30 items.
                foreach (object o in Json.Lista(raiz, "novidades"))
                {
                    var it = o as Dictionary<string, object>;
                    if (it == null) continue;
                    Uri link = null;
                    string l = Json.Str(it, "link", null);
                    // A link that does not parse stays null, and one that parses but is not
                    // allowed is dropped, so the item is shown without a link.
                    if (!string.IsNullOrEmpty(l) && Uri.TryCreate(l, UriKind.Absolute, out link)
                        && !Config.UrlPermitida(link)) link = null;
                    lista.Add(new Novidade
                    {
                        Titulo = Corta(Json.Str(it, "titulo", ""), 120),
                        Data = Corta(Json.Str(it, "data", ""), 40),
                        Texto = Corta(Json.Str(it, "texto", ""), 1500),
                        Link = link
                    });
                    if (lista.Count >= 30) break;
                }
                novidades.Definir(lista, "Sem novidades por enquanto.");
            }
            catch (Exception ex)
            {
                // Any failure, whether network or JSON, leaves the panel with a short message and
                // only logs the detail.
                Log.L("AVISO novidades: " + ex.Message);
                novidades.Definir(null, "Não foi possível carregar as novidades agora.");
            }
        }

        /// <summary>
        /// Null becomes an empty string; a longer string is cut to n characters plus an ellipsis,
        /// so the result can be n + 1 characters.
        /// </summary>
        private static string Corta(string s, int n) { return s == null ? "" : s.Length <= n ? s : s.Substring(0, n) + "…"; }

        private async void CarregarStatus()
        {
            try
            {
                string texto = await Task.Run(() => Rede.Texto(cfg.Status, 64 * 1024, CancellationToken.None, 10));
                var raiz = Json.Objeto(texto);
                bool online = Json.Bool(raiz, "online", false);
                // -1 marks a missing player count, and then only "No ar" is shown.
                long jog = Json.Long(raiz, "jogadores", -1);
                statusTexto = online ? "No ar" + (jog >= 0 ? " · " + jog + (jog == 1 ? " jogador" : " jogadores") : "") : "Fora do ar";
                statusCor = online ? Tema.Verde : Tema.Erro;
                statusMsg = Corta(Json.Str(raiz, "mensagem", ""), 90);
                statusVisivel = true;
            }
            catch (Exception ex)
            {
                // The failure is logged only when status was showing before, so a server that
                // stays unreachable is not logged again every minute.
                if (statusVisivel) Log.L("AVISO status: " + ex.Message);
                statusVisivel = false;
            }
            // Repaints the right-hand card area that holds the status and installation cards.
            Invalidate(new Rectangle(S(610), S(40), S(350), S(200)));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background image is built once and rebuilt only when the client size changes,
            // and the old bitmap is disposed.
            if (fundo == null || fundo.Size != ClientSize)
            {
                if (fundo != null) fundo.Dispose();
                fundo = Tema.ImagemDeFundo(ClientSize, k);
            }
            e.Graphics.DrawImageUnscaled(fundo, 0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tema.Qualidade(g);

            Emblema.Desenhar(g, new RectangleF(S(12), S(7), S(20), S(20)), true);
            TextRenderer.DrawText(g, "Âmbar e Cinza", Tema.Pequena, new Point(S(38), S(10)), Tema.Texto3);

            Emblema.Desenhar(g, new RectangleF(S(28), S(52), S(76), S(76)), true);
            // The title is drawn twice, first offset by 2 px in translucent black as a shadow,
            // then in amber on top.
            TextRenderer.DrawText(g, "Âmbar e Cinza", Tema.Titulo, new Point(S(112) + 2, S(54) + 2), Color.FromArgb(160, 0, 0, 0));
            TextRenderer.DrawText(g, "Âmbar e Cinza", Tema.Titulo, new Point(S(112), S(54)), Tema.AmbarClaro);

            // The subtitle prefers the manifest's own text, then its version, and shows "Beta
            // aberto" before any manifest has loaded.
            string sub = manifesto != null
                ? (string.IsNullOrEmpty(manifesto.Texto) ? "Versão " + manifesto.Versao : manifesto.Texto)
                : "Beta aberto";
            TextRenderer.DrawText(g, sub + "  ·  launcher " + Atualizador.VersaoPropria, Tema.Subtitulo,
                new Point(S(116), S(102)), Tema.Texto2);

            TextRenderer.DrawText(g, "Novidades", Tema.Secao, new Point(S(32), S(150)), Tema.AmbarClaro);
            Tema.Filete(g, S(32), S(176), S(560));

            if (statusVisivel)
            {
                var campoStatus = new RectangleF(S(624), S(52), S(304), S(96));
                Cartao(g, campoStatus);
                TextRenderer.DrawText(g, "Servidor", Tema.Pequena, new Point(S(640), S(60)), Tema.Texto3);
                using (var b = new SolidBrush(statusCor)) g.FillEllipse(b, S(641), S(83), S(11), S(11));
                using (var b = new SolidBrush(Color.FromArgb(60, statusCor))) g.FillEllipse(b, S(637), S(79), S(19), S(19));
                TextRenderer.DrawText(g, statusTexto, Tema.CorpoNegrito, new Point(S(662), S(79)), Tema.Texto);
                if (statusMsg.Length > 0)
                    TextRenderer.DrawText(g, statusMsg, Tema.Pequena, new Rectangle(S(640), S(103), S(280), S(38)),
                        Tema.Texto2, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            }

            // The installation card moves up to where the status card would be when status is
            // hidden.
            var campo = new RectangleF(S(624), S(statusVisivel ? 160 : 52), S(304), S(64));
            Cartao(g, campo);
            TextRenderer.DrawText(g, "Instalação", Tema.Pequena, new Point(S(640), (int)campo.Y + S(8)), Tema.Texto3);
            // A Serie of 0 or a missing state counts as not installed.
            string versao = at.Estado != null && at.Estado.Serie > 0
                ? "Versão instalada: " + at.Estado.Versao : "Ainda não instalado";
            TextRenderer.DrawText(g, versao, Tema.CorpoNegrito, new Point(S(640), (int)campo.Y + S(26)), Tema.Texto);
            if (fase == Fase.Pronto && manifesto != null)
                TextRenderer.DrawText(g, Mb(manifesto.Total) + " em disco", Tema.Pequena,
                    new Point(S(640), (int)campo.Y + S(45)), Tema.Texto2);

            // Darkens the bottom band below 450 scaled pixels behind the progress area.
            using (var b = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                g.FillRectangle(b, 0, S(450), ClientSize.Width, ClientSize.Height - S(450));
            Tema.Filete(g, 0, S(450), ClientSize.Width);

            TextRenderer.DrawText(g, etapa, Tema.CorpoNegrito, new Rectangle(S(32), S(470), S(560), S(24)),
                fase == Fase.Erro ? Tema.Erro : Tema.Texto,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, detalhe, Tema.Corpo, new Rectangle(S(32), S(522), S(560), S(22)),
                Tema.Texto2, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The error text is drawn with word wrap over the detail line's area and may take two
            // lines.
            if (erro.Length > 0)
                TextRenderer.DrawText(g, erro, Tema.Pequena, new Rectangle(S(32), S(522), S(570), S(48)),
                    Tema.Erro, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);

            // The 1 px border is drawn inside the client area; width and height minus 1 keep the
            // right and bottom edges visible.
            using (var p = new Pen(Tema.Borda, 1))
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Scales a 96-dpi layout value and rounds it; at 144 dpi k is 1.5, so S(960) is 1440.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * k); }

        private static void Cartao(Graphics g, RectangleF r)
        {
            // The corner radius is 6 px at 96 dpi, scaled by the surface's DPI; a zero-height
            // rectangle gets square corners.
            using (var p = Tema.Arredondado(r, r.Height > 0 ? 6 * g.DpiX / 96f : 0))
            {
                using (var b = new SolidBrush(Color.FromArgb(150, 20, 14, 9))) g.FillPath(b, p);
                using (var pen = new Pen(Color.FromArgb(160, Tema.Borda), 1)) g.DrawPath(pen, p);
            }
        }

        /// <summary>
        /// Saves the whole client area as a PNG at the capture path, logs the current phase and
        /// texts, and always closes the window, even when saving fails.
        /// </summary>
        private void Capturar()
        {
            try
            {
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    DrawToBitmap(bmp, new Rectangle(Point.Empty, ClientSize));
                    // O DrawToBitmap do Mono nao desenha os controles filhos: cada um vai por cima, no lugar dele.
                    if (Type.GetType("Mono.Runtime") != null)
                        using (var g = Graphics.FromImage(bmp))
                            foreach (Control c in Controls)
                                using (var f = new Bitmap(c.Width, c.Height))
                                {
                                    c.DrawToBitmap(f, new Rectangle(Point.Empty, c.Size));
                                    g.DrawImage(f, c.Location);
                                }
                    bmp.Save(captura, System.Drawing.Imaging.ImageFormat.Png);
                }
                Log.L("CAPTURA " + captura + " fase=" + fase + " etapa=" + etapa + " detalhe=" + detalhe + " erro=" + erro);
            }
            catch (Exception ex) { Log.L("AVISO captura: " + ex.Message); }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a cycle cancels it; Iniciar then catches the cancellation and leaves
            // the form untouched.
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                Log.L("FECHAR com atualizacao em curso: retomada na proxima abertura");
            }
            // The timers are stopped so that no tick touches the form while it closes.
            relogio.Stop();
            relogioStatus.Stop();
            base.OnFormClosing(e);
        }
    }
}
