using System.Globalization;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Display row for one account. Moeda other than "BRL" marks a foreign-currency account; SaldoBrl
/// is its converted value, null when no rate is known.
/// </summary>
public sealed record CockpitConta(string Nome, decimal Saldo, bool SemMovimento = false, string Moeda = "BRL", decimal? SaldoBrl = null)
{
    /// <summary>
    /// SemMovimento wins over every currency branch. A foreign balance without SaldoBrl is shown in
    /// its own currency and flagged as left out of the total.
    /// </summary>
    public string SaldoFmt => SemMovimento ? "—"
        : Moeda == "BRL" ? Saldo.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))
        : SaldoBrl is decimal brl
            ? $"{Saldo.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} {Moeda} ≈ {brl.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))}"
            : $"{Saldo.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} {Moeda} · sem cotação, fora do total";
    /// <summary>
    /// The sign comes from the converted value when present, else from Saldo.
    /// </summary>
    public bool Negativo => !SemMovimento && (SaldoBrl ?? Saldo) < 0;
}

public sealed record CockpitLancamento(Lancamento L, string Conta = "", bool Perguntando = false)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public bool SemPergunta => !Perguntando;
    /// <summary>
    /// Unparseable dates fall back to the raw string. Day/month only, so the year is never shown.
    /// </summary>
    public string DataFmt => DateTime.TryParse(L.Data, out var d) ? d.ToString("dd/MM", CultureInfo.InvariantCulture) : L.Data;
    public string Descricao => L.Descricao ?? (L.TransferenciaId is not null ? "Transferência" : "");
    /// <summary>
    /// Zero counts as an entry and gets "+".
    /// </summary>
    public string ValorFmt => (L.Valor < 0 ? "− " : "+ ") + Math.Abs(L.Valor).ToString("N2", Br);
    public string SentidoFmt => L.Valor < 0 ? "saída" : "entrada";
    /// <summary>
    /// The screen-reader label spells out the direction in words instead of the sign.
    /// </summary>
    public string NomeAcessivel => $"{DataFmt} · {Descricao} · {SentidoFmt} de {Math.Abs(L.Valor).ToString("N2", Br)}" + (Conta.Length > 0 ? " · " + Conta : "");
    public bool Negativo => L.Valor < 0;
    public long Id => L.Id;
    /// <summary>Transferência entre contas não é editável pela lista.</summary>
    public bool PodeEditar => L.TransferenciaId is null;
}
/// <summary>Uma linha da fronteira do orçamento: rótulo, fatia em
/// palavra ("apertado", "subindo") e valor — nunca uma barra sozinha
/// sem lembrete do que ela mede.</summary>
public sealed record LinhaDaFronteiraVM(string Rotulo, string FatiaFmt, string ValorFmt);
/// <summary>Uma parcela do donut do Patrimônio (página) — natureza,
/// quantia e os itens sem valor daquela natureza.</summary>
public sealed record ParcelaDoPatrimonioVM(string Natureza, string ValorFmt, int SemValor, string Cor = "#94A3B8")
{
    public bool TemSemValor => SemValor > 0;
    /// <summary>Extenso: " · 2 sem valor". Vazio se todos têm valor.</summary>
    public string SemValorFmt => TemSemValor ? $" · {SemValor} sem valor" : "";
    /// <summary>Linha própria na legenda do donut.</summary>
    public string SemValorLinha => TemSemValor ? $"{SemValor} {(SemValor == 1 ? "item sem valor" : "itens sem valor")}" : "";
}
