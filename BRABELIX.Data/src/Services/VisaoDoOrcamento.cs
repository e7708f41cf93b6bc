using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
/// Que parte do patrimônio um orçamento enxerga. O que conta é a PESSOA DA LINHA,
/// não a fonte.
/// </summary>
public sealed class VisaoDoOrcamento
{
    /// <summary>Pessoas desta visão, ou null para a família dos usuários pessoa física.</summary>
    public IReadOnlyList<long>? Pessoas { get; }

    /// <summary>A empresa vê a própria vista, sem juntar família nem outra empresa.</summary>
    public bool DaEmpresa { get; }

    public bool EhFamilia => Pessoas == null;

    private VisaoDoOrcamento(IReadOnlyList<long>? pessoas, bool daEmpresa)
    {
        Pessoas = pessoas;
        DaEmpresa = daEmpresa;
    }

    public static VisaoDoOrcamento DaPessoa(long pessoaId, bool juridica) =>
        new(new[] { pessoaId }, juridica);

    public static VisaoDoOrcamento DasPessoas(IEnumerable<(long Id, bool Juridica)> pessoas)
    {
        // Distinct compares the whole (Id, Juridica) pair, so the same id listed once as pessoa
        // física and once as jurídica stays as two entries and takes the consolidation path.
        var lista = pessoas.Distinct().ToList();
        if (lista.Count == 0) throw new ArgumentException("Escolha pelo menos uma pessoa.", nameof(pessoas));
        if (lista.Count == 1) return DaPessoa(lista[0].Id, lista[0].Juridica);

        // A empresa não se soma à família: juntá-la numa consolidação, com outra
        // empresa ou com a família, não é permitido.
        if (lista.Any(p => p.Juridica))
            throw new ArgumentException("A empresa é vista sozinha: ela não se junta à família nem a outra empresa.", nameof(pessoas));

        // The ids are sorted, so the same set of people always gives the same IN list whatever
        // order they were picked in.
        return new VisaoDoOrcamento(lista.Select(p => p.Id).OrderBy(i => i).ToList(), false);
    }

    // ---- para escrever ------------------------------------------------------------

    /// <summary>
    /// O teto novo marca uma pessoa só. Sem pessoa no topo, o que vem do consolidado e
    /// do plano da família vai para a família.
    /// </summary>
    public long? PessoaDoTetoNovo => Pessoas is { Count: 1 } ? Pessoas[0] : null;

    /// <summary>Se o teto novo pode ser gravado no cenário desta visão, sem perguntar de quem.</summary>
    public bool GravaTetoNovo => Pessoas == null || Pessoas.Count == 1;

    /// <summary>
    /// Que pessoa o gesto sobre um teto marca, dados os donos das linhas dele.
    /// </summary>
    public (bool Ok, long? Dono, string Motivo) DonoDoGesto(IReadOnlyList<long?> donos)
    {
        // A cap whose lines all belong to one owner stays with that owner, even a null one,
        // whatever person this view has.
        if (donos.Count == 1) return (true, donos[0], "");
        if (donos.Count == 0)
        {
            // A cap with no lines yet takes the owner a new cap would get; a view of several
            // people has no such owner.
            if (!GravaTetoNovo)
                return (false, null, "escolha no topo a pessoa que recebe este teto.");
            return (true, PessoaDoTetoNovo, "");
        }
        return (false, null,
            $"este teto soma o de {donos.Count} pessoas. Para mudar o de uma delas, escolha a pessoa no topo.");
    }

    // ---- para ler -----------------------------------------------------------------

    private string Ids => string.Join(",", Pessoas!.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>As linhas desta visão, escolhidas pela pessoa da linha.</summary>
    public string SqlLinhas(string o) => Pessoas != null
        ? $"{o}.pessoa_id IN ({Ids})"
        : $"({o}.pessoa_id IS NULL OR {o}.pessoa_id IN (SELECT id FROM pessoa WHERE COALESCE(natureza,'fisica') <> 'juridica'))";

    /// <summary>
    /// A janela da visão. Com pessoas escolhidas: a lente do calendário sobre as contas
    /// em reais delas. Família: a lente em reais.
    /// </summary>
    public string SqlContas(string colunaData, string colunaConta)
    {
        // Only BRL accounts count for chosen people, matching the family branch, which also reads
        // the lens in reais.
        return Pessoas != null
            ? $"{DataCalendario.SqlLente(colunaData)} AND {colunaConta} IN (SELECT k.id FROM conta k WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND k.pessoa_id IN ({Ids}))"
            : DataCalendario.SqlLenteEmReais(colunaData, colunaConta);
    }

    /// <summary>
    /// The family view applies no account filter here, so "1=1" keeps the caller's AND chain valid.
    /// </summary>
    public string SqlSoContas(string colunaConta)
    {
        return Pessoas != null
            ? colunaConta + " IN (SELECT k.id FROM conta k WHERE k.pessoa_id IN (" + Ids + "))"
            : "1=1";
    }

    /// <summary>
    /// O que esta visão NÃO usa. Fora da empresa: a troca de bolso. Na vista da empresa:
    /// simplesmente a troca, por inteiro.
    /// </summary>
    public string SqlNaoEhTroca(string l, string c)
    {
        // In the company view any transfer is left out. Outside it, only the pocket swap named by
        // EntreFamiliaEEmpresa is.
        return DaEmpresa ? $"{l}.transferencia_id IS NULL" : EntreFamiliaEEmpresa.SqlNaoEhTrocaDeBolso(l, c);
    }

    /// <summary>A visão da família inteira, sem pessoa escolhida.</summary>
    public static readonly VisaoDoOrcamento Familia = new(null, false);
}
