using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using static BRABELIX.App.Services.ConferenciaDaImplantacao;

namespace BRABELIX.App.Services;

/// <summary>
/// O plano de previdência que <b>a declaração do ano anterior não listou</b>: cadastrado com o saldo que
/// você lê no extrato, na data que você informa, e os aportes que a empresa fez nele.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><c>Cadastrar</c> — o plano em si, com a primeira <c>posicao_informada</c>. O regime
/// vai informado (progressivo, regressivo ou ainda não escolhido).</description></item>
/// <item><description><see cref="RegistrarAporteDaEmpresa"/> — o <c>evento_aplicacao</c> do tipo
/// <c>aporte</c>: o saldo do plano sobe sem sair da sua conta.</description></item>
/// </list>
/// </remarks>
public sealed class PrevidenciaForaDaDeclaracao
{
    private readonly SqliteConnection _c;
    private readonly string _hojeIso;

    public PrevidenciaForaDaDeclaracao(SqliteConnection conn, string hojeIso)
    {
        DataMapping.Ensure();
        _c = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// A data sugerida para o «saldo em»: o corte da conferência da implantação, ou 31/12 do ano passado.
    /// </summary>
    public string CorteSugerido()
    {
        string? corte = null;
        try { corte = new ConferenciaDaImplantacao(_c, _hojeIso).Corte(); }
        catch (SqliteException) { }   // base legada, sem a migração: o limiar padrão (31/12 do ano passado).
        // Without a cutoff, the year is taken from the first four characters of today's date minus
        // one: today "2025-03-10" gives "2024-12-31". This requires _hojeIso to start with a
        // four-digit year.
        return corte ?? $"{int.Parse(_hojeIso[..4], CultureInfo.InvariantCulture) - 1}-12-31";
    }

    /// <summary>Os planos que já existem no BRABELIX, para o aporte da empresa cair num deles.</summary>
    public IReadOnlyList<PlanoDePrevidencia> Planos()
    {
        try
        {
            return [.. _c.Query<(long Id, string Nome, string? Plano)>(
                "SELECT id, nome, plano FROM aplicacao_financeira WHERE classe='previdencia' AND ativa=1 ORDER BY nome")
                .Select(x => new PlanoDePrevidencia(x.Id, x.Nome, x.Plano ?? ""))];
        }
        catch (SqliteException) { return []; }
    }

    /// <summary>
    /// Os planos de previdência que o Open Finance traz e você ainda não cadastrou.
    /// </summary>
    /// <remarks>
    /// Os nomes já cadastrados na base ficam de fora, para não cadastrar em dobro um plano já lançado.
    /// </remarks>
    public IReadOnlyList<PrevidenciaDoOf> PosicoesDoOpenFinance()
    {
        // Names are compared after Trim and without case, so "PGBL X " and "pgbl x" count as the
        // same plan and do not show up again as Open Finance plans.
        var cadastradas = Planos().Select(p => p.Nome.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            return [.. new ConferenciaDaImplantacao(_c, _hojeIso)
                .PrevidenciasDoOpenFinance()
                .Where(p => !cadastradas.Contains(p.Nome.Trim()))];
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { return []; }
    }

    /// <summary>
    /// Cadastra um plano de previdência que a declaração não trouxe, com o saldo que você lê no extrato,
    /// na data que você diz.
    /// </summary>
    /// <remarks>
    /// O cadastro grava, de uma vez: a conta de <c>investimento</c> da instituição (reaproveitada se já
    /// existir), a aplicação de classe <c>previdencia</c> (PGBL), a <c>posicao_informada</c> — o saldo que o
    /// banco declarou, na data dele — e a <c>origem_import</c> que ata tudo a um ato registrado.
    /// </remarks>
    public string Cadastrar(string instituicao, string nome, string? regime, long? pessoaId, decimal saldo, string dataIso)
    {
        string inst = (instituicao ?? "").Trim();
        if (inst.Length == 0)
            throw new ArgumentException("Informe a instituição do plano (a seguradora ou a instituição que administra a previdência).");

        // Sem nome informado, o plano leva «PGBL <instituição>».
        string nomeDoPlano = (nome ?? "").Trim();
        if (nomeDoPlano.Length == 0) nomeDoPlano = "PGBL " + inst;

        // A null regime means "ainda não escolhido"; any other text besides the two accepted names
        // is refused.
        if (regime is not (null or "progressivo" or "regressivo"))
            throw new ArgumentException("O regime é «progressivo», «regressivo» ou «ainda não escolhido».");

        if (saldo <= 0)
            throw new ArgumentException("Informe o saldo do plano na data, maior que zero, como está no extrato.");

        if (!DataCalendario.EhValida(dataIso))
            throw new ArgumentException("Informe a data do saldo (dd/mm/aaaa).");

        // Ordinal comparison of ISO dates: "2024-12-31" > "2024-06-01" holds just as it does for
        // the dates themselves.
        if (string.CompareOrdinal(dataIso, _hojeIso) > 0)
            throw new ArgumentException("A data do saldo não pode ser depois de hoje.");

        string nomeDaConta = inst + " · aplicações";
        // Account, plan, informed position and origin are written in a single atomic run, so a
        // failure in any step leaves none of them in the base.
        long aplicacaoId = Atomico.Executar(_c, "previdencia_fora_da_declaracao", () =>
        {
            // A conta é a mesma para todo plano da mesma instituição e da mesma pessoa: nasce uma vez e as
            // que vierem caem nela.
            long contaId = _c.ExecuteScalar<long?>(
                @"SELECT id FROM conta WHERE nome=@nomeDaConta AND COALESCE(pessoa_id,-1)=COALESCE(@pessoaId,-1)
                  AND ativa=1 AND arquivada_em IS NULL ORDER BY id LIMIT 1",
                new { nomeDaConta, pessoaId })
                ?? new ContaRepository(_c).Inserir(Conta.Nova(nomeDaConta, "investimento", "BRL", inst), pessoaId).Id;

            var planoPrev = new AplicacaoFinanceiraRepository(_c).Inserir(
                AplicacaoFinanceira.NovaPrevidencia(nomeDoPlano, saldo, dataIso, "pgbl", regime, contaId));
            PosicaoInformada.Registrar(_c, planoPrev.Id, saldo, dataIso);

            var origem = new OrigemImportRepository(_c).Inserir(OrigemImport.Nova(
                "lote-manual", "plano cadastrado pelo saldo", arquivoHash: null, layout: "previdencia:saldo-no-corte"));
            // The origin is created after the plan and linked by UPDATE; the plan id comes back
            // from the block so the caller can use it.
            _c.Execute("UPDATE aplicacao_financeira SET origem_id=@o WHERE id=@id",
                new { o = origem.Id, id = planoPrev.Id });
            return planoPrev.Id;
        });

        // The holder's name only goes into the message; without pessoaId the text tells the user
        // to choose the account later.
        string? titular = pessoaId is null ? null
            : _c.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id=@p", new { p = (long)pessoaId });
        return $"«{nomeDoPlano}» (PGBL, {regime ?? "regime ainda não escolhido"}) cadastrado com {saldo.ToString("N2", Br)} em {DataDoDominio.ParaTela(dataIso)}"
             + (titular is null ? ", sem titular (escolha a conta dele em Investimentos › Aplicações (renda fixa e fundos))." : ", de " + titular + ".")
             + " O saldo não conta como pagamento do ano; o que você paga entra em Pagamentos efetuados, e a parte da empresa, em «Aporte da empresa».";
    }

    /// <summary>
    /// Registra a parte da empresa no aporte: <c>evento_aplicacao</c> do tipo <c>aporte</c> — o saldo do
    /// plano sobe, sem sair da sua conta, sem ser dedução nem receita.
    /// </summary>
    public string RegistrarAporteDaEmpresa(long planoId, string dataIso, decimal valor)
    {
        var plano = _c.QuerySingleOrDefault<(string? Nome, string? Classe, string? Data)?>(
                        "SELECT nome AS Nome, classe AS Classe, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@planoId AND ativa=1",
                        new { planoId })
                    ?? throw new ArgumentException("Escolha o plano de previdência que recebeu o aporte.");
        if (plano.Classe != "previdencia")
            throw new ArgumentException("O aporte da empresa é só para plano de previdência.");
        if (valor <= 0)
            throw new ArgumentException("Informe o valor que a empresa aportou, maior que zero.");
        if (!DataCalendario.EhValida(dataIso))
            throw new ArgumentException("Informe a data do aporte (dd/mm/aaaa).");
        // Compares ISO yyyy-MM-dd strings ordinally, which orders them like dates. A contribution
        // dated before the plan's balance date is refused, since that balance already includes it.
        // Class "previdencia" is checked first.
        if (string.CompareOrdinal(dataIso, plano.Data!) < 0)
            throw new ArgumentException($"A data do aporte é anterior à do plano ({DataDoDominio.ParaTela(plano.Data)}): o saldo daquele dia já tem esse dinheiro.");
        if (string.CompareOrdinal(dataIso, _hojeIso) > 0)
            throw new ArgumentException("A data do aporte não pode ser depois de hoje.");

        Atomico.Executar(_c, "aporte_da_empresa", () =>
        {
            var origem = new OrigemImportRepository(_c).Inserir(OrigemImport.Nova(
                "lote-manual", "aporte da empresa", arquivoHash: null, layout: "previdencia:aporte-da-empresa"));
            return new EventoAplicacaoRepository(_c).Inserir(EventoAplicacao.Novo(planoId, "aporte", dataIso, valor, origem.Id)).Id;
        });

        return $"Aporte da empresa de {valor.ToString("N2", Br)} em {DataDoDominio.ParaTela(dataIso)} no «{plano.Nome}»: o saldo do plano sobe; "
             + "não sai da sua conta, não é dedução nem receita.";
    }

    /// <summary>
    /// Os aportes da empresa já lançados, do mais recente para o mais antigo — o caminho para desfazer um
    /// aporte e lançá-lo outra vez com o valor certo.
    /// </summary>
    /// <remarks>
    /// A identidade é o <c>origem_import.layout</c> «previdencia:aporte-da-empresa».
    /// </remarks>
    public IReadOnlyList<AporteDaEmpresaFeito> AportesDaEmpresa()
    {
        try
        {
            return [.. _c.Query<(long EventoId, long AplicacaoId, string Plano, string Data, string Valor)>(
                @"SELECT e.id, e.aplicacao_id, a.nome, e.data, e.valor FROM evento_aplicacao e
                  JOIN aplicacao_financeira a ON a.id = e.aplicacao_id JOIN origem_import o ON o.id = e.origem_id
                  WHERE o.layout = @Layout ORDER BY e.data DESC, e.id DESC",
                new { Layout = "previdencia:aporte-da-empresa" })
                .Select(x => new AporteDaEmpresaFeito(x.EventoId, x.AplicacaoId, x.Plano, x.Data,
                    decimal.Parse(x.Valor, CultureInfo.InvariantCulture)))];
        }
        catch (SqliteException) { return []; }   // base legada, sem a migração: não há aporte nenhum ainda.
    }

    /// <summary>
    /// Desfaz um aporte da empresa: apaga o evento, e a origem só se nada mais a usa.
    /// </summary>
    public string DesfazerAporteDaEmpresa(long eventoId)
    {
        // Validates by the event's identity before anything else; an event outside this flow is
        // refused, so the First below will always find it.
        if (!AporteDaEmpresa.Eh(_c, eventoId))
            throw new InvalidOperationException("Este movimento não é um aporte da empresa: ele se corrige em Investimentos › Aplicações (renda fixa e fundos).");
        // This list is only read to build the message; it has to run before the delete, because
        // afterwards the event no longer appears in it.
        var aporte = AportesDaEmpresa().First(x => x.EventoId == eventoId);
        Atomico.Executar(_c, "desfazer_aporte_da_empresa", () =>
        {
            // The origin id is read before the delete, because afterwards the event row is gone
            // and the origin could no longer be found.
            long origemId = _c.ExecuteScalar<long>("SELECT origem_id FROM evento_aplicacao WHERE id=@eventoId", new { eventoId });
            _c.Execute("DELETE FROM evento_aplicacao WHERE id=@eventoId", new { eventoId });
            // Deletes the origin only when no other event still points to it. It runs after the
            // event's own delete, so the NOT EXISTS no longer sees the event being undone.
            _c.Execute("DELETE FROM origem_import WHERE id=@origem AND NOT EXISTS (SELECT 1 FROM evento_aplicacao WHERE origem_id=@origem)", new { origem = origemId });
            return 0;
        });
        return $"O aporte da empresa de {aporte.Valor.ToString("N2", Br)} em {DataDoDominio.ParaTela(aporte.Data)} saiu do «{aporte.Plano}».";
    }

    /// <summary>
    /// pt-BR culture for amounts on screen: 1234.5 is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}
