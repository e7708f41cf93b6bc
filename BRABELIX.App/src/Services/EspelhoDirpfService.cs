using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O espelho da declaração: o que a tela do programa deve trazer em cada
/// ficha, calculado a partir dos dados.
/// </summary>
public sealed partial class EspelhoDirpfService
{
    private readonly SqliteConnection _conn;
    private readonly BemRepository _bens;
    private readonly BemComponenteRepository _componentes;
    private readonly ApuracaoRepository _apuracoes;
    private readonly DeclaracaoRepository _declaracoes;

    public EspelhoDirpfService(SqliteConnection conn)
    {
        _conn = conn;
        _bens = new BemRepository(conn);
        _componentes = new BemComponenteRepository(conn);
        _apuracoes = new ApuracaoRepository(conn);
        _declaracoes = new DeclaracaoRepository(conn);
    }

    private EscopoDoEspelho _escopo = EscopoDoEspelho.DaCasa;
    private Dictionary<long, long?> _donoDaConta = new();

    private long? DonoDaConta(long? contaId) =>
        contaId is long c && _donoDaConta.TryGetValue(c, out var d) ? d : null;

    private string NomeDa(long? pessoaId) => pessoaId is not long p ? "" :
        _conn.QuerySingleOrDefault<string?>("SELECT nome FROM pessoa WHERE id=@p", new { p })
        ?? $"#{p}";

    /// <summary>Os declarantes do ano: titulares e autônomos na casa em 31/12,
    /// o titular primeiro. Quem saiu antes não declara; quem se agregou no
    /// ano declara aquele ano.</summary>
    public IReadOnlyList<Declarante> Declarantes(int? ano = null) =>
        _conn.Query<(long Id, string Nome)>(
            "SELECT id AS Id, nome AS Nome FROM pessoa WHERE natureza='fisica'"
          + " AND estado_ciclo='ativa' AND " + (ano is null
                ? "dependente_irpf=0 "
                : "NOT " + VinculoDependenciaService.SqlDependenteFiscalEm("pessoa") + " ")
          + "ORDER BY CASE papel WHEN 'titular' THEN 0 ELSE 1 END, nome",
            new { d = $"{ano ?? 9999:D4}-12-31" })
            .Select(x => new Declarante(x.Id, x.Nome)).ToList();

    public EspelhoDirpf Do(int ano, long? titularId = null, bool daCasa = false)
    {
        var (anuais, exercicio) = Resolver(ano, titularId, daCasa);

        var fichas = new List<FichaEspelho>
        {
            Dependentes(ano),
            BensEDireitos(ano),
            RendimentosTributaveisPj(ano),
            RendimentosTributaveisPf(ano, exercicio?.Id),
            RendaVariavel(ano, exercicio?.Id),
            RendimentosIsentos(ano, exercicio?.Id),
            TributacaoExclusiva(ano, exercicio?.Id),
            PagamentosEfetuados(ano),
            DoacoesEfetuadas(ano),
            DividasEOnusReais(ano)
        };
        // The dependents' PJ income section exists only when the property yields a section. It
        // goes in at index 3, right after the titular's PJ income and ahead of the PF income, so
        // the order follows the return's screens.
        if (RendimentosPjDosDependentes is FichaEspelho r)
            fichas.Insert(3, r);

        return new EspelhoDirpf(ano, exercicio?.Id, fichas, anuais.Count, _escopo);
    }

    /// <summary>O escopo que dirige o espelho de um ano. Antes de montar as
    /// fichas, para quem só apura e não monta o espelho saber quem a tela
    /// olha — a apuração é da declaração, e sai a mesma em qualquer modo.</summary>
    public EscopoDoEspelho EscopoDoAno(int ano, long? titularId = null, bool daCasa = false)
    {
        // Resolver is called only for its side effect on _escopo and _donoDaConta. Its returned
        // tuple is thrown away on purpose.
        Resolver(ano, titularId, daCasa);
        return _escopo;
    }

