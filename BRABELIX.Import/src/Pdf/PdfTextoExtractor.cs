using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace BRABELIX.Import.Pdf;

/// <summary>
/// O texto de um PDF em linhas, lido do fluxo de conteúdo de cada página pelo PDFsharp: cada
/// trecho de texto com a sua posição, os trechos da mesma altura juntos numa <see cref="LinhaDeTexto"/>
/// e, dentro da linha, os trechos encostados juntos numa coluna.
/// </summary>
public static class PdfTextoExtractor
{
    /// <summary>Abre o PDF para leitura; protegido por senha ou danificado vira a mensagem que a tela mostra.</summary>
    public static PdfDocument Abrir(Stream pdf)
    {
        try { return PdfReader.Open(pdf, PdfDocumentOpenMode.Import); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new InvalidOperationException(LeituraDoPdf.PdfProtegido, ex);
        }
    }

    /// <summary>Os operadores do fluxo de conteúdo da página.</summary>
    public static CSequence LerConteudo(PdfPage pagina) => ContentReader.ReadContent(pagina);

    /// <summary>
    /// As linhas de texto do PDF, página a página, de cima para baixo; cada coluna na ordem da
    /// esquerda para a direita. Um PDF sem texto (uma imagem) dá a lista vazia.
    /// </summary>
    public static IReadOnlyList<LinhaDeTexto> Linhas(byte[] pdf) => Linhas(pdf, 1.0, false);

