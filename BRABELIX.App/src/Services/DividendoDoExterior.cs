using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Liga o crédito de dividendo de uma conta do exterior a uma aplicação cadastrada em IRPF › Bens e
/// renda no exterior: cria o <see cref="EventoExterior"/> do rendimento, convertido pela PTAX de
/// venda, e o do imposto pago lá fora, convertido pela PTAX de compra. Lê as tabelas que já existem
/// e grava sobre a conexão de quem chama.
/// </summary>
public sealed partial class DividendoDoExterior
{
    /// <summary>O primeiro item da escolha de aplicação: abre o cadastro.</summary>
    public const string TextoCadastrarAAplicacao = "Cadastrar a aplicação…";

    /// <summary>Quantos dias, para mais e para menos, o imposto retido pode estar do crédito.</summary>
    public const int JanelaDaRetencao = 7;

    private readonly SqliteConnection _conn;
    private readonly EventoExteriorRepository _eventos;

    public DividendoDoExterior(SqliteConnection conn)
    {
        _conn = conn;
        _eventos = new EventoExteriorRepository(conn);
    }

    /// <summary>
    /// A conta é do exterior? O tipo é "exterior" ou a moeda é qualquer coisa que não o BRL: a
    /// moeda livre existe justamente para o país que ainda não tem sigla.
    /// </summary>
    public static bool EhContaDoExterior(SqliteConnection conn, long contaId)
    {
        try
        {
            var c = conn.QuerySingleOrDefault<(string? Tipo, string? Moeda)>(
                "SELECT tipo, moeda FROM conta WHERE id=@contaId", new { contaId });
            // A blank or null currency does not count as foreign; any non-empty code other than
            // BRL, in any case, does.
            return c.Tipo == "exterior" || c.Moeda is { Length: > 0 } && !string.Equals(c.Moeda, "BRL", StringComparison.OrdinalIgnoreCase);
        }
        catch (SqliteException)
        {
            // A base without the conta table or its columns reads as a domestic account rather
            // than failing the screen.
            return false;
        }
    }

    /// <summary>
    /// Existe a ligação ao exterior na base? São as colunas <c>rendimento_id</c> e
    /// <c>lancamento_id</c> de <c>evento_exterior</c>.
    /// </summary>
    public bool Disponivel
    {
        get
        {
            try
            {
                // Both columns must exist: with only one the link and the withholding lookup
                // cannot be stored or read.
                return _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM pragma_table_info('evento_exterior') WHERE name IN ('rendimento_id','lancamento_id')") == 2;
            }
            catch (SqliteException)
            {
                return false;
            }
        }
    }

    // ------------------------------------------------------------------
    //  O cadastro da aplicação, de dentro da tela
    // ------------------------------------------------------------------

    // PT-BR fixo: o rendimento bruto do aviso aparece no formato da tela, como o resto do app.
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A opção final da lista: abre o cadastro da aplicação.</summary>
    public static readonly AplicacaoOpcao CadastrarAAplicacao = new(-1, TextoCadastrarAAplicacao);

    /// <summary>
    /// A null currency falls back to USD, so options and PTAX lookups still have a currency to
    /// match against.
    /// </summary>
    private string MoedaDa(long contaId) =>
        _conn.ExecuteScalar<string>("SELECT moeda FROM conta WHERE id=@contaId", new { contaId }) ?? "USD";

