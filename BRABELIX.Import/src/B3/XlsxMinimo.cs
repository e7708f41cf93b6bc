using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace BRABELIX.Import.B3;

/// <summary>
/// Leitor de XLSX mínimo: lê as planilhas e devolve as células como
/// texto, linha a linha. Aceita tanto <i>strings</i> inline quanto a tabela
/// de strings compartilhadas.
///
/// Pura por escolha: XLSX é um zip de XMLs, dá para ler com
/// <see cref="System.IO.Compression"/> e <see cref="XmlReader"/> sem
/// dependência nenhuma de Office. Nada aqui sabe o que é Negociação,
/// Movimentação ou Posição — devolve células, e cada formato interpreta
/// o seu jeito.
/// </summary>
public static class XlsxMinimo
{
    /// <summary>
    /// Numeric cells are written with this culture's decimal comma, the form Numero reads back.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Lê a primeira planilha do XLSX e devolve, por linha, a lista
    /// de células (texto). Pressupõe que o arquivo já foi aberto com a senha
    /// certa — XLSX criptografado pelo Office vem envelopado e aí isto não
    /// lê: abre o zip e não acha nenhuma aba.
    /// </summary>
    public static IReadOnlyList<string[]> LerPrimeiraAba(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        var compartilhadas = LerCompartilhadas(zip);
        // Only the first sheet in workbook order is read, or in physical order when the workbook
        // resolves none.
        var aba = Abas(zip).Select(a => a.Aba).FirstOrDefault()
                  ?? throw new InvalidDataException("o arquivo não tem aba de planilha (xl/worksheets/sheet1.xml)");
        return LerAba(aba, compartilhadas);
    }

