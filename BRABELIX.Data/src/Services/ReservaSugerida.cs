using System;
using System.Collections.Generic;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// A sugestão de reserva de emergência: quanto guardar, e como esse alvo se
/// decompõe pelos grupos da despesa do Kakeibo — meta em §3.8 (o campo
/// Orcamentos.reserva_sugerida) e §13.1 (a sugestão revisada).
///
/// É uma leitura: esta record não guarda nada, e calcular não escreve nada. O
/// app grava o Alvo no campo depois, quando o utilizador confirma.
///
/// Os lançamentos sem categoria ou sem grupo que o período tinha ficam
/// contados à parte, para o Block mostrar «X lançamentos não entraram na
/// média» no lugar de uma média baixa sem explicação.
public sealed record ReservaSugerida
{
    /// <summary>
    /// SomaSemCategoria defaults to 0, so a caller that leaves it out reports the uncategorized
    /// count with a zero amount beside it.
    /// </summary>
    public ReservaSugerida(string Modo, int Meses, int MesesUsados,
        string PrimeiraCompetencia, string UltimaCompetencia,
        decimal DespesaMedia, decimal Alvo,
        int LancamentosSemCategoria, int LancamentosSemGrupo,
        decimal SomaSemCategoria = 0m)
    {
        this.Modo = Modo;
        this.Meses = Meses;
        this.MesesUsados = MesesUsados;
        this.PrimeiraCompetencia = PrimeiraCompetencia;
        this.UltimaCompetencia = UltimaCompetencia;
        this.DespesaMedia = DespesaMedia;
        this.Alvo = Alvo;
        this.LancamentosSemCategoria = LancamentosSemCategoria;
        this.LancamentosSemGrupo = LancamentosSemGrupo;
        this.SomaSemCategoria = SomaSemCategoria;
    }

    /// O modo de cálculo da média.
    public string Modo { get; init; }

    /// Quantos meses o alvo cobre.
    public int Meses { get; init; }

    /// Meses com despesa para tirar da média — 0 é o app-em-vivo (E1).
    public int MesesUsados { get; init; }

    /// <summary>
    /// Months between the first and the last competence with no current spending are listed in
    /// MesesSemConsumo.
    /// </summary>
    public string PrimeiraCompetencia { get; init; }
    public string UltimaCompetencia { get; init; }

    /// A média de despesa corrente por mês.
    public decimal DespesaMedia { get; init; }

    /// O alvo: DespesaMedia × Meses — o que «Usar sugerido» preenche.
    public decimal Alvo { get; init; }

    /// Lançamentos do período que a média deixou de fora por não estarem em
    /// categoria nenhuma.
    public int LancamentosSemCategoria { get; init; }

    /// Por quanto saíram esses lançamentos — o valor que a média deixa de
    /// fora; vai junto com a contagem para o utilizador ver de que tamanho é
    /// a célula que faltou.
    public decimal SomaSemCategoria { get; init; }

    /// Lançamentos do período cuja categoria não tem grupo Kakeibo. Como a
    /// despesa de um mês é a soma dos seus grupos, a que não tem grupo fica
    /// fora do alvo todo.
    public int LancamentosSemGrupo { get; init; }

    // ---- O que delas explica a média --------------------------------------

    /// Há ao menos um mês com despesa na média.
    public bool TemHistorico
    {
        // With no month used, the average and the target carry no history, as on a freshly
        // installed app.
        get { return MesesUsados > 0; }
    }

    /// O alvo de um app que acabou de ser instalado (E1) e o de um com seis
    /// meses de registro não valem a mesma coisa. Esta é a tradução: com menos
    /// de três meses é estimativa provisória; com três começa a dar para ver
    /// o padrão; com seis ou mais a média já é firme.
    public string Firmeza
    {
        get
        {
            // Firmness is graded by months used: 0 to 2 gives a provisional estimate, 3 to 5 gives
            // "razoável", and 6 or more gives "firme".
            if (MesesUsados >= 3)
            {
                return MesesUsados >= 6 ? "firme" : "razoável";
            }
            return "estimativa provisória";
        }
    }

    // ---- O que a média deixa de fora --------------------------------------