    /// <summary>A lista que a Movimentação mostra: cadastradas em moeda igual à da conta, mais o corte para cadastrar.</summary>
    public IReadOnlyList<AplicacaoOpcao> Opcoes(long contaId)
    {
        var moeda = MoedaDa(contaId);
        var lista = new List<AplicacaoOpcao>();
        try
        {
            // Only applications in the account's own currency are offered, compared ignoring case;
            // the label adds the ticker only when one is set.
            lista.AddRange(new AplicacaoExteriorRepository(_conn).Listar()
                .Where(a => string.Equals(a.Moeda, moeda, StringComparison.OrdinalIgnoreCase))
                .Select(a => new AplicacaoOpcao(a.Id, string.IsNullOrWhiteSpace(a.Ticker) ? a.Nome : $"{a.Nome} ({a.Ticker})")));
        }
        catch (SqliteException)
        {
            // Base sem a tabela de aplicações: a lista fica só com o corte.
        }
        // The register entry always comes last, so even an empty or failed list has one option.
        lista.Add(CadastrarAAplicacao);
        return lista;
    }

    /// <summary>
    /// A aplicação representa aplicação financeira? Depende da condição do tipo no catálogo: os
    /// tipos sem condição sempre são; os demais só quando a condição informada vale. Código fora do
    /// catálogo não é.
    /// </summary>
    public static bool EhAplicacaoFinanceira(string grupoECodigo, bool? remunerada = null,
        bool? emprestimoDeDinheiro = null, bool? controlada = null, bool? representaAplicacaoFinanceira = null)
    {
        var tipo = TipoPeloCodigo(grupoECodigo);
        if (tipo is null)
        {
            return false;
        }
        // SoNaoControlada needs an explicit false: null (not informed) does not count, unlike the
        // other conditions, where null also means no.
        return tipo.Condicao switch
        {
            CondicaoDoTipo.Nenhuma => true,
            CondicaoDoTipo.SoRemunerada => remunerada ?? false,
            CondicaoDoTipo.SoEmprestimoDeDinheiro => emprestimoDeDinheiro ?? false,
            CondicaoDoTipo.SoNaoControlada => controlada == false,
            CondicaoDoTipo.SoSeRepresentaAplicacaoFinanceira => representaAplicacaoFinanceira ?? false,
            _ => false,
        };
    }

    /// <summary>O cadastro do grupo/código, ou <see langword="null"/> se o código não consta no catálogo.</summary>
    public static TipoDoExterior? TipoPeloCodigo(string grupoECodigo) =>
        TiposDoExterior.FirstOrDefault(t => t.GrupoECodigo == (grupoECodigo ?? "").Trim());

    /// <summary>A classe da aplicação pelo grupo: 03 é ação, 07 é fundo; os demais não têm.</summary>
    public static string? ClasseDoTipo(string grupoECodigo) =>
        grupoECodigo.StartsWith("03.", StringComparison.Ordinal) ? "acao"
        : grupoECodigo.StartsWith("07.", StringComparison.Ordinal) ? "fundo"
        : null;

    /// <summary>
    /// O país da conta, na lista curada. <see langword="null"/> quando a conta não tem país ou o
    /// código gravado não está na lista.
    /// </summary>
    public PaisOpcao? PaisDaConta(long contaId)
    {
        string? codigo;
        try
        {
            // An empty, null or padded code is trimmed and then simply fails to match the curated
            // list.
            codigo = _conn.ExecuteScalar<string?>("SELECT pais FROM conta WHERE id=@contaId", new { contaId });
        }
        catch (SqliteException)
        {
            return null;
        }
        return PaisesDoExterior.FirstOrDefault(p => p.Codigo == (codigo ?? "").Trim());
    }

    /// <summary>
    /// O país como mostrar no aviso: o rótulo da tabela da Receita. A conta pode ter o rótulo livre
    /// de antes (código que não é da tabela): mostra o que tem, sem inventar nome.
    /// </summary>
    public static string? PaisParaTela(string? gravado) =>
        string.IsNullOrWhiteSpace(gravado) ? null
        : Paises.Rotulo(gravado) ?? gravado.Trim();

