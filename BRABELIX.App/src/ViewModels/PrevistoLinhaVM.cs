using System;
using System.Globalization;
using BRABELIX.App.Views;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da agenda de previstos: compromissos futuros e realizados, com o que se pode
/// fazer com cada um (baixar, editar, excluir, pular, cancelar a série).</summary>
public sealed record PrevistoLinhaVM(Previsto P, string HojeIso = "0001-01-01")
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A data no formato brasileiro; se não for lida, vai como veio.</summary>
    public string DataFmt => DateTime.TryParse(P.Data, out var d)
        ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        : P.Data;
    public string Tipo => P.Tipo;
    /// <summary>O rótulo legível do tipo.</summary>
    public string TipoTxt => RotuloDoSlug.De(P.Tipo);
    public string Descricao => P.Descricao ?? "";
    /// <summary>A conta do par, quando há, mostrada junto da descrição.</summary>
    public string? ContaDoPar { get; init; }
    public bool TemPar => !string.IsNullOrEmpty(ContaDoPar);
    public string DescricaoExibida => TemPar
        ? (Descricao.Length > 0 ? $"{Descricao} (com «{ContaDoPar}»)" : $"(com «{ContaDoPar}»)")
        : Descricao;
    /// <summary>
    /// Zero shows a dash, not "0,00"; other values use pt-BR grouping, e.g. 1234.5 becomes
    /// "1.234,50".
    /// </summary>
    public string ValorFmt => P.Valor == 0 ? "—" : P.Valor.ToString("N2", Br);
    public bool Negativo => P.Valor < 0;
    public string Situacao => P.Baixado ? "baixado (realizado)" : "a vencer";
    public bool Baixado => P.Baixado;

    /// <summary>Baixado, a vencer ou vencido em relação a <see cref="HojeIso"/>.</summary>
    public string VencimentoTxt => P.Baixado ? "baixado"
        : string.CompareOrdinal(P.Data, HojeIso) >= 0 ? "a vencer" : "vencido";

    public long Id => P.Id;
    /// <summary>
    /// DARF and dividend rows are settled by their own commands, PodePagarODarf and
    /// PodeReceberProvento, not by Baixar.
    /// </summary>
    public bool PodeBaixar => !P.Baixado && P.Tipo != "agenda" && !EhProvento && !EhDeDarf;

    /// <summary>A linha é de um DARF: não se baixa por aqui, paga-se pelo próprio caminho.</summary>
    public bool EhDeDarf { get; init; }
    public bool PodePagarODarf => !P.Baixado && EhDeDarf;

    /// <summary>A linha é de um provento: não se baixa por aqui, recebe-se pelo próprio caminho.</summary>
    public bool EhProvento { get; init; }
    public bool PodeReceberProvento => !P.Baixado && EhProvento;

    /// <summary>O tipo sugerido para o provento («dividendo» ou «jcp»), que marca o rótulo indicado.</summary>
    public string? TipoSugerido { get; init; }
    public bool SugereDividendo => TipoSugerido == "dividendo";
    public bool SugereJcp => TipoSugerido == "jcp";
    public string RotuloDividendo => SugereDividendo ? "Dividendo (indicado)" : "Dividendo";
    public string RotuloJcp => SugereJcp ? "JCP (indicado)" : "JCP";

    public bool PodeEditar => !P.Baixado && P.Tipo != "agenda" && P.ParcelaId is null && !EhDeDarf;
    /// <summary>
    /// Rows in a series are not deleted one by one; they are skipped or the series is cancelled.
    /// </summary>
    public bool PodeExcluir => !P.Baixado && P.ParcelaId is null && !TemGrupo && !EhProvento && !EhDeDarf;
    /// <summary>
    /// Only recurring rows that are not instalments and belong to a series outside a contract can
    /// be skipped.
    /// </summary>
    public bool PodePular => !P.Baixado && P.Tipo == "recorrencia" && P.ParcelaId is null && TemGrupo && !EhDeContrato;

    /// <summary>O que vence num contrato («fin-…» do financiamento, «empc-…» do empréstimo consignado)
    /// não se pula daqui.</summary>
    bool EhDeContrato => (P.Grupo ?? "").StartsWith("fin-", StringComparison.Ordinal)
        || (P.Grupo ?? "").StartsWith("empc-", StringComparison.Ordinal);

    public bool TemGrupo => !string.IsNullOrWhiteSpace(P.Grupo);
    /// <summary>
    /// Only "fin-" series are blocked from cancelling here; "empc-" series can still be cancelled.
    /// </summary>
    public bool PodeCancelarSerie => TemGrupo && !P.Baixado && !(P.Grupo ?? "").StartsWith("fin-", StringComparison.Ordinal);
    /// <summary>O grupo da série a que a linha pertence.</summary>
    public string? Grupo => P.Grupo;

    /// <summary>O texto acessível da linha, num lugar só.</summary>
    public string NomeAcessivel => $"{DataFmt} · {Tipo} · {DescricaoExibida} · {ValorFmt} · {VencimentoTxt}";

    /// <summary>O rótulo do mês mostrado antes desta linha; vazio quando não há cabeçalho.</summary>
    public string? CabecalhoDoMes { get; init; }
    public bool TemCabecalhoDoMes => !string.IsNullOrEmpty(CabecalhoDoMes);

    /// <summary>O editor desta linha, presente durante uma edição; nulo o resto do tempo.</summary>
    public AgendaViewModel? Editor { get; init; }
    public bool EmEdicao => Editor is not null;

    /// <summary>O editor da BAIXA desta linha, presente durante a baixa.</summary>
    public AgendaViewModel? EditorDaBaixa { get; init; }
    public bool EmBaixa => EditorDaBaixa is not null;

    /// <summary>Para onde voltar ao acabar a baixa.</summary>
    public string? RetornoDaBaixa { get; init; }
    public bool TemRetornoDaBaixa => !string.IsNullOrEmpty(RetornoDaBaixa);

    /// <summary>O calendário em que a baixa desta linha acontece, quando ela é feita de dentro dele.</summary>
    public CalendarioViewModel? BaixaNoCalendario { get; init; }
    public bool EmBaixaNoCalendario => BaixaNoCalendario is not null;
    /// <summary>O calendário para onde voltar ao acabar a edição feita de dentro dele.</summary>
    public CalendarioViewModel? RetornoNoCalendario { get; init; }
    public bool TemRetornoNoCalendario => RetornoNoCalendario is not null;

    /// <summary>O extrato da conta tem um pagamento perto desta data que pode ser este compromisso.</summary>
    public bool TalvezNoExtrato { get; init; }
    public string TalvezNoExtratoTxt =>
        "O extrato da conta tem um pagamento perto desta data que pode ser este compromisso: «Baixar» pergunta antes de gravar, para ele não contar duas vezes.";
}