    /// Alguma despesa do período está fora da média: sem categoria, sem
    /// grupo, ou alguma linha de <see cref="Fora"/> com lançamentos.
    public bool TemForaDaConta
    {
        get
        {
            // Both counts are non-negative, so their sum is positive exactly when either one is;
            // entries with no category or no group are left out of the whole target.
            if ((LancamentosSemCategoria + LancamentosSemGrupo) > 0)
            {
                return true;
            }
            // A reason line with zero entries does not count as left out; only a line with entries
            // does.
            foreach (var f in Fora)
            {
                if (f.Lancamentos > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // ---- De que é feito ---------------------------------------------------

    /// Os grupos Kakeibo da despesa do período, com a média de cada um.
    public IReadOnlyList<GrupoNaReserva> PorGrupo { get; init; }
        = Array.Empty<GrupoNaReserva>();

    /// As categorias que mais pesam na despesa do período — o que o utilizador
    /// lê para achar onde está o que faltou. O que sai da despesa corrente está
    /// em <see cref="Fora"/>.
    public IReadOnlyList<CategoriaNaReserva> Maiores { get; init; }
        = Array.Empty<CategoriaNaReserva>();

    /// O que sai da despesa corrente, uma linha por motivo, com a contagem e a
    /// soma.
    public IReadOnlyList<ForaDaReserva> Fora { get; init; }
        = Array.Empty<ForaDaReserva>();

    /// Os meses de <see cref="PrimeiraCompetencia"/>..<see cref="UltimaCompetencia"/>
    /// sem despesa corrente nenhuma.
    public IReadOnlyList<string> MesesSemConsumo { get; init; }
        = Array.Empty<string>();

    /// O motivo no <see cref="Fora"/>, ou null se o período não teve nada por
    /// esse motivo.
    public ForaDaReserva DoMotivo(string motivo)
    {
        // The first line with a matching reason is returned, so each reason is expected to appear
        // at most once in Fora.
        foreach (var f in Fora)
        {
            if (f.Motivo == motivo)
            {
                return f;
            }
        }
        return null;
    }
}

/// Um grupo da despesa corrente na sugestão da reserva.
public sealed record GrupoNaReserva(string Grupo, decimal MediaMensal,
                                    bool EntraNaConta)
{
    /// O rótulo em português do grupo.
    public string Rotulo
    {
        // The group code is kept as stored, and the label is looked up each time it is read.
        get { return GrupoKakeibo.Rotulo(Grupo); }
    }
}

/// Uma categoria da despesa corrente, com o total e a média no período.
public sealed record CategoriaNaReserva(string Nome, string Grupo,
                                        decimal Total, decimal MediaMensal);

/// Um recorte do que está fora da despesa corrente: o motivo, quantos
/// lançamentos e a soma deles.
///
/// Os rótulos são os do <see cref="MotivoForaDaReserva"/>, em português.
public sealed record ForaDaReserva(string Motivo, int Lancamentos, decimal Soma)
{
    public string Rotulo
    {
        get { return MotivoForaDaReserva.Rotulo(Motivo); }
    }
}

/// O motivo de algo estar fora da despesa corrente na sugestão da reserva (E11).
public static class MotivoForaDaReserva
{
    /// Lançamento sem categoria nenhuma.
    public const string SemCategoria = "sem_categoria";

    /// Código genérico que não diz para onde o dinheiro foi.
    public const string NaoClassificado = "nao_classificado";

    /// Viagem.
    public const string Viagens = "viagens";

    /// Juros e encargos de empréstimo.
    public const string JurosDeEmprestimo = "juros";

    /// Multa por atraso.
    public const string Multas = "multas";

    /// Todos os motivos.
    public static readonly IReadOnlyList<string> Todos
        = new string[] { SemCategoria, NaoClassificado, Viagens, JurosDeEmprestimo, Multas };

    /// Por código do plano: o mais específico primeiro.
    public static readonly System.Collections.Generic.IReadOnlyList<(string Codigo, string Motivo)> Codigos
        = new (string, string)[]
          {
              ("V2-12-01-01", NaoClassificado),
              ("V2-06-01",    Viagens),
              ("V2-11-02-01", JurosDeEmprestimo),
              ("V2-11-02-04", JurosDeEmprestimo),
              ("V2-11-02-02", Multas),
          };

    /// O motivo de um código do plano, ou null se o código não diz nada sobre fora
    /// da média por si só. O mais específico primeiro ganha.
    public static string PeloCodigo(string codigo)
    {
        // A null or empty code has no reason to be left out, so it yields null before any prefix
        // test.
        if (string.IsNullOrEmpty(codigo))
        {
            return null;
        }
        // O código de custo de dívida, exato, conta como juros.
        if (codigo == CodigoCustoDeDivida)
        {
            return JurosDeEmprestimo;
        }
        // The table is read in order and the first match wins, so a more specific prefix must sit
        // above a broader one that would also match it.
        foreach (var (prefixo, motivo) in Codigos)
        {
            // The prefix must be followed by "-" or match exactly, so "V2-06-01" matches
            // "V2-06-01-03" but not "V2-06-010"; the ordinal comparison keeps the match
            // independent of the current culture.
            if (codigo == prefixo || codigo.StartsWith(prefixo + "-", StringComparison.Ordinal))
            {
                return motivo;
            }
        }
        return null;
    }

    /// <summary>
    /// Unknown reasons fall back to the raw code, so a new reason still shows something before it
    /// gets a label.
    /// </summary>
    public static string Rotulo(string motivo) => motivo switch
    {
        SemCategoria    => "Sem categoria",
        NaoClassificado => "Na categoria «não classificado»",
        Viagens         => "Viagens",
        JurosDeEmprestimo => "Juros e encargos de empréstimo",
        Multas          => "Multas por atraso",
        _               => motivo,
    };

    public const string CodigoNaoClassificado = "V2-12-01-01";

    /// «Custo com Encargos e Tarifas» (V2-11-02): o custo do dinheiro emprestado,
    /// fora do recorrente (E11).
    public const string CodigoCustoDeDivida = "V2-11-02";
}