    /// <summary>
    /// Cadastra a aplicação do texto digitado, com o tipo (catálogo) e o país da escolha, na moeda
    /// e na pessoa da conta, e devolve a opção recém-criada. A classe vem do grupo.
    /// </summary>
    /// <returns>
    /// Opção escolhida e aviso final; a opção é <see langword="null"/> quando nada foi gravado e o
    /// aviso diz o que falta (nome, tipo ou país). A aplicação que já existia na moeda da conta
    /// volta escolhida.
    /// </returns>
    public (AplicacaoOpcao? Criada, string? Recusa) Cadastrar(string? nome, long contaId,
        string grupoECodigo, string? pais)
    {
        // A name of only spaces is refused the same way as a missing one; nothing is written.
        var n = (nome ?? "").Trim();
        if (n.Length == 0)
        {
            return (null, "Digite o nome da aplicação (a empresa ou o ativo, ex.: Apple Inc. ou AAPL) para cadastrá-la. Nada foi gravado.");
        }
        var moeda = MoedaDa(contaId);
        var repo = new AplicacaoExteriorRepository(_conn);
        // Duplicate check runs before the type and country checks, so an existing name or ticker
        // in the account's currency is reselected even with no type chosen.
        var ja = repo.Listar().FirstOrDefault(a =>
            string.Equals(a.Moeda, moeda, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(a.Nome, n, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Ticker, n, StringComparison.OrdinalIgnoreCase)));
        if (ja is not null)
        {
            return (new AplicacaoOpcao(ja.Id, ja.Nome), $"«{ja.Nome}» já está cadastrada: ela ficou escolhida nesta linha.");
        }
        var tipo = TipoPeloCodigo(grupoECodigo);
        if (tipo is null)
        {
            return (null, "Escolha o tipo da aplicação (o grupo e o código de Bens e Direitos, ex.: Ações — Grupo 03 · Código 01). Nada foi gravado.");
        }
        // Brazil (105) is not in PaisesDoExterior, so choosing it is refused here like an unknown
        // code.
        var p = PaisesDoExterior.FirstOrDefault(x => x.Codigo == (pais ?? "").Trim());
        if (p is null)
        {
            return (null, "Escolha o país onde a aplicação está (a tabela da Receita, ex.: Estados Unidos (249)). Nada foi gravado.");
        }
        var pessoaId = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@contaId", new { contaId });
        // Insert and then set the group/code in a second statement; a failure between them leaves
        // the application without its group/code.
        var criada = repo.Inserir(AplicacaoExterior.Nova(n, moeda, ClasseDoTipo(tipo.GrupoECodigo), p.Codigo, pessoaId));
        repo.DefinirGrupoECodigo(criada.Id, tipo.GrupoECodigo);
        return (new AplicacaoOpcao(criada.Id, criada.Nome),
            $"«{criada.Nome}» cadastrada ({moeda} · {tipo.Descricao}, {tipo.GrupoECodigoFmt} · {p.Nome}, {p.Codigo}) e escolhida nesta linha.");
    }

    // ------------------------------------------------------------------
    //  O imposto "retido lá fora", de onde vem
    // ------------------------------------------------------------------

    /// <summary>Fragmento SQL: a conta é do Brasil (nem do tipo exterior nem com moeda que não o BRL).</summary>
    public static string SqlContaNoBrasil(string colConta) =>
        $"NOT EXISTS (SELECT 1 FROM conta cx_ext WHERE cx_ext.id = {colConta} AND (cx_ext.tipo = 'exterior' OR " +
        $"(COALESCE(TRIM(cx_ext.moeda),'') <> '' AND UPPER(TRIM(cx_ext.moeda)) <> 'BRL')))";

    /// <summary>Fragmento SQL: a conta é do exterior.</summary>
    public static string SqlContaDoExterior(string colConta) => "NOT " + SqlContaNoBrasil(colConta);

    /// <summary>A opção "não veio em outra linha": número zero, nenhuma linha da base.</summary>
    public static readonly RetencaoOpcao NenhumaLinha = new(0, "não veio em outra linha");

