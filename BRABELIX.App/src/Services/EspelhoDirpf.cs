using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Data;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O que preencher em cada ficha da declaração de um ano: uma lista de fichas, cada uma com os seus itens.
/// </summary>
public sealed record EspelhoDirpf
{
    /// <summary>
    /// The positional parameters keep the record's shape; DeclaracoesNoAno defaults to zero and
    /// Escopo to null, and a null Escopo means the whole household.
    /// </summary>
    public EspelhoDirpf(int Ano, long? DeclaracaoId, IReadOnlyList<FichaEspelho> Fichas, int DeclaracoesNoAno = 0, EscopoDoEspelho Escopo = null)
    { this.Ano = Ano; this.DeclaracaoId = DeclaracaoId; this.Fichas = Fichas; this.DeclaracoesNoAno = DeclaracoesNoAno; this.Escopo = Escopo; }

    public int Ano { get; init; }
    public long? DeclaracaoId { get; init; }
    public IReadOnlyList<FichaEspelho> Fichas { get; init; }

    /// Quantas declarações daquele ano há no sistema. Serve para NÃO confundir "não há declaração"
    /// com "há mais de uma, e o ano está pedindo a escolha entre elas".
    public int DeclaracoesNoAno { get; init; }

    /// O recorte do usuário. Nulo é a casa inteira.
    public EscopoDoEspelho Escopo { get; init; }

    /// <summary>
    /// A null id alone marks "no declaration"; read DeclaracoesNoAno to tell that apart from an
    /// unchosen one among several.
    /// </summary>
    public bool SemDeclaracao => DeclaracaoId is null;
    /// <summary>
    /// Builds a new list on every read, so callers that use it repeatedly should keep the result.
    /// </summary>
    public IReadOnlyList<FichaEspelho> ComDado => Fichas.Where(f => !f.Vazia).ToList();
    public bool AlgumaParcial => Fichas.Any(f => f.Parcial);

    /// <summary>
    /// Five outputs, matching the constructor order, so positional deconstruction keeps working.
    /// </summary>
    public void Deconstruct(out int Ano, out long? DeclaracaoId, out IReadOnlyList<FichaEspelho> Fichas, out int DeclaracoesNoAno, out EscopoDoEspelho Escopo)
    { Ano = this.Ano; DeclaracaoId = this.DeclaracaoId; Fichas = this.Fichas; DeclaracoesNoAno = this.DeclaracoesNoAno; Escopo = this.Escopo; }
}

/// <summary>
/// O recorte do espelho: quem aparece. Da casa inteira, entram todos menos as empresas; de uma pessoa,
/// só as pessoas do recorte, e o que não tem dono conforme `SemDonoEntra`.
/// </summary>
public sealed record EscopoDoEspelho
{
    /// Sem recorte: a casa inteira.
    public static readonly EscopoDoEspelho DaCasa = new(null, "a casa inteira, sem recorte por pessoa",
        new HashSet<long>(), true);

    // `init`, não `set`: o registro nasce montado em um só lugar, e o filtro só leria estes campos DEPOIS —
    // uma propriedade gravável ofereceria a oportunidade de mudar o recorte no meio de um espelho já montado.
    public EscopoDoEspelho(long? TitularId, string Rotulo, IReadOnlySet<long> Pessoas, bool SemDonoEntra)
    { this.TitularId = TitularId; this.Rotulo = Rotulo; this.Pessoas = Pessoas; this.SemDonoEntra = SemDonoEntra; }

    /// Nulo = a casa inteira.
    public long? TitularId { get; init; }

    /// O que vai na frase: "a casa inteira", ou o nome de quem.
    public string Rotulo { get; init; }

    /// As pessoas que entram no recorte.
    public IReadOnlySet<long> Pessoas { get; init; }

    /// Entra no recorte um item cujo dono não é conhecido.
    public bool SemDonoEntra { get; init; }

    /// <summary>
    /// Any null TitularId counts as the whole household, whatever Pessoas holds.
    /// </summary>
    public bool EhDaCasa => TitularId is null;