    private (List<Declaracao> anuais, Declaracao? exercicio) Resolver(int ano, long? titularId, bool daCasa)
    {
        // O exercício do contribuinte sai do cadastro, não do código: a
        // renda do titular é a dos anos em que a declaração é dele — quando
        // só um titular declara, a única. Cada titular declara seus anos,
        // em arquivos separados; o programa monta um por vez. O titular
        // resolve sozinho: um titular e seus dependentes são uma declaração
        // só — dois titulares se escolhem.
        var pessoaDaUnidade = _conn.Query<(long Id, long? PessoaId)>(
            "SELECT id AS Id, pessoa_id AS PessoaId FROM unidade_declaratoria")
            .ToDictionary(x => x.Id, x => x.PessoaId);
        // O titular de uma declaração é a pessoa da unidade declaratória dela.
        long? TitularDe(Declaracao d) => pessoaDaUnidade.TryGetValue(d.UnidadeDeclaratoriaId, out var q) ? q : null;
        var anuais = _declaracoes.Listar().Where(d =>
                d.Ano == ano && TitularDe(d) is long t && _escopo.Inclui(t)).ToList();
        var declarantes = Declarantes(ano);
        // The titular is resolved in order: the explicit argument first, then the person of the
        // only annual return's declaring unit, then the only declarant of the year. The household
        // mode (daCasa) skips all three and leaves the titular null.
        var titular = daCasa ? null : titularId
            ?? (anuais.Count == 1 && anuais[0].UnidadeDeclaratoriaId is long u
                && pessoaDaUnidade.TryGetValue(u, out var p) ? p : null)
            ?? (declarantes.Count == 1 ? declarantes[0].Id : null);
        var anuaisNoEscopo = titular is long t2
            ? anuais.Where(d => TitularDe(d) == t2).ToList() : anuais;
        // The exercise is set only when exactly one return stays in scope. With zero or several it
        // is null, and the sections that take exercicio?.Id get no return to read.
        Declaracao? exercicio = anuaisNoEscopo.Count == 1 ? anuaisNoEscopo[0] : null;

        // O dono de cada conta decide onde o lançamento pertence. A tela
        // antiga do programa projetava tudo no titular; aqui ela só o faz
        // onde o dado obriga — a posse dos bens a DBN-PONTUAL.
        _donoDaConta = _conn.Query<(long Id, long? PessoaId)>(
            "SELECT id AS Id, pessoa_id AS PessoaId FROM conta")
            .ToDictionary(x => x.Id, x => x.PessoaId);
        // Without a chosen titular the scope is the whole household, and its companies are every
        // legal-entity person in the registry. With one titular the scope holds that person, their
        // dependents and the return's members.
        _escopo = titular is long t3
            ? EscopoDe(t3, ano, exercicio?.Id, declarantes.Count)
            : EscopoDoEspelho.DaCasa with
            {
                // A casa sem filtro (ou da casa): as empresas são as do cadastro.
                Empresas = _conn.Query<long>(
                    "SELECT id FROM pessoa WHERE natureza='juridica'").ToHashSet()
            };
        return (anuais, exercicio);
    }

    private EscopoDoEspelho EscopoDe(long titular, int ano, long? declaracaoId, int declarantes)
    {
        var em = $"{ano:D4}-12-31";
        var doTitular = new HashSet<long> { titular };
        foreach (var d in _conn.Query<long>("SELECT v.dependente_id FROM vinculo_dependencia v"
            + " JOIN pessoa p ON p.id = v.dependente_id"
            + " WHERE v.titular_id=@titular AND v.fiscal=1 AND v.vigente_de <= @d"
            + " AND (v.vigente_ate IS NULL OR v.vigente_ate >= @d)",
            new { titular, d = em }))
            doTitular.Add(d);
        // Cadastro sem vínculos: o dependente_irpf do cadastro antigo é lei
        // vigente — só quando há um titular único na casa, porque com dois
        // titulares a casa não diz de quem é a dependência.
        if (declarantes <= 1)
            forEachDependenteCadastro();
        void forEachDependenteCadastro()
        {
            foreach (var d in _conn.Query<long>(
                "SELECT id FROM pessoa WHERE id <> @titular AND estado_ciclo='ativa'"
                + " AND dependente_irpf=1 AND NOT EXISTS (SELECT 1 FROM vinculo_dependencia vx"
                + " WHERE vx.dependente_id = pessoa.id)", new { titular }))
                doTitular.Add(d);
        }
        // O titular declara os dependentes e o cônjuge incluídos como membros
        // da declaração.
        if (declaracaoId is long dec)
            foreach (var d in _conn.Query<long>(
                "SELECT pessoa_id FROM declaracao_membro WHERE declaracao_id=@dec"
                + " AND papel_na_declaracao IN ('dependente','conjuge_incluido')",
                new { dec }))
                doTitular.Add(d);

        return new EscopoDoEspelho(titular, NomeDa(titular), doTitular, declarantes <= 1);
    }