    /// <summary>
    /// As saídas desta conta com até <see cref="JanelaDaRetencao"/> dias de diferença do crédito,
    /// mais a opção "não veio em outra linha". Saída já ligada a outro evento do exterior não
    /// aparece: o imposto contaria duas vezes. Transferências, operações e a linha
    /// <paramref name="dividendoId"/> ficam de fora.
    /// </summary>
    public IReadOnlyList<RetencaoOpcao> CandidatasARetencao(long contaId, string dataIso, long? dividendoId)
    {
        var lista = new List<RetencaoOpcao> { NenhumaLinha };
        if (!DateOnly.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
        {
            return lista;
        }
        // The rendimento already linked to this credit, so its own withholding line stays
        // selectable when relinking.
        var meu = dividendoId is long d ? RendimentoDa(d)?.Id : null;
        try
        {
            // A debit linked to an imposto whose rendimento is this one (@meu) stays listed; one
            // linked to any other event, or to an event with no rendimento, is hidden so the tax
            // is not counted twice.
            var idx = _conn.Query<(long Id, string Data, string Valor, string? Descricao)>(@"
SELECT l.id, l.data, l.valor, l.descricao FROM lancamento l
WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate AND CAST(l.valor AS REAL) < 0
  AND l.transferencia_id IS NULL
  AND (@dividendoId IS NULL OR l.id <> @dividendoId)
  AND NOT EXISTS (SELECT 1 FROM evento_exterior e WHERE e.lancamento_id = l.id
        AND (e.rendimento_id IS NULL OR @meu IS NULL OR e.rendimento_id <> @meu))
  AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)
ORDER BY ABS(julianday(l.data) - julianday(@data)), l.id",
                new
                {
                    contaId,
                    de = data.AddDays(-JanelaDaRetencao).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ate = data.AddDays(JanelaDaRetencao).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    data = dataIso,
                    dividendoId,
                    meu,
                });
            foreach (var li in idx)
            {
                // Shows the debit as a positive amount in pt-BR format, e.g. "-12.50" becomes
                // 12,50.
                lista.Add(new RetencaoOpcao(li.Id,
                    $"{data_(li.Data)} · {(li.Descricao ?? "").Trim()} · {Math.Abs(decimal.Parse(li.Valor, CultureInfo.InvariantCulture)).ToString("N2", Br)}"));
            }
        }
        catch (SqliteException)
        {
            // Base sem a ligação ao exterior: a lista vai só com a opção "não veio em outra linha".
        }
        return lista;
    }

    /// <summary>
    /// Values stored as full ISO timestamps are cut to the date part; strings shorter than ten
    /// characters throw.
    /// </summary>
    private static string data_(string iso) => DataDoDominio.ParaTela(iso[..10]);

    private EventoExterior? RendimentoDa(long lancamentoId) =>
        _conn.QueryFirstOrDefault<EventoExterior>(
            "SELECT id AS Id, aplicacao_exterior_id AS AplicacaoExteriorId, tipo AS Tipo, data AS Data, valor_moeda AS ValorMoeda, cotacao_informada AS CotacaoInformada, valor_brl AS ValorBrl, imposto_reembolsavel AS ImpostoReembolsavel, origem_id AS OrigemId, criado_em AS CriadoEm, quantidade AS Quantidade FROM evento_exterior WHERE lancamento_id=@lancamentoId AND tipo='rendimento' AND origem_id IS NULL ORDER BY id LIMIT 1",
            new { lancamentoId });