    /// <summary>
    /// As linhas com outra tolerância de altura e, querendo, também o texto dos formulários: a
    /// segunda leitura, mais tolerante, de um PDF cuja primeira leitura não achou texto.
    /// </summary>
    /// <param name="pdf">Os bytes do PDF.</param>
    /// <param name="toleranciaY">A diferença de altura, em pontos, dentro da qual dois trechos são da mesma linha.</param>
    /// <param name="lerFormularios">Se o texto guardado em formulários (XObject de forma) também é lido.</param>
    public static IReadOnlyList<LinhaDeTexto> Linhas(byte[] pdf, double toleranciaY, bool lerFormularios)
    {
        using var ms = new MemoryStream(pdf);
        using var doc = Abrir(ms);
        var saida = new List<LinhaDeTexto>();
        for (var p = 0; p < doc.Pages.Count; p++)
        {
            var pagina = doc.Pages[p];
            var trechos = new List<Trecho>();
            CSequence conteudo;
            try { conteudo = LerConteudo(pagina); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { throw new InvalidOperationException(LeituraDoPdf.PdfProtegido, ex); }
            new Leitor(trechos, lerFormularios).Ler(conteudo, pagina.Elements.GetDictionary("/Resources"), Mat.Id, 0);
            saida.AddRange(Agrupar(p, trechos, toleranciaY));
        }
        return saida;
    }

    private sealed record Trecho(double X, double Y, double Fim, double Tamanho, string Texto);

    /// <summary>Os trechos da mesma altura viram uma linha; os encostados, uma coluna.</summary>
    private static IEnumerable<LinhaDeTexto> Agrupar(int pagina, List<Trecho> trechos, double toleranciaY)
    {
        var linhas = new List<List<Trecho>>();
        foreach (var t in trechos.Where(t => t.Texto.Trim().Length > 0).OrderByDescending(t => t.Y).ThenBy(t => t.X))
        {
            if (linhas.Count > 0 && Math.Abs(linhas[^1][0].Y - t.Y) <= toleranciaY) linhas[^1].Add(t);
            else linhas.Add([t]);
        }
        foreach (var linha in linhas)
        {
            var colunas = new List<(double X, string Texto)>();
            double fim = double.NegativeInfinity, tamanho = 0;
            foreach (var t in linha.OrderBy(t => t.X))
            {
                var folga = t.X - fim;
                // Encostado (até meio corpo de distância) continua a mesma coluna: com espaço quando
                // há um vão, sem espaço quando um trecho começa onde o outro acaba.
                if (colunas.Count > 0 && folga <= 0.5 * Math.Max(tamanho, t.Tamanho))
                {
                    var (x, texto) = colunas[^1];
                    var junta = folga > 0.12 * Math.Max(tamanho, t.Tamanho) && !texto.EndsWith(' ') && !t.Texto.StartsWith(' ');
                    colunas[^1] = (x, texto + (junta ? " " : "") + t.Texto);
                }
                else colunas.Add((t.X, t.Texto));
                fim = Math.Max(fim, t.Fim);
                tamanho = t.Tamanho;
            }
            yield return new LinhaDeTexto(pagina, linha[0].Y,
                colunas.Select(c => (c.X, System.Text.RegularExpressions.Regex.Replace(c.Texto, @"\s+", " ").Trim()))
                    .Where(c => c.Item2.Length > 0).ToList());
        }
    }

    /// <summary>Percorre os operadores de texto com o estado gráfico, como o leitor de PDF desenha.</summary>
    private sealed class Leitor(List<Trecho> saida, bool lerFormularios)
    {
        private Mat _tm = Mat.Id, _lm = Mat.Id;
        private double _leading, _tamanho = 10, _espacoChar, _espacoPalavra, _escalaH = 1, _rise;
        private Fonte _fonte = Fonte.Padrao;
        private readonly Dictionary<PdfDictionary, Fonte> _fontes = new();

        public void Ler(CSequence conteudo, PdfDictionary? recursos, Mat ctmInicial, int profundidade)
        {
            var ctm = ctmInicial;
            var pilha = new Stack<(Mat Ctm, Fonte Fonte, double Tamanho)>();
            foreach (var op in Operadores(conteudo))
            {
                var o = op.Operands;
                double N(int i) => o.Count > i ? o[i] switch { CInteger v => v.Value, CReal r => r.Value, _ => 0 } : 0;
                switch (op.OpCode.Name)
                {
                    case "q": pilha.Push((ctm, _fonte, _tamanho)); break;
                    case "Q": if (pilha.Count > 0) (ctm, _fonte, _tamanho) = pilha.Pop(); break;
                    case "cm": ctm = new Mat(N(0), N(1), N(2), N(3), N(4), N(5)).Mul(ctm); break;
                    case "BT": _tm = Mat.Id; _lm = Mat.Id; break;
                    case "Tf":
                        _tamanho = N(1);
                        if (o.Count > 0 && o[0] is CName nome) _fonte = FonteDe(recursos, nome.Name);
                        break;
                    case "Tc": _espacoChar = N(0); break;
                    case "Tw": _espacoPalavra = N(0); break;
                    case "Tz": _escalaH = N(0) / 100; break;
                    case "TL": _leading = N(0); break;
                    case "Ts": _rise = N(0); break;
                    case "Td": _lm = Mat.Translate(N(0), N(1)).Mul(_lm); _tm = _lm; break;
                    case "TD": _leading = -N(1); _lm = Mat.Translate(N(0), N(1)).Mul(_lm); _tm = _lm; break;
                    case "Tm": _lm = new Mat(N(0), N(1), N(2), N(3), N(4), N(5)); _tm = _lm; break;
                    case "T*": ProximaLinha(); break;
                    case "Tj": if (o.Count > 0 && o[0] is CString s) Mostrar([s], ctm); break;
                    case "'": ProximaLinha(); if (o.Count > 0 && o[0] is CString s1) Mostrar([s1], ctm); break;
                    case "\"":
                        _espacoPalavra = N(0); _espacoChar = N(1); ProximaLinha();
                        if (o.Count > 2 && o[2] is CString s2) Mostrar([s2], ctm);
                        break;
                    case "TJ": if (o.Count > 0 && o[0] is CArray arr) Mostrar(arr.ToList(), ctm); break;
                    case "Do" when lerFormularios && profundidade < 8 && o.Count > 0 && o[0] is CName xo:
                        Formulario(recursos, xo.Name, ctm, profundidade);
                        break;
                }
            }
        }

        private static IEnumerable<COperator> Operadores(CObject obj)
        {
            if (obj is COperator op) { yield return op; yield break; }
            if (obj is CSequence seq)
                foreach (var item in seq)
                    foreach (var o in Operadores(item)) yield return o;
        }

        private void ProximaLinha() { _lm = Mat.Translate(0, -_leading).Mul(_lm); _tm = _lm; }

        /// <summary>Um trecho de texto: a posição de onde começa, o texto e até onde vai.</summary>
        private void Mostrar(List<CObject> partes, Mat ctm)
        {
            var inicio = new Mat(_tamanho * _escalaH, 0, 0, _tamanho, 0, _rise).Mul(_tm).Mul(ctm);
            var texto = new StringBuilder();
            foreach (var parte in partes)
            {
                if (parte is CString s)
                {
                    foreach (var (codigo, unicode) in _fonte.Decodificar(s.Value))
                    {
                        texto.Append(unicode);
                        var largura = (_fonte.Largura(codigo) / 1000 * _tamanho + _espacoChar
                            + (codigo == 32 && _fonte.BytesPorCodigo == 1 ? _espacoPalavra : 0)) * _escalaH;
                        _tm = Mat.Translate(largura, 0).Mul(_tm);
                    }
                }
                else if (parte is CInteger or CReal)
                {
                    var ajuste = parte is CInteger i ? i.Value : ((CReal)parte).Value;
                    // Um recuo grande no TJ é o espaço entre palavras que o gerador não escreveu.
                    if (ajuste < -250 && texto.Length > 0 && texto[^1] != ' ') texto.Append(' ');
                    _tm = Mat.Translate(-ajuste / 1000 * _tamanho * _escalaH, 0).Mul(_tm);
                }
            }
            var fim = new Mat(1, 0, 0, 1, 0, _rise).Mul(_tm).Mul(ctm);
            var corpo = Math.Abs(inicio.D) > 0 ? Math.Abs(inicio.D) : Math.Abs(_tamanho);
            saida.Add(new Trecho(Math.Round(inicio.E, 2), Math.Round(inicio.F, 2), Math.Round(fim.E, 2), corpo, texto.ToString()));
        }

        private Fonte FonteDe(PdfDictionary? recursos, string nome)
        {
            var dic = recursos?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(nome);
            if (dic is null) return Fonte.Padrao;
            if (!_fontes.TryGetValue(dic, out var fonte)) _fontes[dic] = fonte = Fonte.De(dic);
            return fonte;
        }

        private void Formulario(PdfDictionary? recursos, string nome, Mat ctm, int profundidade)
        {
            var xo = recursos?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(nome);
            if (xo is null || xo.Elements.GetName("/Subtype") != "/Form" || xo.Stream is null) return;
            var m = xo.Elements.GetArray("/Matrix") is { Elements.Count: 6 } a
                ? new Mat(Num(a, 0), Num(a, 1), Num(a, 2), Num(a, 3), Num(a, 4), Num(a, 5)) : Mat.Id;
            var conteudo = ContentReader.ReadContent(xo.Stream.UnfilteredValue);
            var (tm, lm) = (_tm, _lm);
            Ler(conteudo, xo.Elements.GetDictionary("/Resources") ?? recursos, m.Mul(ctm), profundidade + 1);
            (_tm, _lm) = (tm, lm);
        }
    }

    private static double Num(PdfArray a, int i) => a.Elements[i] switch
    {
        PdfInteger v => v.Value, PdfReal r => r.Value, _ => 0,
    };

    /// <summary>
    /// A fonte do trecho: como os códigos viram texto (o mapa ToUnicode, quando há; senão o
    /// WinAnsi) e a largura de cada código.
    /// </summary>
    private sealed class Fonte
    {
        public static readonly Fonte Padrao = new();
        public int BytesPorCodigo { get; private init; } = 1;
        private Dictionary<int, string>? _unicode;
        private Dictionary<int, double>? _larguras;
        private double _larguraPadrao = 500;

        public static Fonte De(PdfDictionary dic)
        {
            var tipo0 = dic.Elements.GetName("/Subtype") == "/Type0";
            var f = new Fonte { BytesPorCodigo = tipo0 ? 2 : 1, _larguras = new() };
            if (tipo0)
            {
                var desc = dic.Elements.GetArray("/DescendantFonts") is { Elements.Count: > 0 } d ? d.Elements.GetDictionary(0) : null;
                f._larguraPadrao = desc?.Elements.ContainsKey("/DW") == true ? desc.Elements.GetReal("/DW") : 1000;
                if (desc?.Elements.GetArray("/W") is { } w) LargurasCid(w, f._larguras);
            }
            else if (dic.Elements.GetArray("/Widths") is { } ws)
            {
                var primeiro = dic.Elements.GetInteger("/FirstChar");
                for (var i = 0; i < ws.Elements.Count; i++) f._larguras[primeiro + i] = Num(ws, i);
            }
            if (dic.Elements.GetDictionary("/ToUnicode") is { Stream: not null } tu)
                f._unicode = MapaToUnicode(Encoding.Latin1.GetString(tu.Stream.UnfilteredValue));
            return f;
        }

        public double Largura(int codigo) => _larguras is not null && _larguras.TryGetValue(codigo, out var l) ? l : _larguraPadrao;

        /// <summary>Os códigos da string (cada caractere do PDFsharp é um byte) e o texto de cada um.</summary>
        public IEnumerable<(int Codigo, string Unicode)> Decodificar(string bytes)
        {
            for (var i = 0; i + BytesPorCodigo <= bytes.Length; i += BytesPorCodigo)
            {
                var codigo = BytesPorCodigo == 2 ? (bytes[i] & 0xFF) << 8 | (bytes[i + 1] & 0xFF) : bytes[i] & 0xFF;
                if (_unicode is not null && _unicode.TryGetValue(codigo, out var u)) yield return (codigo, u);
                else if (BytesPorCodigo == 2) yield return (codigo, char.ConvertFromUtf32(codigo is >= 0xD800 and <= 0xDFFF ? 0xFFFD : codigo));
                else yield return (codigo, WinAnsi(codigo));
            }
        }

        private static readonly string Cp1252Alto = "€\uFFFD‚ƒ„…†‡ˆ‰Š‹Œ\uFFFDŽ\uFFFD\uFFFD‘’“”•–—˜™š›œ\uFFFDžŸ";
        private static string WinAnsi(int c) => c is >= 0x80 and <= 0x9F ? Cp1252Alto[c - 0x80].ToString() : ((char)c).ToString();

        private static void LargurasCid(PdfArray w, Dictionary<int, double> larguras)
        {
            var i = 0;
            while (i + 1 < w.Elements.Count)
            {
                var primeiro = (int)Num(w, i);
                var proximo = w.Elements[i + 1] is PdfReference r ? r.Value : w.Elements[i + 1];
                if (proximo is PdfArray lista)
                {
                    for (var k = 0; k < lista.Elements.Count; k++) larguras[primeiro + k] = Num(lista, k);
                    i += 2;
                }
                else if (i + 2 < w.Elements.Count)
                {
                    var ultimo = (int)Num(w, i + 1);
                    var largura = Num(w, i + 2);
                    for (var c = primeiro; c <= ultimo && c - primeiro < 65536; c++) larguras[c] = largura;
                    i += 3;
                }
                else break;
            }
        }

        /// <summary>O mapa ToUnicode: os blocos bfchar e bfrange do CMap.</summary>
        private static Dictionary<int, string> MapaToUnicode(string cmap)
        {
            var mapa = new Dictionary<int, string>();
            var hex = System.Text.RegularExpressions.Regex.Matches(cmap, @"begin(bfchar|bfrange)(.*?)end\1", System.Text.RegularExpressions.RegexOptions.Singleline);
            foreach (System.Text.RegularExpressions.Match bloco in hex)
            {
                var itens = System.Text.RegularExpressions.Regex.Matches(bloco.Groups[2].Value, @"<([0-9A-Fa-f]*)>|\[([^\]]*)\]")
                    .Select(m => m.Value).ToList();
                if (bloco.Groups[1].Value == "bfchar")
                    for (var i = 0; i + 1 < itens.Count; i += 2) mapa[Inteiro(itens[i])] = Texto(itens[i + 1]);
                else
                    for (var i = 0; i + 2 < itens.Count; i += 3)
                    {
                        int de = Inteiro(itens[i]), ate = Inteiro(itens[i + 1]);
                        if (itens[i + 2].StartsWith('['))
                        {
                            var alvos = System.Text.RegularExpressions.Regex.Matches(itens[i + 2], @"<([0-9A-Fa-f]*)>").Select(m => m.Value).ToList();
                            for (var c = de; c <= ate && c - de < alvos.Count; c++) mapa[c] = Texto(alvos[c - de]);
                        }
                        else
                        {
                            var baseTexto = Texto(itens[i + 2]);
                            for (var c = de; c <= ate && c - de < 65536; c++)
                                mapa[c] = baseTexto.Length == 0 ? "" : baseTexto[..^1] + (char)(baseTexto[^1] + (c - de));
                        }
                    }
            }
            return mapa;
        }

        private static int Inteiro(string hex) => int.Parse(hex.Trim('<', '>') is { Length: > 0 } h ? h : "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        private static string Texto(string hex)
        {
            var h = hex.Trim('<', '>');
            var sb = new StringBuilder();
            for (var i = 0; i + 4 <= h.Length; i += 4)
                sb.Append((char)int.Parse(h.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    /// <summary>Matriz afim do PDF [a b c d e f], no produto por linha (esta aplicada primeiro).</summary>
    private readonly record struct Mat(double A, double B, double C, double D, double E, double F)
    {
        public static Mat Id => new(1, 0, 0, 1, 0, 0);
        public static Mat Translate(double x, double y) => new(1, 0, 0, 1, x, y);
        public Mat Mul(Mat o) => new(
            A * o.A + B * o.C, A * o.B + B * o.D,
            C * o.A + D * o.C, C * o.B + D * o.D,
            E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);
    }
}
