/*
 * Turns a PDF into a flat list of positioned text tokens. Each page's content stream is walked
 * recursively, and text and graphics operators update the matrix state for that page. Every Tj or
 * TJ string then becomes a token with the page index, rounded x/y and trimmed text. The whole
 * extraction runs through the TimedExecutor under the label "Nota.Extrair".
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using BRABELIX.Data.Infra;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Nota
{
    public sealed class PdfSharpNotaExtractor : INotaExtractor
    {
        private readonly TimedExecutor _timing;
        /// <summary>
        /// Without an executor, one built with null is used, so Extrair always goes through
        /// _timing.
        /// </summary>
        public PdfSharpNotaExtractor(TimedExecutor? timing = null)
            => _timing = timing ?? new TimedExecutor(null);

        public IReadOnlyList<TokenPosicionado> Extrair(byte[] pdf) => _timing.Run("Nota.Extrair", () =>
        {
            var saida = new List<TokenPosicionado>();
            using var ms = new MemoryStream(pdf);
            using var doc = PdfTextoExtractor.Abrir(ms);
            for (int p = 0; p < doc.Pages.Count; p++)
                Walk(PdfTextoExtractor.LerConteudo(doc.Pages[p]), new Estado(), p, saida);
            return saida;
        });

        private static void Walk(CObject obj, Estado st, int pg, List<TokenPosicionado> saida)
        {
            // Nested sequences are walked depth-first in stream order; anything that is neither a
            // sequence nor an operator is skipped.
            if (obj is CSequence seq) { foreach (var o in seq) Walk(o, st, pg, saida); return; }
            if (obj is not COperator op) return;
            Exec(op, st, pg, saida);
        }

        private static void Exec(COperator op, Estado st, int pg, List<TokenPosicionado> saida)
        {
            var ops = op.Operands;
            // N reads operand i as a double and yields 0 when it is missing or not numeric, so
            // short operand lists never throw.
            double N(int i) => ops.Count > i ? ops[i] switch
            {
                CInteger iv => iv.Value,
                CReal rv => rv.Value,
                _ => 0
            } : 0;

            switch (op.OpCode.Name)
            {
                // BT resets only the text and line matrices; the CTM set by cm keeps applying.
                case "BT": st.Tm = Mat.Id; st.Lm = Mat.Id; break;
                case "Tm": st.Tm = new Mat(N(0), N(1), N(2), N(3), N(4), N(5)); st.Lm = st.Tm; break;
                case "Td": st.Lm = Mat.Translate(N(0), N(1)).Mul(st.Lm); st.Tm = st.Lm; break;
                // TD also stores leading as the negated ty, so a later T* repeats the same
                // vertical step: for example, TD 0 -12 sets Leading 12, then T* translates by (0,
                // -12).
                case "TD": st.Leading = -N(1); st.Lm = Mat.Translate(N(0), N(1)).Mul(st.Lm); st.Tm = st.Lm; break;
                case "TL": st.Leading = N(0); break;
                case "T*": st.Lm = Mat.Translate(0, -st.Leading).Mul(st.Lm); st.Tm = st.Lm; break;
                case "q": st.Pilha.Push(st.Ctm); break;
                // Q on an empty stack is ignored instead of throwing.
                case "Q": if (st.Pilha.Count > 0) st.Ctm = st.Pilha.Pop(); break;
                // The new matrix is multiplied in front of the current CTM.
                case "cm": st.Ctm = new Mat(N(0), N(1), N(2), N(3), N(4), N(5)).Mul(st.Ctm); break;
                case "Tj":
                    if (ops.Count > 0 && ops[0] is CString s1) Emit(s1.Value, st, pg, saida);
                    break;
                case "TJ":
                    if (ops.Count > 0 && ops[0] is CArray arr)
                    {
                        var sb = new StringBuilder();
                        // Numeric spacing entries in the TJ array are skipped, so the string
                        // pieces are joined with no gap.
                        foreach (var el in arr) if (el is CString cs) sb.Append(cs.Value);
                        Emit(sb.ToString(), st, pg, saida);
                    }
                    break;
            }
        }

        private static void Emit(string texto, Estado st, int pg, List<TokenPosicionado> saida)
        {
            // Whitespace-only strings produce no token.
            if (string.IsNullOrWhiteSpace(texto)) return;
            // The E/F of Tm × Ctm give the position on the page; Arred then rounds to one decimal,
            // so 712.26 and 712.34 both become 712.3.
            var tm = st.Tm.Mul(st.Ctm);
            saida.Add(new TokenPosicionado(pg, Arred(tm.E), Arred(tm.F), texto.Trim()));
        }

        // O arredondamento barato de marcar-matriz-por-elemento (identidade em vez de delta) dividia a
        // MESMA linha em chaves ligeiramente diferentes por token, e o agrupamento partia a linha em duas
        // - sintoma visivel: a sub-coluna "Compra CBLC" inteira vazia. 1 casa decimal estabiliza.
        private static decimal Arred(double v) => Math.Round((decimal)v, 1);

        /// <summary>
        /// Row-vector affine matrix [a b; c d; e f]; Mul(o) returns this × o, so the left matrix
        /// applies first. Example: Translate(5,0).Mul(Translate(0,3)) gives E=5, F=3.
        /// </summary>
        private struct Mat(double a, double b, double c, double d, double e, double f)
        {
            public double E => E_;
            public double F => F_;
            private double A = a, B = b, C = c, D = d, E_ = e, F_ = f;

            public static Mat Id => new(1, 0, 0, 1, 0, 0);
            public static Mat Translate(double x, double y) => new(1, 0, 0, 1, x, y);

            public Mat Mul(Mat o) => new(
                A * o.A + B * o.C,
                A * o.B + B * o.D,
                C * o.A + D * o.C,
                C * o.B + D * o.D,
                E_ * o.A + F_ * o.C + o.E_,
                E_ * o.B + F_ * o.D + o.F_);
        }

        private sealed class Estado
        {
            public double Leading;
            public Mat Tm = Mat.Id, Lm = Mat.Id, Ctm = Mat.Id;
            public readonly Stack<Mat> Pilha = new();
        }
    }
}
