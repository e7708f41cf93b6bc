using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Avalonia.Controls;
using BRABELIX.App.Views;

namespace BRABELIX.App.ViewModels;

/// Uma linha de meta no painel: alvo + a parte que é POSTO (guardado) + o que RENDEU (o
/// rendimento dos investimentos ligados). O progresso é SEMPRE posto + rendeu — os dois
/// lados ficam visíveis, para o operador nunca ler uma meta atingida só pelo rendimento.
public sealed record MetaLinha(
    Meta Meta, decimal Progresso, AlvoDaMeta Alvo, decimal Posto)
{
    private static readonly CultureInfo Br = new("pt-BR");
    // Competência ISO → abreviado em português, sem depender da cultura do computador.
    private static readonly string[] MesesCurtos =
        ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez"];

    // O palpite do alocar, traduzido para a tela: vazio quando não há nada a sugerir.
    public string DisponivelTxt { get; init; } = "";
    /// <summary>
    /// A suggestion exists exactly when the text is non-empty, so an empty string is the "nothing
    /// to suggest" state.
    /// </summary>
    public bool TemDisponivel => DisponivelTxt.Length > 0;

    public PlanoDaMeta? Plano { get; init; }

    /// Competência ISO (aaaa-MM) -> mês curto em português, ex.: "2038-09" -> "set/2038".
    public static string MesAno(string? competencia)
    {
        // Anything shorter than "aaaa-MM" or with a month outside 1–12 becomes empty text instead
        // of throwing; the year is copied as-is without being checked.
        if (competencia is null || competencia.Length < 7) return "";
        var ano = competencia[..4];
        // The month is read at positions 5–6, so the separator at position 4 is skipped whatever
        // character it is.
        if (!int.TryParse(competencia.AsSpan(5, 2), out var mes) || mes is < 1 or > 12) return "";
        return MesesCurtos[mes - 1] + "/" + ano;
    }

    public string SituacaoFmt => Plano?.Situacao switch
    {
        SituacaoDaMeta.EmDia => "em dia",
        SituacaoDaMeta.EmRisco => "em risco",
        SituacaoDaMeta.Adiantada => "adiantada",
        SituacaoDaMeta.AlvoAtingido => "alvo atingido",
        _ => ""
    };

    public bool TemSituacao => SituacaoFmt.Length > 0;

    public bool EstaAtrasada => Plano?.Situacao == SituacaoDaMeta.EmRisco;
    public bool EstaEmDia => Plano?.Situacao is SituacaoDaMeta.EmDia
                                              or SituacaoDaMeta.Adiantada
                                              or SituacaoDaMeta.AlvoAtingido;

    // Primeira linha: o prazo e o que falta para chegar. Segunda linha: o ritmo atual.
    public string PlanoFmt
    {
        get
        {
            if (Plano is null) return "";

            var linhas = new List<string>();
            linhas.Add(Plano.PrazoIso is null
                ? "Sem prazo"
                : Plano.PrazoVencido
                    ? "Prazo " + MesAno(Plano.PrazoIso) + ", já vencido"
                    : "Prazo " + MesAno(Plano.PrazoIso));

            // A reached target ends the text on the deadline line: neither the remaining amount
            // nor the pace line is added.
            if (Plano.Situacao == SituacaoDaMeta.AlvoAtingido)
            {
                linhas.Add("o progresso já alcançou o alvo");
                return string.Join(" · ", linhas);
            }

            if (Plano.PrazoIso is not null)
            {
                // Only with months still left is there a monthly contribution to show; on or after
                // the deadline the plain remaining amount is shown instead.
                if (Plano.MesesRestantes is > 0)
                {
                    linhas.Add($"faltam {Plural.De(Plano.MesesRestantes.Value, "mês", "meses")}"
                        + $" · {Plano.AporteMensalNecessario?.ToString("C2", Br)}/mês para chegar");
                }
                else
                {
                    linhas.Add("faltam " + Plano.Falta.ToString("C2", Br) + " para chegar");
                }
            }

            var caminho = string.Join(" · ", linhas);
            // The list is reused for the second line, so it has to be emptied after the first is
            // joined.
            linhas.Clear();

            // The "medida" type is checked before the pace, so it never shows a pace of its own
            // even when one is computed.
            if (Meta.Tipo == "medida")
                linhas.Add("o ritmo desta meta é o do patrimônio inteiro (veja a Projeção)");
            else if (Plano.RitmoMensal is null)
                linhas.Add("ritmo atual: ainda sem um mês inteiro de histórico");
            else if (Plano.RitmoMensal <= 0m)
                linhas.Add("nada entrou nos últimos " + Plural.De(Plano.MesesDoRitmo, "mês", "meses"));
            else
                linhas.Add($"ritmo atual {Plano.RitmoMensal.Value.ToString("C2", Br)}/mês"
                    + (Plano.CompetenciaEstimada is null ? "" : $" · chega em {MesAno(Plano.CompetenciaEstimada)}"));

            var ritmo = string.Join(" · ", linhas);
            // The pace line goes below the deadline line, separated by a line break; with no pace
            // text only the first line is returned.
            return ritmo.Length != 0 ? caminho + "\n" + ritmo : caminho;
        }
    }

    public bool TemPlano => PlanoFmt.Length > 0;

    public long Id => Meta.Id;
    public string Nome => Meta.Nome;
    public string AlvoFmt => Meta.Alvo.ToString("C2", Br);
    /// O alvo corrigido em moeda, pronto para a coluna: traço quando a correção está indisponível.
    public string AlvoCorrigidoFmt => Alvo.CorrecaoIndisponivel ? "—" : Alvo.Vigente.ToString("C2", Br);
    /// A correção só diz algo quando o nominal foi corrigido por um índice de verdade.
    public bool TemCorrecao => Alvo.Indice is not null && Alvo.Indice != "nenhum" && Alvo.MesesAplicados > 0;
    /// O nominal "ao lado" só aparece quando a meta pediu correção.
    public bool MostraNominal => Alvo.PediuCorrecao;
    public string AlvoNominalFmt => "nominal " + AlvoFmt;
    /// Nome para o acessível: o nome, o alvo e a situação, na ordem em que aparecem na tela.
    public string NomeAcessivel => Nome + " · alvo " + AlvoFmt
                                   + (TemSituacao ? " · " + SituacaoFmt : "");

    /// A observação de quando o índice escolhido foi substituído, com o motivo do serviço.
    public string NotaDaSubstituicao => Alvo.IndiceSubstituido
        ? $"Você escolheu «{IndiceDeCorrecao.Rotulo(Alvo.Pedido)}». {Alvo.MotivoDaSubstituicao} "
        : "";

    /// Observação da correção: vazia quando o alvo não foi corrigido nem substituído.
    public string NotaDaCorrecao
        => NotaDaSubstituicao + (Alvo.CorrecaoIndisponivel
            ? $"Alvo corrigido indisponível: faltam {Plural.De(Alvo.MesesFaltando, "mês", "meses")} da série do "
              + $"{IndiceDeCorrecao.Rotulo(Alvo.Indice)}. O nominal continua valendo — e o percentual e a "
              + "barra abaixo estão medidos contra ELE."
            : !TemCorrecao
                ? ""
                : $"Alvo corrigido por {IndiceDeCorrecao.Rotulo(Alvo.Indice)} em "
                  + $"{Plural.De(Alvo.MesesAplicados, "mês", "meses")} — "
                  + "a correção é do ALVO, não do dinheiro guardado.");

    public bool TemNotaDaCorrecao => NotaDaCorrecao.Length > 0;
    /// <summary>
    /// Zero amounts show a dash rather than R$ 0,00, matching the progress column.
    /// </summary>
    public string PostoFmt => Posto == 0m ? "—" : Posto.ToString("C2", Br);
    /// <summary>
    /// Yield is derived, never stored: with progress 5300 and posto 5000 it is 300; it goes
    /// negative when progress is below what was put in.
    /// </summary>
    public decimal Rendeu => Progresso - Posto;
    public string RendeuFmt => Rendeu == 0m ? "—" : Rendeu.ToString("C2", Br);
    public bool TemRendimento => Rendeu != 0m;

    // A barra usa a MESMA escala nas duas divisões (posto e rendeu).
    private decimal Escala => Math.Max(Meta.Alvo, Alvo.Vigente);
    public double FracaoPosto => Fracao(Posto);
    /// <summary>
    /// Clamped at zero so a negative yield (progress below what was put in) draws no segment
    /// instead of a negative width; the segment is the gap between the two fractions, e.g. scale
    /// 10000, progress 6000, posto 4000 gives 0.6 − 0.4 = 0.2.
    /// </summary>
    public double FracaoRendeu => Math.Max(0d, Fracao(Progresso) - Fracao(Posto));
    public double FracaoAlvoOriginal =>
        Escala <= 0m ? 0d : Math.Clamp((double)(Meta.Alvo / Escala), 0d, 1d);
    /// A marca do original só aparece quando o alvo corrigido existe e difere do nominal.
    public bool TemMarcaDoOriginal => Alvo.Corrigido.HasValue && Meta.Alvo != Alvo.Vigente;
    /// <summary>
    /// A zero or negative scale yields 0 rather than dividing by zero, and the clamp keeps progress
    /// past the target from overflowing the bar.
    /// </summary>
    private double Fracao(decimal v) => Escala <= 0m ? 0d : Math.Clamp((double)(v / Escala), 0d, 1d);

    /// Resumo da composição: o que foi posto e o que rendeu.
    public string ComposicaoFmt => Meta.Tipo == "medida"
        ? "o patrimônio que financia a independência hoje — o mesmo ponto de partida da "
          + "Projeção (sem as metas de curto e médio prazo e sem os bens que não dão renda)"
        : Progresso == 0m ? ""
        : TemRendimento ? "posto " + PostoFmt + " · rendeu " + RendeuFmt
                        : "posto " + PostoFmt;
    public string ProgressoFmt => Progresso == 0m ? "—" : Progresso.ToString("C2", Br);
    /// <summary>
    /// Measured against the current target, so a corrected target lowers the percentage; a
    /// non-positive target shows a dash instead of dividing by zero. 5300 of 10600 shows 50%.
    /// </summary>
    public string PercentualFmt => Progresso == 0m || Alvo.Vigente <= 0m
        ? "—"
        : (Progresso / Alvo.Vigente).ToString("P0", Br);

    public string HorizonteFmt => Meta.Horizonte switch
    {
        "curto" => "Curto prazo",
        "medio" => "Médio prazo",
        "longo" => "Longo prazo",
        _ => Meta.Horizonte,
    };

    /// Resumo do prazo (data + horizonte).
    public string PrazoTxt => (Meta.DataAlvo is null ? "sem data definida" : DataDoDominio.ParaTela(Meta.DataAlvo))
        + " (" + HorizonteFmt.ToLowerInvariant() + (Meta.HorizonteConfirmado ? ")" : ", sugerido pelo prazo)");
    /// Resumo da correção (índice ou a oferta de escolher).
    public string CorrecaoTxt => Meta.IndiceCorrecao is { } i
        ? IndiceDeCorrecao.Rotulo(i) + (Meta.IndiceConfirmado ? "" : " (sugerida pelo tipo)")
        : "nenhuma ainda (escolha em «Horizonte e correção»: sem índice o alvo não corrige)";
    /// Como esta meta contribui.
    public string ModoTxt => RotuloDoSlug.De(Meta.Tipo);

    public string SeloDoHorizonte => Meta.HorizonteConfirmado ? "confirmado" : "sugerido pelo prazo";
    public bool HorizontePalpite => !Meta.HorizonteConfirmado;
    public string Consequencia => HorizonteDaMeta.Consequencia(Meta.Horizonte);

    public string PrazoFmt => Meta.DataAlvo is null ? "sem prazo" : DataDoDominio.ParaTela(Meta.DataAlvo);

    public string TipoDaMetaTxt => ObjetivoDaMeta.Rotulo(Meta.Objetivo);

    public AlocadoNaMeta? Alocado { get; init; }

    /// As aplicações ligadas a esta meta, cada uma com o id da meta.
    public IReadOnlyList<AlocadaNaMetaLinha> Alocadas
        => Alocado?.Aplicacoes.Select(x => new AlocadaNaMetaLinha(x) { MetaId = Meta.Id }).ToList()
           ?? (IReadOnlyList<AlocadaNaMetaLinha>)Array.Empty<AlocadaNaMetaLinha>();
    /// <summary>
    /// Only "etiqueta" goals list linked investments; for the other types both flags below stay
    /// false even when there are investments.
    /// </summary>
    public bool MostraAlocadas => Meta.Tipo == "etiqueta";
    public bool TemAlocadas => MostraAlocadas && Alocado?.Aplicacoes is { Count: > 0 };
    public bool NadaAlocado => MostraAlocadas && !TemAlocadas;
    /// <summary>
    /// Empty when no allocation was loaded, but a loaded allocation with no investments still shows
    /// a total.
    /// </summary>
    public string AlocadoTotalFmt => Alocado is not { } a ? "" : "Total nesta meta: " + a.Total.ToString("C2", Br);

    public string CoberturaTxt { get; init; } = "";
    public bool TemCobertura => CoberturaTxt.Length > 0;

    public ReservaSugerida? NovaReserva { get; init; }
    public bool TemAvisoDaReserva => NovaReserva is not null;
    /// <summary>
    /// "subiu" is chosen only when the suggested reserve is strictly greater than the current
    /// target, corrected if there is one; an equal value reads as "desceu".
    /// </summary>
    public string AvisoDaReservaTxt => NovaReserva is { } r
        ? $"A sua reserva ideal {(r.Alvo > (Alvo.Corrigido ?? Meta.Alvo) ? "subiu" : "desceu")}"
          + $" de {(Alvo.Corrigido ?? Meta.Alvo).ToString("C2", Br)}"
          + $" para {r.Alvo.ToString("C2", Br)}: "
          + $"{ModoDaReserva.NomeDaDespesa(r.Modo)} de {r.DespesaMedia.ToString("C2", Br)} por mês × {r.Meses}, "
          + $"com {Plural.De(r.MesesUsados, "mês", "meses")} de histórico. "
          + "O alvo só muda se você escolher."
        : "";

    /// Selo textual do índice amarrado.
    /// Sem amarrado, um aviso e o convite a escolher: sem índice o alvo não corrige.
    public string SeloDoIndice => Meta.IndiceCorrecao is null
        ? "escolha abaixo — sem índice o alvo não corrige"
        : Meta.IndiceConfirmado ? "confirmado" : "sugerido pelo tipo";
}

/// Uma meta na lista de resgate: o operador responde quanto sai dela.
public sealed class MetaNoResgate : ViewModelBase
{
    private string _resposta = "";

    public MetaNoResgate(long metaId, string nome, decimal alocado)
    {
        MetaId = metaId; Nome = nome; Alocado = alocado;
    }

    public long MetaId { get; }
    public string Nome { get; }
    public decimal Alocado { get; }
    /// <summary>
    /// Formats in pt-BR whatever the computer's culture is, like the goal row.
    /// </summary>
    public string AlocadoFmt => Alocado.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Kept as raw text: the operator's typed answer is not parsed or checked here.
    /// </summary>
    public string Resposta { get => _resposta; set => SetProperty(ref _resposta, value); }
}