    /// <summary>
    /// A ligação que o lançamento já tem, para a linha mostrar o que está ligado. Só conta o
    /// rendimento que nasceu desta linha (sem <c>origem_id</c>); a linha da retenção só vem quando
    /// é outra linha.
    /// </summary>
    public LigacaoAoExterior? DaLinha(long lancamentoId)
    {
        if (!Disponivel)
        {
            return null;
        }
        var r = RendimentoDa(lancamentoId);
        if (r is null)
        {
            return null;
        }
        // Only the first imposto_pago of this rendimento is read; none gives Imposto 0.
        var imposto = _conn.QueryFirstOrDefault<(string ValorMoeda, long? LancamentoId)?>(@"
SELECT valor_moeda, lancamento_id FROM evento_exterior WHERE rendimento_id=@id AND tipo='imposto_pago' ORDER BY id LIMIT 1",
            new { id = r.Id });
        // The withholding line is returned only when it differs from the credit itself, i.e. the
        // tax came from a separate debit.
        return new LigacaoAoExterior(r.AplicacaoExteriorId, r.Id,
            r.ValorMoeda, imposto is { } i ? decimal.Parse(i.ValorMoeda, CultureInfo.InvariantCulture) : 0m,
            imposto?.LancamentoId is long l && l != lancamentoId ? l : null);
    }

    /// <summary>
    /// Diz por que o crédito não pode ser ligado com esta aplicação, esta retenção e este valor, ou
    /// <see langword="null"/> quando pode — é a checagem do <see cref="Ligar"/>, reusada pela tela
    /// para recusar o salvar do formulário antes de gravar.
    /// </summary>
    public string? Recusa(long contaId, string dataIso, decimal valor, decimal? retido, long? linhaDaRetencaoId, long? dividendoId)
    {
        // A non-positive amount is not a dividend credit, so there is nothing to refuse here;
        // Ligar rejects it on its own.
        if (valor <= 0)
        {
            return null;
        }
        // Imposto retido negativo viraria um imposto pago lá fora negativo.
        if (retido.HasValue && retido.Value < 0)
        {
            return "O valor retido lá fora não pode ser negativo. Nada foi gravado.";
        }
        if (retido.HasValue && retido.Value > 0 && linhaDaRetencaoId is not null)
        {
            // O valor retido e a linha da retenção juntos contariam o imposto duas vezes.
            return "A retenção veio em outra linha: deixe o valor retido em branco (o imposto é o daquela linha; os dois juntos contariam duas vezes). Nada foi gravado.";
        }
        // O imposto se converte na data da linha da retenção, quando há uma; o dividendo, na do crédito.
        var moeda = MoedaDa(contaId);
        var data = dataIso;
        if (linhaDaRetencaoId is long rid)
        {
            var lr = _conn.QuerySingleOrDefault<(long ContaId, string Data, string Valor)?>(
                "SELECT conta_id, data, valor FROM lancamento WHERE id=@rid", new { rid });
            // The chosen line must be a debit of the same account; a missing row, another account
            // or a zero/positive value is refused.
            if (lr is null || lr.Value.ContaId != contaId || decimal.Parse(lr.Value.Valor, CultureInfo.InvariantCulture) >= 0)
            {
                return "A linha da retenção tem de ser uma saída desta mesma conta. Escolha outra na lista. Nada foi gravado.";
            }
            data = lr.Value.Data[..10];
        }
        var cotacoes = new CotacaoLocalRepository(_conn);
        // The dividend always uses the credit date, even when the tax uses the withholding line's
        // date.
        var ptax = cotacoes.Oficial(moeda, dataIso);
        if (ptax is null || !ProvedorCanonico.AceitaNoFiscal(ptax, "Bacen"))
        {
            return $"Sem a PTAX de venda de {moeda} do Banco Central em {DataDoDominio.ParaTela(dataIso)}: o dividendo do exterior se converte por ela. " +
                   "Busque a PTAX em IRPF › Bens e renda no exterior (Buscar PTAX) e grave de novo. Nada foi gravado.";
        }
        // Purchase PTAX is only required when there is tax: a typed positive amount or a
        // withholding line.
        var querRetencao = retido is > 0 || linhaDaRetencaoId is not null;
        var ptaxCompra = querRetencao ? cotacoes.Oficial(ChaveDeCotacao.PtaxCompra(moeda), data) : null;
        if (querRetencao && (ptaxCompra is null || !ProvedorCanonico.AceitaNoFiscal(ptaxCompra, "Bacen")))
        {
            return $"Sem a PTAX de compra de {moeda} em {DataDoDominio.ParaTela(data)}: o imposto pago lá fora se converte pela cotação de compra do dia do pagamento. " +
                   "Busque a PTAX em IRPF › Bens e renda no exterior (Buscar PTAX) e grave de novo. Nada foi gravado.";
        }
        return null;
    }