    /// Entra no recorte?
    public bool Inclui(long? pessoaId)
        => !EhDaCasa
            ? (pessoaId is { } p ? Pessoas.Contains(p) : SemDonoEntra)
            : !(pessoaId is { } q && Empresas.Contains(q));

    /// Ids que ficam fora do recorte da casa inteira.
    public IReadOnlySet<long> Empresas { get; init; } = new HashSet<long>();

    /// Uma pessoa do recorte que não é o titular.
    public bool EhDependente(long? pessoaId) => !EhDaCasa && pessoaId is { } p && p != TitularId && Pessoas.Contains(p);

    /// <summary>
    /// Only four outputs: Empresas is left out because it is not a constructor parameter and is set
    /// by initializer.
    /// </summary>
    public void Deconstruct(out long? TitularId, out string Rotulo, out IReadOnlySet<long> Pessoas, out bool SemDonoEntra)
    { TitularId = this.TitularId; Rotulo = this.Rotulo; Pessoas = this.Pessoas; SemDonoEntra = this.SemDonoEntra; }
}

/// O titular escolhido no Espelho DIRPF.
public sealed record Declarante(long Id, string Nome);

/// Uma entidade que o usuário cadastra. `Ausente` diz por que ainda não há tela própria para ela.
public sealed record Entidade(string Nome, string Tabela, string Natureza, string Convite, string? Ausente = null);

/// A estrutura real do cadastro de quem está aberto. Por isso aparece com os números DELE — "0 conta"
/// diz mais do que qualquer lista copiada do manual.
public static class EstruturaDoUsuario
{
    /// <summary>
    /// Order here is the display order, and Nome is the key used by Contar; an empty Tabela means
    /// there is no table to count.
    /// </summary>
    public static readonly IReadOnlyList<Entidade> Todas =
    [
        new("Pessoas", "pessoa", "REFERÊNCIA",
            "Comece por você: o titular da declaração. Depois entram dependentes e cônjuge."),
        new("Instituições", "instituicao", "REFERÊNCIA",
            "Instituições financeiras, corretoras e administradoras — a lista oficial do Banco Central; a conta escolhe a sua."),
        new("Contas", "conta", "CAIXA",
            "Corrente, poupança, pagamento e dinheiro em espécie — por onde o dinheiro passa."),
        new("Cartões", "", "PASSIVO",
            "As faturas: gasto de hoje que vira dívida do mês que vem.",
            "Ainda não há tela própria para cartões. Hoje um cartão é cadastrado como conta do tipo «cartão»."),
        new("Investimentos", "ativo", "CUSTÓDIA",
            "Ações, fundos, Tesouro, previdência e cripto — o que está guardado em seu nome."),
        new("Financiamentos e dívidas", "contrato_financiamento", "PASSIVO",
            "O que você deve, e em quantas parcelas."),
        new("Bens", "bem", "BEM",
            "Imóveis, veículos e outros — o que você possui e declara."),
    ];

    /// <summary>
    /// Returns one entry per item in Todas, keyed by Nome; null means "unknown", never zero, so the
    /// screen can tell an empty table from one it could not read.
    /// </summary>
    public static IReadOnlyDictionary<string, int?> Contar(SqliteConnection? conn)
    {
        var resultado = new Dictionary<string, int?>();
        foreach (var e in Todas)
        {
            // No connection or no table: the count is unknown rather than zero.
            if (conn is null || e.Tabela.Length == 0)
            {
                resultado[e.Nome] = null;
                continue;
            }
            try
            {
                using var cmd = conn.CreateCommand();
                // Tabela is interpolated into the SQL text, so it must only ever come from the
                // fixed list above, never from user input.
                cmd.CommandText = $"SELECT COUNT(*) FROM {e.Tabela}";
                // COUNT(*) comes back as a 64-bit integer; a null scalar falls back to zero before
                // the conversion.
                resultado[e.Nome] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch
            {
                // Any failure, not only a missing table, lands here and yields null for that
                // entity; the other entities are still counted.
                resultado[e.Nome] = null; // a tabela não existe neste arquivo — legado incompatível
            }
        }
        return resultado;
    }
}
