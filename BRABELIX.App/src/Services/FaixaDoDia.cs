using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Uma faixa do dia-a-dia.</summary>
public sealed record FaixaDoDia(string Descricao, string ValorFmt, string Situacao, bool Positivo)
{
    /// <summary>Receita em aberto: prevista, parcela ou fatura.</summary>
    public bool EhReceitaEsperada => EmAberto && Positivo;
    public bool EhDespesaAVencer => EmAberto && !Positivo;
    /// <summary>
    /// Forecast, installment and invoice count as still open. Which of those is income or expense
    /// depends only on the sign.
    /// </summary>
    private bool EmAberto => Situacao is "previsto" or "parcela" or "fatura";
    public bool EhFatura => Situacao == "fatura";
    public bool EhVencida => Situacao == "vencido";
    public bool EhRealizada => Situacao == "realizado";
    public bool EhParcela => Situacao == "parcela";
    /// <summary>
    /// A reminder also counts as already posted, so NomeAcessivel must test EhLembrete first for
    /// reminders to be read out differently.
    /// </summary>
    public bool EhLancado => Situacao is "lancado" or "lembrete";
    public bool EhLembrete => Situacao == "lembrete";
    /// <summary>O que o leitor de tela lê ao focar a linha.</summary>
    public string NomeAcessivel => EhLembrete ? $"Lembrete: {Descricao}"
        : Descricao + ": " + ValorFmt + ", " + (EhLancado ? "já registrado"
            : EhVencida ? "vencida"
            : EhRealizada ? $"{Marca} (baixado)"
            : Positivo ? "receita esperada" : "despesa a vencer");
    /// <summary>A marca da realizada que já saiu ou já entrou.</summary>
    public string Marca => EhRealizada ? (Positivo ? "recebido" : "pago") : "";
    public bool TemMarca => Marca.Length > 0;
}