    /// <summary>
    /// Lê todas as abas do XLSX. Usa <c>xl/workbook.xml</c> + relacionamentos
    /// quando existem e cai para a ordem física <c>sheetN.xml</c> quando o
    /// workbook não informa caminhos utilizáveis.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string[]>> LerAbas(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        var compartilhadas = LerCompartilhadas(zip);
        var abas = new Dictionary<string, IReadOnlyList<string[]>>(StringComparer.Ordinal);
        foreach (var (nome, aba) in Abas(zip))
        {
            // Repeated sheet names keep the first sheet read.
            if (!abas.ContainsKey(nome))
                abas[nome] = LerAba(aba, compartilhadas);
        }
        return abas;
    }

    private static List<(string Nome, ZipArchiveEntry Aba)> Abas(ZipArchive zip)
    {
        // Ordering by length first puts sheet2.xml before sheet10.xml, which plain string order
        // would not.
        var fisicas = zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal)
                        && e.FullName.EndsWith(".xml", StringComparison.Ordinal))
            .OrderBy(e => e.FullName.Length)
            .ThenBy(e => e.FullName, StringComparer.Ordinal)
            .ToList();

        var rels = new Dictionary<string, string>(StringComparer.Ordinal);
        var relsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        if (relsEntry != null)
        {
            using var s = relsEntry.Open();
            using var xml = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "Relationship")
                {
                    var id = xml.GetAttribute("Id");
                    var target = xml.GetAttribute("Target");
                    if (id != null && target != null) rels[id] = target;
                }
            }
        }

        var abas = new List<(string Nome, ZipArchiveEntry Aba)>();
        var wb = zip.GetEntry("xl/workbook.xml");
        if (wb != null)
        {
            using var s = wb.Open();
            using var xml = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            int i = 0;
            while (xml.Read())
            {
                if (xml.NodeType != XmlNodeType.Element || xml.LocalName != "sheet") continue;
                var nome = xml.GetAttribute("name") ?? $"Planilha{i + 1}";
                var rid = xml.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                ZipArchiveEntry? aba = null;
                if (rid != null && rels.TryGetValue(rid, out var rel))
                {
                    // Targets are relative to xl/ unless they start with '/', which means the
                    // package root. For example, "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml".
                    var normalizado = rel.StartsWith("/", StringComparison.Ordinal)
                        ? rel.TrimStart('/')
                        : "xl/" + rel;
                    aba = zip.GetEntry(normalizado);
                }
                // Without a resolvable relationship, the physical sheet at the same position is
                // used.
                aba ??= i < fisicas.Count ? fisicas[i] : null;
                if (aba != null) abas.Add((nome, aba));
                i++;
            }
        }

        // With no workbook, or no sheet resolved, every physical sheet file is returned under
        // generated names.
        if (abas.Count == 0)
            abas.AddRange(fisicas.Select((e, i) => ($"Planilha{i + 1}", e)));
        return abas;
    }

    private static IReadOnlyList<string[]> LerAba(ZipArchiveEntry aba,
        IReadOnlyList<string> compartilhadas)
    {
        var linhas = new List<string[]>();
        {
            using var s = aba.Open();
            using var xml = XmlReader.Create(s, new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Prohibit,
            });
            List<string>? cur = null;
            string? tipo = null;
            string? refCel = null;
            bool dentroV = false;
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    switch (xml.LocalName)
                    {
                        case "row":
                            // Rows are not placed by their own number, so skipped sheet rows leave
                            // no entry and list positions need not match sheet row numbers.
                            cur = new List<string>();
                            break;
                        case "c":
                            tipo = xml.GetAttribute("t");
                            refCel = xml.GetAttribute("r");
                            // dentroV marks a cell still owing a value. It is consumed by <v>, by
                            // an inline <t>, or by </c> as an empty string.
                            dentroV = !xml.IsEmptyElement;
                            // Empty cells are often omitted, so pad up to this cell's column to
                            // keep each value at its column index.
                            if (cur != null) Preencher(cur, refCel);
                            // célula vazia: <c r="A1" s="3"/>
                            if (xml.IsEmptyElement && cur != null) cur.Add("");
                            break;
                        case "v":
                            if (cur != null && dentroV)
                            {
                                // The read leaves the reader past </v>. Clearing dentroV keeps the
                                // following </c> from adding a second, empty cell.
                                var raw = xml.ReadElementContentAsString();
                                // A shared-string index that is not an integer or is outside the
                                // table stays as raw text. Numeric cells (no type or "n") are
                                // re-rendered with a decimal comma: "1234.5" becomes "1234,5" and
                                // "1.5E-3" becomes "0,0015". Values that don't fit a decimal stay
                                // raw.
                                cur.Add(tipo == "s"
                                    && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)
                                    && idx >= 0 && idx < compartilhadas.Count
                                    ? compartilhadas[idx]
                                    : tipo is null or "n" && decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                                        ? n.ToString(Br)
                                        : raw);
                                dentroV = false;
                            }
                            break;
                        case "t":
                            if (cur != null && dentroV && tipo == "inlineStr")
                            {
                                cur.Add(xml.ReadElementContentAsString());
                                dentroV = false;
                            }
                            break;
                    }
                }
                else if (xml.NodeType == XmlNodeType.EndElement)
                {
                    if (xml.LocalName == "c" && dentroV && cur != null)
                    {
                        cur.Add(""); // célula sem <v> (ex.: <c r="A1" t="str"></c>)
                        dentroV = false;
                    }
                    else if (xml.LocalName == "row" && cur != null)
                    {
                        linhas.Add(cur.ToArray());
                        cur = null;
                    }
                }
            }
        }
        return linhas;
    }

    /// <summary>Garante a quantidade certa de colunas entre a última célula e a atual.</summary>
    private static void Preencher(List<string> linha, string? referencia)
    {
        if (referencia is null) return;
        // Última coluna que o formato admite (XFD).
        const int maxColunas = 16_384;
        var col = 0;
        foreach (var c in referencia)
        {
            if (c is < 'A' or > 'Z') break;
            // Letters are read as bijective base 26 and reading stops at the first digit. For
            // example, "AB7" gives 1*26+2 = 28, so 27 blanks are ensured before that cell.
            col = col * 26 + (c - 'A' + 1);
            // A reference past the last column adds no padding.
            if (col > maxColunas) return;
        }
        while (linha.Count < col - 1) linha.Add("");
    }

    /// <summary>
    /// Lê a tabela de strings compartilhadas (`xl/sharedStrings.xml`). A
    /// folha aponta para elas por índice.
    /// </summary>
    private static IReadOnlyList<string> LerCompartilhadas(ZipArchive zip)
    {
        var v = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        // With no table, every "s" cell comes out as its raw index text.
        if (entry is null) return v;

        using var s = entry.Open();
        using var xml = XmlReader.Create(s, new XmlReaderSettings
        {
            // Preserva espaço em branco dentro de <si>.
            IgnoreWhitespace = false,
            DtdProcessing = DtdProcessing.Prohibit,
        });
        // Cada <si> pode ter um ou mais <t> (texto formatado vem em pedaços);
        // concatenamos os pedaços em ordem.
        var sb = new StringBuilder();
        var dentroSi = false;
        while (xml.Read())
        {
            if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "si")
            {
                sb.Clear();
                dentroSi = true;
                continue;
            }
            if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "t" && dentroSi)
            {
                sb.Append(xml.ReadElementContentAsString());
                // ReadElementContentAsString moves past </t>. When that was the last piece, the
                // reader already sits on </si>, and the loop's next Read would skip it. So the
                // string is stored here, or it would be lost and every later index would shift.
                if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "si")
                {
                    v.Add(sb.ToString());
                    dentroSi = false;
                }
                continue;
            }
            // An <si> without <t> still yields an empty string, so later indices stay aligned.
            if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "si")
            {
                v.Add(sb.ToString());
                dentroSi = false;
            }
        }
        return v;
    }

    /// <summary>
    /// Converte string -> número decimal. Aceita o formato pt-BR ("18,70",
    /// "702,66", "2.585.623,00"), "-", vazio e o formato em inglês
    /// ("1,234.56"). "-" e vazio viram null.
    /// </summary>
    public static decimal? Numero(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Trim() == "-") return null;
        var t = s.Trim();
        // Remove somente pontos de milhar bem formados (1.831); "1.5" continua decimal.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^-?\d{1,3}(\.\d{3})+$"))
            t = t.Replace(".", "");
        // pt-BR: "702,66" (vírgula decimal, ponto de milhar);
        // en-US: "1,234.56" (ponto decimal depois da vírgula de milhar).
        if (t.Contains(',') && t.Contains('.') && t.LastIndexOf('.') > t.LastIndexOf(','))
            t = t.Replace(",", "");
        else if (t.Contains(','))
            t = t.Replace(".", "").Replace(',', '.');
        // By here '.' is the only separator. "2.585.623,00" arrives as "2585623.00" and "1,234.56"
        // as "1234.56". A lone comma is decimal, so "1,234" gives 1.234.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>
    /// Data em texto "dd/MM/yyyy" (anos de 1900 a 2100) ou serial OLE
    /// Automation do Excel -> "yyyy-MM-dd". Para o serial, só vale a faixa
    /// entre 20000 e 80000. Qualquer coisa fora disso vira null.
    /// </summary>
    public static string? DataIso(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Text dates are tried first. Otherwise the value is read as a serial with exclusive
        // bounds, so 20000 and 80000 give null. A comma fraction such as "44927,5" is accepted and
        // its time part is dropped.
        var t = s.Trim();
        // Forma dd/MM/yyyy vinda como texto direto na célula
        if (System.DateTime.TryParseExact(t, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            if (d.Year < 1900 || d.Year > 2100) return null;
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // Forma Excel/OADate (ex.: "44927" para 2023-01-01)
        if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var od)
            && od > 20_000 && od < 80_000)
            return System.DateTime.FromOADate(od)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }
}
