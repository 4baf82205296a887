/*
 * Custom-drawn WinForms controls and a modal dialog that share Tema's colours, fonts and DPI
 * scale. BarraProgresso paints a rounded track clipped to its outline and fills it either with a
 * proportional gradient or with a highlight band that a timer moves along. BotaoJanela draws a
 * cross or a dash and highlights on hover. PainelNovidades lays out its Novidade items on every
 * paint and records the total height and the clickable link rectangles there, so wheel scrolling,
 * cursor changes and clicks always work from the last painted layout. Dialogo builds a borderless,
 * draggable form sized from its measured text, and static helpers show it modally and turn the
 * result into a bool.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaZo.Comum;

namespace AldaZo.Launcher
{
    /// <summary>Barra de progresso com progressão ou animação indeterminada, no estilo âmbar líquido.</summary>
    public class BarraProgresso : Control
    {
        /// <summary>
        /// Progress fraction, kept within 0..1 by the Valor setter.
        /// </summary>
        private double valor;
        private bool indeterminada;
        /// <summary>
        /// Drives the indeterminate sweep and runs only while Indeterminada is true.
        /// </summary>
        private readonly System.Windows.Forms.Timer animar = new System.Windows.Forms.Timer { Interval = 30 };
        /// <summary>
        /// Sweep position, cycling from 0 up to 1.3 and wrapping back to 0.
        /// </summary>
        private float fase;

        public BarraProgresso()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            // Each 30 ms tick adds 0.012, so a full 1.3 cycle takes about 108 ticks, roughly 3.25
            // seconds.
            animar.Tick += delegate { fase = (fase + 0.012f) % 1.3f; Invalidate(); };
        }

        public double Valor
        {
            get { return valor; }
            // Input is clamped first, so 1.7 is stored as 1. Changes of 0.0005 or less are ignored
            // to avoid repaints, so going from 0.5 to 0.5002 does nothing.
            set { value = Math.Max(0, Math.Min(1, value)); if (Math.Abs(value - valor) > 0.0005) { valor = value; Invalidate(); } }
        }

        public bool Indeterminada
        {
            get { return indeterminada; }
            // The timer follows the flag, so a determinate bar costs no ticks.
            set { if (value != indeterminada) { indeterminada = value; animar.Enabled = value; Invalidate(); } }
        }

        protected override void Dispose(bool d) { if (d) animar.Dispose(); base.Dispose(d); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tema.Qualidade(g);
            // The half-pixel inset keeps the 1 px border on pixel centres inside the control.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // A radius of half the height gives fully rounded pill-shaped ends.
            float raio = Height / 2f - 1f;
            using (GraphicsPath caminho = Tema.Arredondado(r, raio))
            {
                using (SolidBrush fundo = new SolidBrush(Color.FromArgb(200, 8, 6, 4))) g.FillPath(fundo, caminho);
                // clipar pelo trilho
                Region area = g.Clip;
                // The clip read just above is restored after the fill, so the fill stays inside
                // the rounded track.
                g.SetClip(caminho);

                if (indeterminada)
                {
                    float largura = r.Width * 0.3f;
                    // At fase 0 the band starts 0.3 track widths to the left, ending at the
                    // track's left edge. At 1.3 it starts at the right edge. For a 200 px track at
                    // fase 0, it covers about -59.5..0.5, so the band enters and leaves out of
                    // sight.
                    float x = r.X + (fase - 0.3f) * r.Width;
                    // The brush rectangle is widened by 1 px on each side. The blend fades from
                    // transparent to bright and back, so the band has soft edges.
                    using (LinearGradientBrush luz = new LinearGradientBrush(new RectangleF(x - 1, 0, largura + 2, Height), Color.FromArgb(0, Tema.Ambar), Tema.Ambar, 0f))
                    {
                        luz.WrapMode = WrapMode.TileFlipX;
                        luz.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, Tema.Ambar), Tema.AmbarClaro, Color.FromArgb(0, Tema.Ambar) },
                            Positions = new[] { 0f, 0.5f, 1f }
                        };
                        g.FillRectangle(luz, x, r.Y, largura, r.Height);
                    }
                }
                else if (valor > 0)
                {
                    // The filled width is proportional: valor 0.25 on a 200 px track fills 50 px.
                    RectangleF cheio = new RectangleF(r.X, r.Y, (float)(r.Width * valor), r.Height);
                    // The gradient spans the whole control vertically, so its colours do not
                    // change with the filled width.
                    using (LinearGradientBrush brilho = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), Tema.AmbarClaro, Tema.AmbarEscuro, 90f))
                        g.FillRectangle(brilho, cheio);
                    // reflexo
                    using (SolidBrush reflexo = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                        g.FillRectangle(reflexo, cheio.X, cheio.Y, cheio.Width, cheio.Height * 0.4f);
                }
                // The previous clip is restored before the border is drawn, so the border's outer
                // half is not cut off.
                g.Clip = area;
                area.Dispose();
                using (Pen l = new Pen(Tema.Borda, 1f)) g.DrawPath(l, caminho);
            }
        }
    }

    /// <summary>Botão da barra de título (minimizar/fechar): simples traço desenhado, sem emoji.</summary>
    public class BotaoJanela : Control
    {
        /// <summary>
        /// Picks the cross glyph and the reddish hover background. Otherwise a dash and a pale
        /// hover are drawn.
        /// </summary>
        public bool Fechar;
        private bool sobre;

        public BotaoJanela()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { sobre = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { sobre = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tema.Qualidade(g);
            if (sobre)
            {
                using (SolidBrush fundo = new SolidBrush(Fechar ? Color.FromArgb(170, 150, 40, 30) : Color.FromArgb(60, 255, 214, 144)))
                    g.FillRectangle(fundo, ClientRectangle);
            }
            // Scale factor from 96-dpi units, for example 1.5 at 144 dpi.
            float s = Tema.Dpi / 96f;
            float cx = Width / 2f, cy = Height / 2f;
            // Half the glyph length: 5 px at 96 dpi, 7.5 px at 144 dpi.
            float meio = 5f * s;
            using (Pen l = new Pen(sobre ? Tema.AmbarClaro : Tema.Texto2, 1.4f * s))
            {
                if (Fechar)
                {
                    g.DrawLine(l, cx - meio, cy - meio, cx + meio, cy + meio);
                    g.DrawLine(l, cx - meio, cy + meio, cx + meio, cy - meio);
                }
                else g.DrawLine(l, cx - meio, cy + 1, cx + meio, cy + 1);
            }
        }
    }

    /// <summary>
    /// Plain item data. The panel tolerates null Titulo or Texto, skips an empty Data and shows no
    /// link when Link is null.
    /// </summary>
    public class Novidade
    {
        public string Titulo, Data, Texto;
        public Uri Link;
    }

    /// <summary>Lista de novidades, desenhada e com rolagem.</summary>
    public class PainelNovidades : Control
    {
        private List<Novidade> itens = new List<Novidade>();
        /// <summary>
        /// Text shown only while the list is empty.
        /// </summary>
        private string aviso = "Carregando novidades...";
        /// <summary>
        /// Scroll offset in pixels, clamped between 0 and alturaTotal minus Height.
        /// </summary>
        private float rolagem;
        /// <summary>
        /// Content height from the last paint. Wheel scrolling and the scrollbar both depend on it.
        /// </summary>
        private float alturaTotal;
        /// <summary>
        /// Link hit areas in control coordinates, rebuilt on every paint.
        /// </summary>
        private readonly List<Tuple<RectangleF, Uri>> areas = new List<Tuple<RectangleF, Uri>>();
        public event Action<Uri> AbrirLink;

        public PainelNovidades()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public void Definir(List<Novidade> l, string avisoSeVazio)
        {
            // A null list becomes empty, so the panel shows the notice. Scrolling restarts at the
            // top.
            itens = l ?? new List<Novidade>();
            aviso = avisoSeVazio;
            rolagem = 0;
            Invalidate();
        }

        /// <summary>
        /// Taking focus on hover lets the panel, which is made Selectable, receive wheel messages.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { Focus(); base.OnMouseEnter(e); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One notch (Delta 120) scrolls 40 px at 96 dpi. When the content fits, the upper
            // limit is 0, so scrolling stays at 0.
            rolagem = Math.Max(0, Math.Min(Math.Max(0, alturaTotal - Height), rolagem - e.Delta / 120f * 40f * Tema.Dpi / 96f));
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool sobre = false;
            foreach (Tuple<RectangleF, Uri> a in areas) if (a.Item1.Contains(e.Location)) sobre = true;
            Cursor = sobre ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            foreach (Tuple<RectangleF, Uri> a in areas)
                if (a.Item1.Contains(e.Location))
                {
                    // Only the first matching area fires the event.
                    if (AbrirLink != null) AbrirLink(a.Item2);
                    break;
                }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tema.Qualidade(g);
            float s = Tema.Dpi / 96f;
            using (GraphicsPath caminho = Tema.Arredondado(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6 * s))
            {
                using (SolidBrush fundo = new SolidBrush(Color.FromArgb(150, 20, 14, 9))) g.FillPath(fundo, caminho);
                using (Pen l = new Pen(Color.FromArgb(160, Tema.Borda), 1f)) g.DrawPath(l, caminho);
                // The clip outlives the disposed path, so items are cut at the rounded border.
                g.SetClip(caminho);
            }
            areas.Clear();
            float margem = 14 * s;
            // Leaves 6*s on the right for the scrollbar.
            float largura = Width - margem * 2 - 6*s;
            // y is in control coordinates, already shifted up by the scroll offset.
            float y = margem - rolagem;

            if (itens.Count == 0)
            {
                TextRenderer.DrawText(g, aviso, Tema.Corpo, new Rectangle((int)margem, (int)margem, (int)largura, Height), Tema.Texto3,
                    TextFormatFlags.WordBreak);
                // A zero height hides the scrollbar and pins wheel scrolling at 0.
                alturaTotal = 0; return;
            }

            foreach (Novidade n in itens)
            {
                float topo = y;
                // título
                Size st = TextRenderer.MeasureText(g, n.Titulo ?? "", Tema.CorpoNegrito, new Size((int)largura, 1000), TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, n.Titulo ?? "", Tema.CorpoNegrito, new Rectangle((int)margem, (int)y, (int)largura, st.Height), Tema.AmbarClaro, TextFormatFlags.WordBreak);
                y += st.Height;
                if (!string.IsNullOrEmpty(n.Data))
                {
                    TextRenderer.DrawText(g, n.Data, Tema.Pequena, new Rectangle((int)margem, (int)y, (int)largura, (int)(16 * s)), Tema.Texto3, TextFormatFlags.SingleLine);
                    // The date takes a fixed 17*s row rather than a measured height.
                    y += 17 * s;
                }
                Size sc = TextRenderer.MeasureText(g, n.Texto ?? "", Tema.Corpo, new Size((int)largura, 4000), TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, n.Texto ?? "", Tema.Corpo, new Rectangle((int)margem, (int)(y + 2 * s), (int)largura, sc.Height), Tema.Texto2, TextFormatFlags.WordBreak);
                y += sc.Height + 2 * s;

                if (n.Link != null)
                {
                    // The link's hit area has a fixed 120x18 scaled size, whatever the text width.
                    RectangleF area = new RectangleF(margem, y + 2 * s, 120 * s, 18 * s);
                    TextRenderer.DrawText(g, "Saiba mais ›", Tema.CorpoNegrito, Rectangle.Round(area), Tema.Ambar, TextFormatFlags.SingleLine);
                    areas.Add(Tuple.Create(area, n.Link));
                    y += 22 * s;
                }
                y += 10 * s;
                // After the 10*s gap, the separator sits 5*s above y, midway in that gap.
                using (Pen l = new Pen(Color.FromArgb(70, Tema.Borda), 1f)) g.DrawLine(l, margem, y - 5 * s, margem + largura, y - 5 * s);
                y += 4 * s;
                // Layout stops after an item whose top lies beyond Height + rolagem + 200, so
                // alturaTotal covers only the items laid out up to there.
                if (topo > Height + rolagem + 200) break;
            }
            // Adding rolagem back turns y into a content height that includes the top margin.
            alturaTotal = y + rolagem;

            // barra de rolagem fina
            if (alturaTotal > Height)
            {
                // The thumb is proportional: Height 300 with total 900 gives 100 px, and at
                // rolagem 300 it starts at 100.
                float bh = Height * Height / alturaTotal;
                float by = rolagem / alturaTotal * Height;
                // The thumb is inset 4*s at the top and never shorter than 12*s.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(120, Tema.Ambar)))
                    g.FillRectangle(b, Width - 6 * s, by + 4 * s, 3 * s, Math.Max(12 * s, bh - 8 * s));
            }
        }
    }

    /// <summary>Janela de diálogo: aviso ou pergunta, com a mesma cara da launcher.</summary>
    public class Dialogo : Form
    {
        /// <summary>
        /// Null unless option text was given. PerguntarComOpcao relies on that.
        /// </summary>
        private readonly CheckBox opcao;
        /// <summary>
        /// Cached background, rebuilt only when the client size changes.
        /// </summary>
        private Bitmap fundo;
        /// <summary>
        /// Mouse position at left-button press, used as the drag anchor.
        /// </summary>
        private Point arrasto;

        private Dialogo(string titulo, string texto, string opcaoTexto, string ok, string cancelar)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            Text = titulo;
            BackColor = Tema.Fundo;
            DoubleBuffered = true;
            Font = Tema.Corpo;
            // Any failure to load the embedded icon, including a missing resource, is swallowed
            // and the default icon remains.
            try { using (System.IO.Stream s = typeof(Dialogo).Assembly.GetManifestResourceStream("icone.ico")) Icon = new Icon(s); } catch { }

            float dpi = Tema.Dpi / 96f;
            // Converts 96-dpi design units to rounded device pixels.
            Func<float, int> P = v => (int)Math.Round(v * dpi);
            int w = P(500);
            Size tam = TextRenderer.MeasureText(texto, Tema.Corpo, new Size(w - P(56), 2000), TextFormatFlags.WordBreak);
            // Height is the header (92) plus the text, plus 34 for an option, plus 70 for the
            // buttons. With 40 px of text and no option at 96 dpi this gives 202.
            int h = P(92) + tam.Height + (opcaoTexto != null ? P(34) : 0) + P(70);
            ClientSize = new Size(w, h);

            Label corpo = new Label
            {
                Text = texto, ForeColor = Tema.Texto2, BackColor = Color.Transparent,
                Font = Tema.Corpo, Location = new Point(P(28), P(80)), Size = new Size(w - P(56), tam.Height + P(4))
            };
            Controls.Add(corpo);

            int y = corpo.Bottom + P(10);
            if (opcaoTexto != null)
            {
                opcao = new CheckBox
                {
                    Text = opcaoTexto, ForeColor = Tema.Texto, BackColor = Color.Transparent,
                    Font = Tema.Corpo, Location = new Point(P(28), y), AutoSize = true
                };
                Controls.Add(opcao);
                y += P(34);
            }

            // Right-aligned with a 28 margin, its top 58 above the bottom edge.
            BotaoAmbar confirmar = new BotaoAmbar { Text = ok, Primario = true, Bounds = new Rectangle(w - P(28) - P(150), h - P(58), P(150), P(36)) };
            confirmar.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(confirmar);
            if (cancelar != null)
            {
                // Placed 12 units to the left of the confirm button.
                BotaoAmbar cancel = new BotaoAmbar { Text = cancelar, Bounds = new Rectangle(confirmar.Left - P(12) - P(130), h - P(58), P(130), P(36)) };
                cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(cancel);
                CancelButton = null;
            }
            // With no Accept or Cancel buttons on the form, Enter follows normal focus, and Escape
            // is handled only by the KeyDown handler below.
            AcceptButton = null;

            MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) arrasto = e.Location; };
            // The mouse coordinates are form-relative, so moving the form by their difference from
            // the press point keeps the cursor on the same spot. Dragging works only on the form's
            // own surface.
            MouseMove += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - arrasto.X, Location.Y + e.Y - arrasto.Y); };
            // Lets the form see Escape even while a child button has focus.
            KeyPreview = true;
            // Escape closes with Cancel even in Aviso, which has only an OK button.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Rebuilding only on size changes avoids regenerating the bitmap on every repaint.
            if (fundo == null || fundo.Size != ClientSize)
            {
                if (fundo != null) fundo.Dispose();
                fundo = Tema.ImagemDeFundo(ClientSize, Tema.Dpi / 96f);
            }
            e.Graphics.DrawImageUnscaled(fundo, 0, 0);
            Graphics g = e.Graphics;
            Tema.Qualidade(g);
            float s = Tema.Dpi / 96f;
            Emblema.Desenhar(g, new RectangleF(24 * s, 20 * s, 44 * s, 44 * s), true);
            TextRenderer.DrawText(g, Text, Tema.Secao, new Point((int)(80 * s), (int)(30 * s)), Tema.AmbarClaro);
            Tema.Filete(g, 24 * s, 70 * s, ClientSize.Width - 48 * s);
            using (Pen l = new Pen(Tema.Borda, 1f)) g.DrawRectangle(l, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        public static void Aviso(string titulo, string texto)
        {
            // The result is ignored. Any close simply dismisses the notice.
            using (Dialogo d = new Dialogo(titulo, texto, null, "OK", null)) d.ShowDialog();
        }

        public static bool Perguntar(string titulo, string texto, string ok, string cancelar)
        {
            // Only the confirm button yields true. Escape, cancel or closing the window yields
            // false.
            using (Dialogo d = new Dialogo(titulo, texto, null, ok, cancelar))
                return d.ShowDialog() == DialogResult.OK;
        }

        public static bool? PerguntarComOpcao(string titulo, string texto, string opcaoTexto, string ok, string cancelar, out bool marcada)
        {
            using (Dialogo d = new Dialogo(titulo, texto, opcaoTexto, ok, cancelar))
            {
                bool r = d.ShowDialog() == DialogResult.OK;
                // Read after ShowDialog returns but before the using disposes the form. The value
                // is false when no checkbox exists. The returned value is never null.
                marcada = d.opcao != null && d.opcao.Checked;
                return r;
            }
        }
    }
}