    /// <summary>
    /// Liga o crédito já lançado numa aplicação cadastrada: cria o <see cref="EventoExterior"/> do
    /// rendimento convertido pela PTAX de venda e o do imposto retido pela PTAX de compra. Chamado
    /// pela tela no salvar da aba Movimentação, sobre a conexão dela; devolve o aviso final.
    /// </summary>
    public string Ligar(long lancamentoId, long aplicacaoId, decimal? retido, long? linhaDaRetencaoId)
    {
        var li = new LancamentoRepository(_conn).Obter(lancamentoId)
                  ?? throw new InvalidOperationException($"O lançamento {lancamentoId} não está mais na base.");
        if (li.Valor <= 0)
        {
            throw new InvalidOperationException("O dividendo é um recebimento: o lançamento tem de ser uma entrada (valor maior que zero).");
        }
        if (!Disponivel)
        {
            throw new InvalidOperationException("A base ainda não liga o dividendo do exterior: feche e abra o BRABELIX para a atualização da base.");
        }
        var ap = new AplicacaoExteriorRepository(_conn).Listar().FirstOrDefault(a => a.Id == aplicacaoId)
                  ?? throw new InvalidOperationException("A aplicação escolhida não está mais na base: escolha outra na lista.");
        // Dates are compared and looked up as yyyy-MM-dd; the stored value may carry a time part.
        var data = li.Data[..10];
        if (Recusa(li.ContaId, data, li.Valor, retido, linhaDaRetencaoId, lancamentoId) is { } recusa)
        {
            throw new InvalidOperationException(recusa);
        }

        // Revincular: remove o que foi derivado antes desta linha.
        RemoverDaLinha(lancamentoId);

        var ptax = new CotacaoLocalRepository(_conn).Oficial(ap.Moeda, data);
        var impData = data;
        long? impOrigem = lancamentoId;
        decimal impValor;
        string? origemTrecho = null;
        if (linhaDaRetencaoId is long rid)
        {
            // Recusa has already confirmed this line exists and is a debit of the account, so the
            // null-forgiving read holds.
            var lr = new LancamentoRepository(_conn).Obter(rid)!;
            impValor = Math.Abs(lr.Valor);
            impData = lr.Data[..10];
            impOrigem = rid;
            origemTrecho = ", o da linha da retenção, ligado a este dividendo sem contar duas vezes";
        }
        else
        {
            impValor = retido ?? 0m;
        }
        // Com a retenção em outra linha o crédito é o bruto; com o retido digitado, bruto = crédito + retido.
        var rendimentoBruto = linhaDaRetencaoId is long ? li.Valor : li.Valor + impValor;
        // Recusa guaranteed the PTAX exists. E.g. 100.00 × 5.1234 = 512.34 BRL, half away from
        // zero to two decimals.
        var rendValorBrl = Math.Round(rendimentoBruto * ptax!.Valor, 2, MidpointRounding.AwayFromZero);

        var rendimento = _eventos.Inserir(EventoExterior.Novo(ap.Id, "rendimento", data,
            rendimentoBruto, ptax.Valor, rendValorBrl, null, null, null));
        // lancamento_id is set with a separate UPDATE; RendimentoDa and RemoverDaLinha find the
        // rendimento only through it.
        _conn.Execute("UPDATE evento_exterior SET lancamento_id=@l WHERE id=@id", new { l = lancamentoId, id = rendimento.Id });

        var aviso = $" Dividendo de «{ap.Nome}» em IRPF › Bens e renda no exterior: rendimento bruto {rendimentoBruto.ToString("N2", Br)} {ap.Moeda} " +
                    $"(PTAX de venda {ptax.Valor.ToString("N4", Br)} → {rendValorBrl.ToString("N2", Br)} BRL)";

        if (impValor > 0)
        {
            var ptaxCompra = new CotacaoLocalRepository(_conn).Oficial(ChaveDeCotacao.PtaxCompra(ap.Moeda), impData);
            // E.g. 15.00 × 5.1200 = 76.80 BRL at the purchase rate of the tax date.
            var impostoBrl = Math.Round(impValor * ptaxCompra!.Valor, 2, MidpointRounding.AwayFromZero);
            var imposto = _eventos.Inserir(EventoExterior.Novo(ap.Id, "imposto_pago", impData, impValor,
                ptaxCompra.Valor, impostoBrl, false, null, null));
            // The tax points to its source line (the credit or the withholding line) and to the
            // rendimento, which lets RemoverDaLinha delete it and keeps the debit out of other
            // candidate lists.
            _conn.Execute("UPDATE evento_exterior SET lancamento_id=@l, rendimento_id=@r WHERE id=@id",
                new { l = impOrigem!.Value, r = rendimento.Id, id = imposto.Id });

            aviso += $" e imposto pago lá fora {impValor.ToString("N2", Br)} {ap.Moeda} (PTAX de compra {ptaxCompra.Valor.ToString("N4", Br)})" +
                     origemTrecho;
        }
        else
        {
            aviso += ", sem imposto retido informado";
        }
        return aviso + ". Entram na apuração do ano.";
    }