    /// <summary>O aviso do que é de outra pessoa e não entra neste espelho.</summary>
    private string ForaDoEscopo(int n, string um, string varios) => n == 0 ? "" :
        $" {Plural.De(n, um, varios)} de outra pessoa"
        + (_escopo.SemDonoEntra ? "" : " ou sem dono")
        + $" não {(n == 1 ? "entra" : "entram")} neste espelho: "
        + $"{(n == 1 ? "vai na declaração de quem é" : "vão na declaração de quem é")}.";

    private static string GrupoDoBem(string? slug) => slug switch
    {
        "imovel" => "Grupo 01 · Bens Imóveis",
        "movel" => "Grupo 02 · Bens Móveis",
        "participacao" => "Grupo 03 · Código 02 · Quotas ou quinhões de capital",
        "" or null => "sem grupo — escolha em Investimentos › Bens",
        _ => slug
    };

    // Grupo e código da tabela de bens e direitos da ajuda; o que ela não
    // conhece cai no grupo da taxonomia.
    private static string GrupoDoBem(string? slug, string? grupoECodigo, string? pais)
    {
        // When the help table does not know the code, the label falls back to the taxonomy slug.
        // Location defaults to "105 – Brasil" only when both the country label and the code are
        // null.
        if (CodigoDeBensDaAjuda.Ler(grupoECodigo) is not var (grupo, codigoNumero, descricao))
            return GrupoDoBem(slug);
        return $"Grupo {grupo} · Código {codigoNumero} — {descricao}"
             + $" · Localização: {Vocabulario.Paises.Rotulo(pais) ?? pais ?? "105 – Brasil"}";
    }

    /// <summary>A quem o bem pertence na declaração do titular: a ele ou a
    /// um dependente seu.</summary>
    private string Titularidade(long? pessoa) => _escopo.EhDependente(pessoa)
        ? $"Bem pertencente a: dependente {NomeDa(pessoa)}"
        : "Bem pertencente a: titular";

