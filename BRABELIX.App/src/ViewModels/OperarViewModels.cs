using System;
using System.Collections.Generic;
using System.Globalization;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.ViewModels;

/// <summary>Um par de células: <c>Cima</c> sobre <c>Baixo</c>.</summary>
public sealed record ParDeCelulas(string Cima, string Baixo)
{
    /// <summary>Agrupa uma sequência já achatada (a-b-h-i…) em pares.</summary>
    public static IReadOnlyList<ParDeCelulas> De(IReadOnlyList<string>? celulas)
    {
        // Null and empty input both give an empty list, never null.
        if (celulas is null || celulas.Count == 0) return [];
        // Capacity rounds up: 5 cells make 3 pairs, and the last Baixo is "".
        var m = new List<ParDeCelulas>((celulas.Count + 1) / 2);
        for (int i = 0; i < celulas.Count; i += 2)
            m.Add(new ParDeCelulas(celulas[i], i + 1 < celulas.Count ? celulas[i + 1] : ""));
        return m;
    }
}

// Framework-agnostic (presentation) models; binding lives in the XAML views.
// Colors/styles are applied in XAML via classes, so the VM holds only text.
// ---------------------------------------------------------------------------
// Tela 05 — Operar · Extrato (lista de lançamentos de uma conta)
// ---------------------------------------------------------------------------

/// <summary>
/// Uma linha do extrato com saldo acumulado. Valores em formato pt-BR ("N2");
/// transferências já vêm descritas como "Transferência → …"/"Transferência ← …".
/// </summary>
public sealed partial record LinhaExtratoVM(Lancamento Lancamento, decimal SaldoAcumulado, string Contraparte)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public long Id => Lancamento.Id;
    public bool EhTransferencia => Lancamento.TransferenciaId is not null;
    /// <summary>
    /// If the date doesn't parse, the raw text is shown so the row never goes blank.
    /// </summary>
    public string DataFmt => DateTime.TryParse(Lancamento.Data, out var d) ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : Lancamento.Data;
    /// <summary>
    /// A negative value means money left this account, so the arrow points to the counterpart; a
    /// positive value points from it.
    /// </summary>
    public string Descricao => EhTransferencia
        ? "Transferência " + (Lancamento.Valor < 0 ? "→" : "←") + " " + Contraparte + (string.IsNullOrWhiteSpace(Lancamento.Descricao) ? "" : " · " + Lancamento.Descricao!.Trim())
        : (Lancamento.Descricao ?? "");
    public string ValorFmt => Lancamento.Valor.ToString("N2", Br);
    public bool Negativo => Lancamento.Valor < 0;
    public string SaldoAcumuladoFmt => SaldoAcumulado.ToString("N2", Br);
}

// ---------------------------------------------------------------------------
// Tela 04 — Operar · Home
// ---------------------------------------------------------------------------

/// <summary>
/// Uma BARRA do gráfico de evolução do saldo, expressa em DELTA MENSAL — a
/// diferença do saldo naquele mês para o anterior. Lançamento é FLUXO, não
/// estoque: despejar o saldo acumulado na barra de cada mês colocaria o total
/// de todos os meses numa barra só.
/// </summary>
public sealed record BarraMesVM(
    string Competencia, string ValorFmt, bool AcimaDoZero,
    double AlturaAcimaPx, double AlturaAbaixoPx,
    bool SemMovimento = false,   // mês sem lançamento → marcador, não fingir reta
    string ValorCurto = "",      // delta no eixo: sem centavos, abreviado em mil
    string AcumuladoFmt = "")    // saldo ao fim do mês, que contextualiza o delta
{
    static readonly string[] Meses = ["jan","fev","mar","abr","mai","jun","jul","ago","set","out","nov","dez"];

    /// <summary>
    /// Rótulo no eixo ("mmm/aa"). Aceita tanto "aaaa-MM" ("2026-09") quanto
    /// "MM/aaaa" ("09/2025"); qualquer outro formato volta como veio.
    /// </summary>
    public string MesCurto
    {
        get
        {
            var c = Competencia ?? "";
            // For "2026-09" the month is c[5..] = "09" and the year is c[2..4] = "26", giving
            // "set/26"; a month outside 1..12 skips to the next format.
            if (c.Length == 7 && c[4] == '-' && int.TryParse(c[5..], out var m1) && m1 is >= 1 and <= 12)
                return Meses[m1 - 1] + "/" + c[2..4];
            // For "09/2025" the month is c[..2] and the year is c[5..] = "25", giving "set/25".
            if (c.Length == 7 && c[2] == '/' && int.TryParse(c[..2], out var m2) && m2 is >= 1 and <= 12)
                return Meses[m2 - 1] + "/" + c[5..];
            return c;
        }
    }
    /// <summary>
    /// The sign comes from AcimaDoZero and any leading '-' is stripped from ValorFmt, so a value of
    /// "-1.234,56" with AcimaDoZero false reads "− 1.234,56", never "− -1.234,56".
    /// </summary>
    public string Rotulo => SemMovimento
        ? Competencia + ": sem movimento"
        : Competencia + ": " + (AcimaDoZero ? "+ " : "− ") + ValorFmt.TrimStart('-');
}