    /// <summary>Desmarca o dividendo desta linha: tira o que tinha saído dela e devolve o aviso final.</summary>
    public string Desligar(long lancamentoId)
    {
        // Returns an empty notice when nothing is linked, so the caller can append it
        // unconditionally.
        if (!Disponivel || RendimentoDa(lancamentoId) is null)
        {
            return "";
        }
        var nome = _conn.ExecuteScalar<string>(@"
SELECT a.nome FROM evento_exterior e JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id
WHERE e.lancamento_id=@lancamentoId AND e.tipo='rendimento' AND e.origem_id IS NULL LIMIT 1", new { lancamentoId }) ?? "a aplicação";
        RemoverDaLinha(lancamentoId);
        return $" O rendimento e o imposto deste dividendo saíram de «{nome}» " +
               "em IRPF › Bens e renda no exterior.";
    }

    /// <summary>
    /// Tira desta linha o que <see cref="Ligar"/> derivou dela: os eventos que apontam para o
    /// rendimento, o próprio rendimento e o imposto desta linha ligado a um rendimento.
    /// </summary>
    private void RemoverDaLinha(long lancamentoId)
    {
        foreach (var id in _conn.Query<long>("SELECT id FROM evento_exterior WHERE lancamento_id=@lancamentoId AND tipo='rendimento' AND origem_id IS NULL", new { lancamentoId }).ToList())
        {
            // Children are removed first, including an imposto that lives on a separate
            // withholding line, so no tax is left pointing at a deleted rendimento.
            _conn.Execute("DELETE FROM evento_exterior WHERE rendimento_id=@r", new { r = id });
        }

        _conn.Execute("DELETE FROM evento_exterior WHERE lancamento_id=@lancamentoId AND tipo='rendimento' AND origem_id IS NULL", new { lancamentoId });
        // Catches a tax on this line still tied to a rendimento from another credit, so reusing
        // the line does not keep a stale tax.
        _conn.Execute("DELETE FROM evento_exterior WHERE lancamento_id=@lancamentoId AND tipo='imposto_pago' AND origem_id IS NULL AND rendimento_id IS NOT NULL", new { lancamentoId });
    }
}