    /// <summary>O que cada linha da tabela trouxe da declaração: o grupo e
    /// código, o ano declarado e o valor anterior declarado.</summary>
    private Dictionary<long, (string Rotulo, int? Ano, decimal? Anterior)> OQueADeclaracaoTrouxe(string tabela) =>
        _conn.Query<(long Id, string? GrupoCodigo, long? AnoDeclarado, string? AnteriorDeclarado)>(
            "SELECT id, grupo_codigo, ano_declarado, anterior_declarado FROM " + tabela
            + " WHERE grupo_codigo IS NOT NULL OR ano_declarado IS NOT NULL")
            .ToDictionary(x => x.Id, x => (
                Rotulo: x.GrupoCodigo!,
                Ano: x.AnoDeclarado is long a ? (int)a : (int?)null,
                Anterior: decimal.TryParse(x.AnteriorDeclarado, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null));

    /// <summary>
    /// The declared prior value replaces the computed one only when the computed value is exactly 0
    /// and the row was declared for this same year. Computed 0 with declared 1500,00 for this year
    /// gives 1500,00, while declared for another year gives 0.
    /// </summary>
    private static decimal AnteriorOuDeclarado(decimal calculado, int ano,
        (string Rotulo, int? Ano, decimal? Anterior) declarado) =>
        calculado == 0 && declarado.Ano == ano && declarado.Anterior is decimal d ? d : calculado;

    /// <summary>Os bens e direitos cadastrados por código: a situação em 31/12
    /// do ano e a do ano anterior, com o aviso do que falta.</summary>
    private (int SemSituacao, string Aviso) BensPorCodigoNosBens(int ano, List<LinhaFicha> linhas)
    {
        var porCodigo = new BemPorCodigoRepository(_conn);
        if (!porCodigo.Existe())
            return (0, "");
        var situacoes = porCodigo.Situacoes();
        var semSituacao = 0;
        var fora = 0;
        foreach (var bem in porCodigo.Listar())
        {
            var saida = bem.DataSaida;
            // An asset that left in the year or earlier is skipped, whatever situations it has. A
            // departure dated 2023 hides the asset from the 2023 and 2024 mirrors but not from
            // 2022. Only the first four characters are parsed, so a date shorter than 4 is
            // ignored.
            if (saida is { Length: >= 4 } && int.Parse(saida[..4], CultureInfo.InvariantCulture) <= ano)
                continue;
            var temAtual = situacoes.TryGetValue((bem.Id, ano), out var atual);
            var temAnterior = situacoes.TryGetValue((bem.Id, ano - 1), out var anterior);
            // An asset with neither the current nor the prior year's situation is not counted
            // anywhere, not even as missing.
            if (!temAtual && !temAnterior)
                continue;
            // The scope check comes after the situation check, so only assets that would have
            // shown up are counted as out of scope.
            if (!_escopo.Inclui(bem.PessoaId))
            {
                fora++;
                continue;
            }
            var rotulo = LinhaDoCodigo(bem.GrupoCodigo, bem.Pais, bem.Documento)
                + (_escopo.EhDaCasa ? "" : " · " + Titularidade(bem.PessoaId))
                + ClassificacaoNaLinha(bem) + JcpNaLinha(bem);
            // An asset paid out during the year has a 31/12 value of zero by definition. It is
            // listed at 0,00 and not counted as missing a situation.
            if (!temAtual && RecebidoNoAno(bem, ano) is string recebido)
            {
                linhas.Add(new LinhaFicha(bem.Discriminacao, 0m,
                    rotulo + $" · recebido em {recebido}: a situação em 31/12/{ano} é 0,00",
                    temAnterior ? anterior : 0m, true));
                continue;
            }
            // With no current situation, the line still goes in at 0 so the prior-year value
            // shows. semSituacao marks the total as incomplete.
            if (!temAtual)
            {
                semSituacao++;
                rotulo += $" · a situação em 31/12/{ano} não foi informada: informe em Investimentos › Bens";
            }
            linhas.Add(new LinhaFicha(bem.Discriminacao, temAtual ? atual : 0m, rotulo,
                temAnterior ? anterior : 0m, true));
        }
        var aviso = (semSituacao > 0
                ? $" {Plural.De(semSituacao, "bem ou direito por código está", "bens ou direitos por código estão")}"
                  + $" sem a situação em 31/12/{ano}: o total abaixo está INCOMPLETO."
                : "")
            + ForaDoEscopo(fora, "bem ou direito por código", "bens ou direitos por código");
        return (semSituacao, aviso);
    }

    internal static string LinhaDoCodigo(string? grupoECodigo, string? pais, string? documento)
    {
        var linha = GrupoDoBem(null, grupoECodigo, pais);
        if (string.IsNullOrEmpty(documento))
            return linha;
        var validado = Vocabulario.DocumentoFiscal.Validar(documento);
        // A valid document is labelled as CPF or CNPJ and formatted. An invalid one is shown as
        // typed, labelled by country: Brazil or no country gives "CNPJ ou CPF", anything else
        // gives "NIF ou CNPJ".
        return linha + (validado is { Valido: true, Tipo: Vocabulario.TipoDeDocumento.Cpf }
            ? " · CPF: " + FormatarCpf(validado.Normalizado)
            : validado is { Valido: true }
                ? " · CNPJ: " + FormatarCnpj(validado.Normalizado)
                : pais is null or "105"
                    ? " · CNPJ ou CPF: " + documento
                    : " · NIF ou CNPJ: " + documento);
    }

    private static string ClassificacaoNaLinha(BemPorCodigo item) => item.Classificacao switch
    {
        "controlada" => " · participação em entidade controlada no exterior (Lei 14.754/2023, art. 5º, § 1º)"
            + (RegimeDaControlada.Rotulo(item.Regime) is string regime
                ? " · regime informado: " + regime
                : " · regime não informado"),
        "bem" => " · no exterior: bem ou direito, não aplicação financeira (a resposta à pergunta da Lei 14.754/2023, art. 3º)",
        _ => ""
    };

    private string JcpNaLinha(BemPorCodigo item)
    {
        // Interest-on-equity details apply only to code 99.07. The share and the payment date are
        // added only when present, and the date must have at least 10 characters.
        if (item.GrupoCodigo != "99.07")
            return "";
        var ticker = item.AtivoId is long aid
            ? _conn.ExecuteScalar<string?>("SELECT ticker FROM ativo WHERE id=@aid", new { aid })
            : null;
        var prevista = item.DataPrevista;
        return (string.IsNullOrEmpty(ticker) ? "" : " · ação " + ticker)
            + (prevista is { Length: >= 10 }
                ? " · pagamento marcado para " + Vocabulario.DataDoDominio.ParaTela(prevista)
                : "");
    }

    private string? RecebidoNoAno(BemPorCodigo item, int ano)
    {
        if (item.PrevistoId is not long pid)
            return null;
        try
        {
            var data = _conn.ExecuteScalar<string?>(
                "SELECT l.data FROM previsto p JOIN lancamento l ON l.id = p.baixado_lancamento_id"
                + " WHERE p.id=@pid", new { pid });
            // The payment counts only when its posting date falls in this year. Dates shorter than
            // 10 characters are treated as not received.
            return data is { Length: >= 10 } && data[..4] == ano.ToString("D4")
                ? Vocabulario.DataDoDominio.ParaTela(data[..10])
                : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>Os prêmios de aposta de quota fixa na tributação exclusiva:
    /// a soma do que entrou, sem o cálculo do imposto.</summary>
    private FichaEspelho PremiosDeApostaNaExclusiva(int ano, FichaEspelho ficha)
    {
        List<(decimal Valor, long? ContaId)> premios;
        try
        {
            premios = _conn.Query<(string Valor, long? ContaId)>(
                "SELECT l.valor, l.conta_id FROM lancamento_por_parte l"
                + " JOIN categoria c ON c.id = l.categoria_id WHERE c.codigo = @codigo AND "
                + EntreEmpresaESocioService.ContaNoFiscal("l")
                + " AND substr(l.data,1,4)=@anoTexto AND " + DataCalendario.SqlLente("l.data"),
                new { codigo = "V2-16-01-06", anoTexto = ano.ToString("D4") })
                .Select(x => (Valor: decimal.Parse(x.Valor, CultureInfo.InvariantCulture), x.ContaId))
                .Where(x => x.Valor > 0)
                .ToList();
        }
        catch (SqliteException)
        {
            return ficha;
        }
        if (premios.Count == 0)
            return ficha;

        // The scope goes by the account's owner. An entry with no account, or an account with no
        // owner, is tested as a null person.
        var noEscopo = premios.Where(x => _escopo.Inclui(DonoDaConta(x.ContaId))).ToList();
        var fora = premios.Count - noEscopo.Count;
        var linhas = ficha.Linhas.ToList();
        if (noEscopo.Count > 0)
            linhas.Add(new LinhaFicha("Prêmios líquidos de apostas de quota fixa",
                Math.Round(noEscopo.Sum(x => x.Valor), 2, MidpointRounding.AwayFromZero),
                "Código 13 · Prêmios líquidos obtidos em loterias de apostas de quota fixa - Lei 14.790/2023"
                + " (Ajuda do IRPF 2026, p. 119) · "
                + Plural.De(noEscopo.Count, "lançamento classificado", "lançamentos classificados")
                + " em «prêmio líquido de aposta (quota fixa)» · o valor é o que entrou;"
                + " o imposto não é calculado (veja a ressalva)",
                null, true));

        var ressalva = " Os prêmios de aposta, código 13, são os lançamentos classificados em"
            + " «prêmio líquido de aposta (quota fixa)»: o BRABELIX soma o que entrou e não calcula o imposto."
            + " A Lei 14.790/2023, art. 31, tributava o prêmio líquido do ano (o ganho depois das perdas"
            + " com apostas) acima da primeira faixa da tabela anual, e a Medida Provisória 1.394/2026"
            + " revogou os arts. 25 a 40 dessa lei. Confira o valor e o imposto com o informe do agente operador."
            + (fora > 0 ? " " + ForaDoEscopo(fora, "prêmio de aposta", "prêmios de aposta").Trim() : "");
        return ficha with { Linhas = linhas, Ressalva = ficha.Ressalva + ressalva };
    }

    /// <summary>
    /// Only 14-digit input is masked, for example 12345678000195 becomes 12.345.678/0001-95. Any
    /// other length is returned as is.
    /// </summary>
    internal static string FormatarCnpj(string d) => d.Length != 14 ? d :
        $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";

    /// <summary>
    /// Only 11-digit input is masked, for example 12345678901 becomes 123.456.789-01.
    /// </summary>
    internal static string FormatarCpf(string d) => d.Length != 11 ? d :
        $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}";
}
