using System.Globalization;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Acha o que foi digitado: lançamentos pela descrição, observação ou categoria, contas
/// pelo nome ou instituição e ativos pelo ticker ou nome; e lançamentos também pelo <i>valor</i>,
/// lido como se escreve em R$ (<c>R$ 5.000,42</c>, <c>1,5</c>) e comparado com o módulo do valor
/// guardado.</summary>
/// <remarks>Ignora maiúsculas e acentos nos dois lados das comparações; a busca por texto não
/// dispara com menos de <see cref="MinimoDeLetras"/> letras (contas e ativos sequer são consultados
/// nesse caso). Na busca por valor, só lançamentos.</remarks>
public sealed class BuscaService
{
    /// <summary>Até isto de lançamentos na lista; o total achado vem à parte.</summary>
    public const int Limite = 200;

    /// <summary>Mínimo de letras de uma busca por texto — abaixo disso nem consulta.</summary>
    public const int MinimoDeLetras = 2;

    private readonly SqliteConnection _conn;
    public BuscaService(SqliteConnection conn) { DataMapping.Ensure(); _conn = conn; }

    /// <summary>A forma comparável de um texto: minúscula, sem acentos, recomposta em C e sem
    /// espaços nas pontas.</summary>
    public static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        // letra + acento → só a letra, minúscula
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        // Recomposing after the marks are dropped gives both sides of an ordinal comparison the
        // same form, so the two always meet on the same code points.
        return sb.ToString().Normalize(NormalizationForm.FormC).Trim();
    }

    /// <summary>O valor de uma busca, lido como R$ se escreve — <c>5.000,42</c>, <c>R$5000</c>,
    /// <c>-1,5</c> —; <c>null</c>, se não vale <c>&gt; 0</c>.</summary>
    public static decimal? ValorProcurado(string? texto)
    {
        // o prefixo R$ e o sinal saem: vale o módulo
        var v = DinheiroDigitado.Ler((texto ?? "").Replace("R$", "", StringComparison.OrdinalIgnoreCase)
            .Replace("\u00A0", " ")
            .Trim().TrimStart('-', '−', '+', ' ').Trim(), false);
        // A zero, an unparsable text or a plain word gives null, so "0" never lists every
        // zero-valued entry.
        return v.EhOk && v.Valor > 0 ? (decimal?)v.Valor : null;
    }

    public ResultadoDaBusca Buscar(string? texto)
    {
        // Both readings come from the same text. "12" is two letters long and also a value, so it
        // searches by text and by value, and either match is enough.
        var alvo = Normalizar(texto);
        var valor = ValorProcurado(texto);
        var porTexto = alvo.Length >= MinimoDeLetras; // busca curta não é busca: uma letra acharia tudo

        bool IncluiNormalizado(string? campo) =>
            porTexto && Normalizar(campo).Contains(alvo, StringComparison.Ordinal);

        var vazio = new ResultadoDaBusca(texto ?? "", [], 0, [], []);
        // The empty result keeps the raw text, with null turned into "".
        if (!porTexto && valor is null) return vazio;

        // lançamentos: por texto na descrição, observação ou categoria, ou pelo valor
        var lanc = _conn.Query<LinhaLancamento>(
                "SELECT l.id AS Id, l.conta_id AS ContaId, c.nome AS Conta, c.tipo AS ContaTipo, "
                + "l.data AS Data, l.valor AS Valor, l.descricao AS Descricao, "
                + "l.observacao AS Observacao, k.nome AS Categoria "
                + "FROM lancamento l "
                + "JOIN conta c ON c.id = l.conta_id "
                + "LEFT JOIN categoria k ON k.id = l.categoria_id "
                + "ORDER BY l.data DESC, l.id DESC")
            .Where(l => (porTexto && (IncluiNormalizado(l.Descricao) || IncluiNormalizado(l.Observacao)
                || IncluiNormalizado(l.Categoria)))
                || (valor is not null && Math.Abs(l.Valor) == valor.Value))
            .ToList();
        // contas e ativos: só por texto
        var contas = porTexto
            ? _conn.Query<AchadoConta>("SELECT id AS Id, nome AS Nome, tipo AS Tipo, instituicao AS Instituicao, ativa AS Ativa FROM conta ORDER BY nome")
                .Where(c => IncluiNormalizado(c.Nome) || IncluiNormalizado(c.Instituicao)).ToList()
            : [];
        var ativos = porTexto
            ? _conn.Query<AchadoAtivo>("SELECT id AS Id, ticker AS Ticker, nome AS Nome, classe AS Classe FROM ativo ORDER BY ticker")
                .Where(a => IncluiNormalizado(a.Ticker) || IncluiNormalizado(a.Nome)).ToList()
            : [];
        // Every entry is read and then filtered in memory, because SQLite cannot apply Normalizar.
        // The count covers all matches, while the list keeps only the first Limite, newest first
        // in SQL order. An entry with no description shows its observation instead.
        return new ResultadoDaBusca(texto ?? "",
            lanc.Take(Limite).Select(l => new AchadoLancamento(l.Id, l.ContaId, l.Conta, l.ContaTipo,
                l.Data, l.Valor, string.IsNullOrWhiteSpace(l.Descricao) ? (l.Observacao ?? "") : l.Descricao,
                l.Categoria)).ToList(),
            lanc.Count,
            contas, ativos);
    }

    // a própria linha do SELECT
    private sealed class LinhaLancamento
    {
        /// <summary>
        /// These names must match the SELECT aliases, because Dapper maps by name. A renamed side
        /// leaves the field at its default.
        /// </summary>
        public long Id { get; set; }
        public long ContaId { get; set; }
        public string Conta { get; set; } = "";
        public string ContaTipo { get; set; } = "";
        public string Data { get; set; } = "";
        public decimal Valor { get; set; }
        public string? Descricao { get; set; }
        public string? Observacao { get; set; }
        public string? Categoria { get; set; }
    }
}
