using System.Globalization;

using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

// Uma assinatura da aba «Contas e recorrentes» pintada. `Sugestao` carrega o recorrente sugerido que casa com ela; quando existe, a dica do «Criar» da linha vem dele.
public sealed record AssinaturaVM(Assinatura A, RecorrenteSugeridoVM? Sugestao = null)
{
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public string Grupo => A.Grupo;
    public string Nome => A.Nome;
    public string ValorFmt => $"R$ {A.Valor.ToString("N2", Br)} {A.ComoRepete}";
    public string RenovacaoFmt => (A.Detectada ? "próxima por volta de " : "renova em ") + DataDoDominio.ParaTela(A.Renovacao);
    public string Conta => A.Conta;
    // fora das mensais mostra o equivalente por mês, para comparar lado a lado; nas mensais o «mês» já está na frequência
    public string PorMesFmt => A.ComoRepete == "todo mês" ? "" : $"R$ {A.PorMes.ToString("N2", Br)} por mês";
    // a marca de detectada vai no texto falado também, não só no selo visível
    public string NomeAcessivel => $"{Nome}{(A.Detectada ? " (parece assinatura · sem série registrada)" : "")}: {ValorFmt}, {RenovacaoFmt}{(Conta.Length > 0 ? $", na conta {Conta}" : "")}";
    public bool Detectada => A.Detectada;
    /// <summary>
    /// The exact opposite of Detectada: a detected subscription is one that has no registered
    /// series yet.
    /// </summary>
    public bool TemSerie => !A.Detectada;
    // o id do item quando ele já virou uma série ou um aviso; vazio quando não há
    public string Chave => A.Chave ?? "";
    public string MarcaFmt => A.Detectada ? "parece assinatura · sem série registrada" : "";
    /// <summary>
    /// Without a matching suggestion, the tooltip falls back to the generic text for creating a
    /// monthly series.
    /// </summary>
    public string DicaDoCriar => Sugestao?.DicaDoCriar ?? "Cria a série mensal desta assinatura, com o valor médio; ela entra na lista e no saldo projetado";
}
