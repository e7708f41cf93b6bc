/*
 * Turns a .DEC file into an editable preview and then writes the checked items into the SQLite
 * base. Analisar reads the file, gives each asset and debt an ItemDec with a destination from its
 * group and code, and keys the preview by the SHA-256 of the raw bytes. The screen fills in the
 * text fields on each ItemDec. Confirmar inserts one origem_import row of type dirpf and stamps
 * each written row with its id. JaImportadoEm, LinhasSemOCodigo and CompletarOCodigo later find
 * those rows again through the file hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Dec;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Para onde um item da declaração vai na base, pelo grupo e código da ficha Bens e Direitos.</summary>
public enum DestinoDoItemDec
{
    /// <summary>
    /// DestinoDe picks these values, and Confirmar handles each one in its own switch case;
    /// Exterior and PorCodigo share the BemPorCodigo path.
    /// </summary>
    ForaDaImportacao, RendaVariavel, Fundo, Cripto, Exterior, ContaExterior, Divida,
    EmprestimoConcedido, Conta, Aplicacao, Previdencia, Bem, PorCodigo,
}

/// <summary>
/// Um item da declaração na prévia da importação: o que o arquivo diz e o que a pessoa completa na
/// tela (a quantidade, o valor em moeda, as parcelas, a empresa) antes de marcar «Incluir».
/// </summary>
public sealed class ItemDec
{
    /// <summary>
    /// The file fields are fixed at construction; everything the screen edits is a settable
    /// property.
    /// </summary>
    public ItemDec(string grupoECodigo, string rotulo, string discriminacao, string dono, decimal valor,
        string situacao, DestinoDoItemDec destino, DecBem? bem = null, DecDivida? divida = null)
    {
        GrupoECodigo = grupoECodigo; Rotulo = rotulo; Discriminacao = discriminacao; Dono = dono;
        Valor = valor; Situacao = situacao; Destino = destino; Bem = bem; Divida = divida;
        // Items with these destinations start unchecked. Conta, Aplicacao, Previdencia, Bem,
        // EmprestimoConcedido and PorCodigo start checked.
        Incluir = destino is not (DestinoDoItemDec.ForaDaImportacao or DestinoDoItemDec.RendaVariavel
            or DestinoDoItemDec.Fundo or DestinoDoItemDec.Cripto or DestinoDoItemDec.Exterior
            or DestinoDoItemDec.ContaExterior or DestinoDoItemDec.Divida);
    }

    public string GrupoECodigo { get; }
    public string Rotulo { get; }
    public string Discriminacao { get; }
    /// <summary>O nome de quem é o item: o declarante ou o dependente.</summary>
    public string Dono { get; }
    /// <summary>O CPF do dependente dono do item; nulo quando é do declarante.</summary>
    public string? CpfDoDono { get; init; }
    public decimal Valor { get; }
    /// <summary>
    /// Settable because DeForaPorMotivo writes the generic reason into blank ones.
    /// </summary>
    public string Situacao { get; set; }
    public string? Aviso { get; init; }
    public bool Incluir { get; set; }
    public DestinoDoItemDec Destino { get; }
    public DecBem? Bem { get; }
    public DecDivida? Divida { get; }
    public bool Controlada { get; set; }
    /// <summary>
    /// This and the other string inputs are parsed by Numero with pt-BR rules, so "1.234,56" works
    /// and blanks or non-positive values count as missing.
    /// </summary>
    public string? ValorMoeda { get; set; }
    /// <summary>
    /// The currency code given to the account created for a ContaExterior item.
    /// </summary>
    public string MoedaDaConta { get; set; } = "USD";
    public string? InicioDosRecebimentos { get; set; }
    public string? ParcelasContratadas { get; set; }
    public string? ParcelasFaltantes { get; set; }
    public string? Quantidade { get; set; }
    public string? ValorDaParcela { get; set; }
    public string? Principal { get; set; }
    public string? NomeDaEmpresa { get; set; }
    public bool EmprestimoDeDinheiro { get; set; } = true;
    public bool CriarEmpresa { get; set; }
    public string? CustodiaB3 { get; init; }
    /// <summary>
    /// Only a 03.02 participation offers company creation, and Confirmar reads CriarEmpresa and
    /// NomeDaEmpresa only when this is true.
    /// </summary>
    public bool PerguntaEmpresa => GrupoECodigo == "03.02" && Destino == DestinoDoItemDec.Bem;
    public bool PerguntaControlada => Destino == DestinoDoItemDec.Exterior && GrupoECodigo.StartsWith("03.", StringComparison.Ordinal);
    public bool PerguntaEmprestimoDeDinheiro => Destino == DestinoDoItemDec.EmprestimoConcedido && GrupoECodigo == "05.01";
}

/// <summary>
/// A importação da declaração do IRPF (.DEC): a leitura vira uma prévia item a item, com o destino de
/// cada um; a confirmação grava, com a data de 31/12 do ano declarado, as pessoas, as contas com o
/// saldo, as aplicações, a renda variável, os criptoativos, os bens e os demais itens por código — tudo
/// ligado à origem da importação (tipo <c>dirpf</c>), de onde a conferência da implantação e o Espelho
/// os leem.
/// </summary>
public sealed class ImportDecService
{
    /// <summary>
    /// Br parses screen numbers and formats amounts in messages; Inv writes ValorAnterior as text
    /// in the base.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Every custody account created by Confirmar ends with this suffix, which is how
    /// EhCustodiaDaDeclaracao recognises it.
    /// </summary>
    private const string SufixoDaCustodia = " (custódia da declaração)";
    /// <summary>
    /// A whole word of four capital letters followed by one or two digits, for example "PETR4" in
    /// "100 ACOES PETR4"; it is matched against the upper-cased description.
    /// </summary>
    private static readonly Regex Ticker = new(@"\b([A-Z]{4}\d{1,2})\b", RegexOptions.Compiled);

    private readonly SqliteConnection _conn;

    public ImportDecService(SqliteConnection conn) => _conn = conn;

    /// <summary>O título de um empréstimo concedido a alguém.</summary>
    public static string EmprestimoConcedidoA(string devedor) => "Empréstimo concedido a " + devedor.Trim();

    /// <summary>A conta de custódia que a importação da declaração abre para as posições de bolsa.</summary>
    public static bool EhCustodiaDaDeclaracao(string nome) => nome.EndsWith(SufixoDaCustodia, StringComparison.Ordinal);

    /// <summary>O item fica fora da importação: não tem destino na base.</summary>
    public static bool FicaDeFora(ItemDec item) => item.Destino == DestinoDoItemDec.ForaDaImportacao;

    /// <summary>
    /// Os itens que ficam de fora, agrupados pelo motivo dito na linha; o item sem motivo recebe o
    /// geral («sem destino na base: complete à mão»).
    /// </summary>
    public static IReadOnlyDictionary<string, int> DeForaPorMotivo(IEnumerable<ItemDec> itens)
    {
        var lista = itens.ToList();
        // The list is materialised first so the blank Situacao values are overwritten on the
        // caller's own items before grouping. For example, two items with a blank reason and one
        // with "informe a quantidade em 31/12" give {generic: 2, "informe…": 1}.
        foreach (var i in lista.Where(i => string.IsNullOrWhiteSpace(i.Situacao)))
            i.Situacao = "sem destino na base: complete à mão";
        // Every item passed in is grouped; the caller chooses which items to pass.
        return lista.GroupBy(i => i.Situacao).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Lower-case hex of SHA-256 over the raw file bytes; this is the arquivo_hash that links a
    /// preview to its imports.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Quando esta declaração (pelo hash do arquivo) já foi importada nesta base; nulo quando não foi.</summary>
    public string? JaImportadoEm(string hash) =>
        _conn.ExecuteScalar<string?>("SELECT MIN(importado_em) FROM origem_import WHERE tipo='dirpf' AND arquivo_hash=@hash", new { hash });

    /// <summary>
    /// One id per earlier import of this same file, so there may be several.
    /// </summary>
    private static IReadOnlyList<long> Origens(SqliteConnection conn, string hash) =>
        conn.Query<long>("SELECT id FROM origem_import WHERE tipo='dirpf' AND arquivo_hash=@hash", new { hash }).ToList();

    /// <summary>As linhas que esta importação abriu (contas, aplicações e bens) e ainda não guardam o código declarado.</summary>
    public static int LinhasSemOCodigo(SqliteConnection conn, string hash)
    {
        var origens = Origens(conn, hash);
        // No earlier import means no lines, so no query is run.
        if (origens.Count == 0) return 0;
        try
        {
            // Adds the rows still missing grupo_codigo in aplicacao_financeira and in bem across
            // all origins of this hash; any SqliteException yields 0 instead of propagating.
            return (int)conn.ExecuteScalar<long>(
                "SELECT (SELECT count(*) FROM aplicacao_financeira WHERE origem_id IN @o AND grupo_codigo IS NULL) "
                + "+ (SELECT count(*) FROM bem WHERE origem_id IN @o AND grupo_codigo IS NULL)", new { o = origens });
        }
        catch (SqliteException) { return 0; }
    }

    /// <summary>
    /// Completa o código declarado nas linhas que uma importação antiga abriu sem ele: cada linha pega
    /// o código do único item da declaração com o mesmo valor. Devolve as atualizadas e as que não casaram.
    /// </summary>
    public (int Atualizadas, int SemPar) CompletarOCodigo(PreviaDec previa)
    {
        // Every earlier import of the file is searched, not only the latest one.
        var origens = Origens(_conn, previa.Hash);
        int atualizadas = 0, semPar = 0;
        foreach (var tabela in new[] { "aplicacao_financeira", "bem" })
        {
            // A bem row has no single value column here, so its value is the sum of its components
            // (the acquisition cost that Confirmar writes). Applications use valor_aplicado. Both
            // are cast to REAL for the numeric comparison.
            var coluna = tabela == "bem" ? "(SELECT COALESCE(SUM(CAST(c.valor AS REAL)),0) FROM bem_componente c WHERE c.bem_id = t.id)" : "CAST(t.valor_aplicado AS REAL)";
            foreach (var (id, valor) in _conn.Query<(long Id, double Valor)>(
                         $"SELECT t.id, {coluna} FROM {tabela} t WHERE t.origem_id IN @o AND t.grupo_codigo IS NULL", new { o = origens }))
            {
                // Matches within one cent against every preview item, debts included. A row of
                // 1500.00 pairs only if exactly one item declares about 1500.00; two such items,
                // or none, count as semPar.
                var pares = previa.Itens.Where(i => Math.Abs(i.Valor - (decimal)valor) < 0.01m).ToList();
                if (pares.Count != 1) { semPar++; continue; }
                // The table name comes only from the fixed two-name array; Execute returns the
                // affected count, normally 1.
                atualizadas += _conn.Execute($"UPDATE {tabela} SET grupo_codigo=@g WHERE id=@id", new { g = pares[0].GrupoECodigo, id });
            }
        }
        return (atualizadas, semPar);
    }

    // ---------------- a leitura ----------------

    /// <summary>Lê o arquivo e monta a prévia: um item por bem e por dívida, com o destino de cada um.</summary>
    public PreviaDec Analisar(byte[] conteudo, string arquivoNome)
    {
        var dec = LeitorDec.Ler(conteudo);
        // With no declarant record the owner text falls back to "declarante".
        var titular = dec.Declarante?.Nome ?? "declarante";
        var itens = new List<ItemDec>();
        foreach (var b in dec.Bens)
        {
            // For example, group "04" and code "02" become "04.02", the key used by DestinoDe and
            // by the Pergunta* properties.
            var gc = $"{b.Grupo}.{b.Codigo}";
            // CPFs are compared as digits only, so punctuation differences still match; an
            // unmatched dependent CPF shows as "dependente".
            var dono = b.DoDependente
                ? dec.Dependentes.FirstOrDefault(d => Digitos(d.Cpf) == Digitos(b.CpfDoDependente))?.Nome ?? "dependente"
                : titular;
            var (destino, rotulo, situacao) = DestinoDe(b, gc);
            itens.Add(new ItemDec(gc, rotulo, b.Discriminacao.Trim(), dono, b.ValorAtual, situacao, destino, bem: b)
            {
                CpfDoDono = b.DoDependente ? Digitos(b.CpfDoDependente) : null,
                Aviso = b.ValorAtual == 0m ? "valor zero em 31/12: o item entra só se você marcar" : null,
                CustodiaB3 = destino == DestinoDoItemDec.RendaVariavel && b.CpfCnpj is { Length: > 0 } doc ? "custodiante " + doc : null,
            });
        }
        // Debts get the key "dívida " plus their type code, so they never collide with asset
        // codes; they are always Divida and start unchecked.
        foreach (var d in dec.Dividas)
            itens.Add(new ItemDec("dívida " + d.CodigoTipoDivida, "dívida ou ônus", d.Discriminacao.Trim(), titular, d.ValorAtual,
                "complete as parcelas para cadastrar o contrato", DestinoDoItemDec.Divida, divida: d));
        return new PreviaDec(dec, arquivoNome, Hash(conteudo), itens);
    }

    /// <summary>
    /// Keeps only ASCII digits, and null becomes the empty string; "123.456.789-01" becomes
    /// "12345678901".
    /// </summary>
    private static string Digitos(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    private static (DestinoDoItemDec, string, string) DestinoDe(DecBem b, string gc)
    {
        // Being abroad is checked before any code, so a foreign item never reaches the domestic
        // table below; group 06 abroad is an account, anything else abroad is Exterior.
        if (b.NoExterior)
            return b.Grupo == "06"
                ? (DestinoDoItemDec.ContaExterior, "conta no exterior", "informe o saldo na moeda da conta")
                : (DestinoDoItemDec.Exterior, "bem no exterior", "informe a quantidade e o custo em dólar (ou marque «controlada»)");
        // Exact codes are tried before the group fallbacks, so "03.02", "07.03" and "99.06" win
        // over groups 03, 07 and 99. For example, "07.02" falls to Fundo and "99.01" falls to
        // PorCodigo.
        return gc switch
        {
            "03.01" or "04.04" or "07.03" or "07.06" or "07.08" => (DestinoDoItemDec.RendaVariavel, "renda variável", "informe a quantidade em 31/12"),
            "03.02" => (DestinoDoItemDec.Bem, "participação em empresa", "entra como bem (quotas)"),
            "04.01" => (DestinoDoItemDec.Conta, "conta poupança", "o saldo em 31/12 entra como saldo inicial"),
            "04.02" or "04.03" or "04.05" or "04.99" => (DestinoDoItemDec.Aplicacao, "aplicação", "entra pelo valor declarado"),
            "05.01" or "05.02" or "05.99" => (DestinoDoItemDec.EmprestimoConcedido, "crédito a receber", "entra pelo saldo em 31/12"),
            "06.01" or "06.02" or "06.99" => (DestinoDoItemDec.Conta, "conta", "o saldo em 31/12 entra como saldo inicial"),
            "06.10" => (DestinoDoItemDec.Conta, "dinheiro em espécie", "o saldo em 31/12 entra como saldo inicial"),
            "06.11" => (DestinoDoItemDec.ContaExterior, "dinheiro em moeda estrangeira", "informe o saldo na moeda"),
            "99.06" => (DestinoDoItemDec.Previdencia, "previdência (VGBL)", "entra pelo saldo; confira o regime em Previdência"),
            _ when b.Grupo is "01" or "02" => (DestinoDoItemDec.Bem, b.Grupo == "01" ? "imóvel" : "bem móvel", "entra com o custo declarado"),
            _ when b.Grupo == "07" => (DestinoDoItemDec.Fundo, "fundo", "informe a quantidade de cotas em 31/12"),
            _ when b.Grupo == "08" => (DestinoDoItemDec.Cripto, "criptoativo", "informe a quantidade em 31/12"),
            _ when b.Grupo is "03" or "99" => (DestinoDoItemDec.PorCodigo, "bem ou direito por código", "entra pelo código, com a situação em 31/12"),
            _ => (DestinoDoItemDec.ForaDaImportacao, "item sem destino", "o grupo e código não têm destino na base: lance à mão"),
        };
    }

    // ---------------- a gravação ----------------

    private static decimal? Numero(string? texto) =>
        decimal.TryParse(texto, NumberStyles.Number, Br, out var v) && v > 0 ? v : null;

    /// <summary>Grava o que a prévia marcou para entrar; devolve quanto entrou de cada tipo.</summary>
    public ResultadoDec Confirmar(PreviaDec previa)
    {
        var dec = previa.Declaracao;
        var ano = dec.Cabecalho.AnoCalendario;
        // For example, calendar year 2023 gives "2023-12-31", the date for balances, purchases and
        // situations.
        var corte = $"{ano:D4}-12-31";
        int pessoas = 0, contas = 0, aplicacoes = 0, rv = 0, bens = 0, previdencias = 0, fora = 0, criptos = 0,
            exteriores = 0, contasExterior = 0, emprestimos = 0, outrosCreditos = 0, porCodigo = 0, empresas = 0, dividas = 0;
        // Kept apart from fora because it also feeds the closing sentence about debts.
        var dividasSemParcelas = 0;

        // Every write happens inside this Atomico.Executar call named importacao_dec; the lambda
        // updates the counters declared above, and they are read after it returns.
        Atomico.Executar(_conn, "importacao_dec", () =>
        {
            // The origin is inserted first because every row below needs its id.
            var origem = new OrigemImportRepository(_conn).Inserir(OrigemImport.Nova("dirpf", previa.ArquivoNome, previa.Hash, $"dec:{dec.Cabecalho.Exercicio}"));
            var pessoaRepo = new PessoaRepository(_conn);
            // Only an 11-digit CPF is looked up, against stored CPFs with dots and dashes removed.
            // Any other length gives null, so a new person is inserted.
            long? PorCpf(string? cpf) => Digitos(cpf) is { Length: 11 } d
                ? _conn.ExecuteScalar<long?>("SELECT id FROM pessoa WHERE replace(replace(cpf,'.',''),'-','')=@d", new { d }) : null;
            long? titular = null;
            // An existing person with the declarant's CPF is reused; pessoas counts only people
            // created here.
            if (dec.Declarante is { } declarante)
            {
                titular = PorCpf(declarante.Cpf);
                if (titular is null)
                {
                    titular = pessoaRepo.Inserir(Pessoa.Nova(declarante.Nome, Digitos(declarante.Cpf), declarante.NascimentoIso), "titular").Id;
                    pessoas++;
                }
            }
            var donos = new Dictionary<string, long>();
            // Dependents with no name are skipped entirely.
            foreach (var d in dec.Dependentes.Where(d => !string.IsNullOrWhiteSpace(d.Nome)))
            {
                var id = PorCpf(d.Cpf);
                if (id is null) { id = pessoaRepo.Inserir(Pessoa.Nova(d.Nome!, Digitos(d.Cpf), d.NascimentoIso), "dependente_outro", dependenteIrpf: true).Id; pessoas++; }
                // A dependent with no CPF digits is never mapped, so DonoDe gives their items to
                // the declarant.
                if (Digitos(d.Cpf) is { Length: > 0 } cpf) donos[cpf] = id.Value;
            }
            // Falls back to the declarant's id, which is null when the file has no declarant.
            long? DonoDe(ItemDec i) => i.CpfDoDono is { } c && donos.TryGetValue(c, out var p) ? p : titular;

            // The id of the opening-balance category, or null when no category has that code.
            var saldoInicial = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = ConciliacaoDoOpenFinance.CodigoSaldoInicial });
            var contaRepo = new ContaRepository(_conn);
            var custodias = new Dictionary<(long?, string), long>();
            // Opens at most one custody account per (owner, bank) pair within this call. A blank
            // bank gives "Bolsa (custódia da declaração)", and a bank X gives "Bolsa X (custódia
            // da declaração)".
            long Custodia(long? dono, string? banco)
            {
                var chave = (dono, banco ?? "");
                if (custodias.TryGetValue(chave, out var id)) return id;
                var nome = (string.IsNullOrWhiteSpace(banco) ? "Bolsa" : "Bolsa " + banco) + SufixoDaCustodia;
                return custodias[chave] = contaRepo.Inserir(Conta.Nova(nome, "investimento"), dono).Id;
            }

            foreach (var i in previa.Itens)
            {
                // Unchecked items and items with no destination are both counted in fora.
                if (!i.Incluir || FicaDeFora(i)) { fora++; continue; }
                var dono = DonoDe(i);
                var b = i.Bem;
                switch (i.Destino)
                {
                    case DestinoDoItemDec.Conta:
                    {
                        // 04.01 is a savings account, 06.10 is cash, and every other Conta code is
                        // a checking account.
                        var tipo = i.GrupoECodigo == "04.01" ? "poupanca" : i.GrupoECodigo == "06.10" ? "dinheiro" : "corrente";
                        var conta = contaRepo.Inserir(Conta.Nova(Nome(i), tipo, "BRL", b?.Banco), dono);
                        // The declared code, year and prior-year value are set by a separate
                        // UPDATE after the insert.
                        _conn.Execute("UPDATE conta SET grupo_codigo=@g, ano_declarado=@ano, anterior_declarado=@ant WHERE id=@id",
                            new { g = i.GrupoECodigo, ano, ant = b?.ValorAnterior.ToString(Inv), id = conta.Id });
                        // A zero balance still creates the account, but without an opening-balance
                        // entry.
                        if (i.Valor != 0m)
                            new LancamentoRepository(_conn).Inserir(Lancamento.Novo(conta.Id, corte, i.Valor, saldoInicial,
                                ConciliacaoDoOpenFinance.DescricaoSaldoInicial + $" (declaração de {ano})", origem.Id));
                        contas++;
                        break;
                    }
                    case DestinoDoItemDec.ContaExterior:
                    {
                        // With no positive balance typed in the account's currency, no account is
                        // created and the item counts in fora.
                        if (Numero(i.ValorMoeda) is not { } saldo) { fora++; break; }
                        var conta = contaRepo.Inserir(Conta.Nova(Nome(i), i.GrupoECodigo == "06.11" ? "dinheiro" : "exterior", i.MoedaDaConta), dono);
                        // The entry holds the foreign-currency amount; the declared value in reais
                        // goes only into the description.
                        new LancamentoRepository(_conn).Inserir(Lancamento.Novo(conta.Id, corte, saldo, saldoInicial,
                            ConciliacaoDoOpenFinance.DescricaoSaldoInicial + $" (declaração de {ano}: {i.Valor.ToString("N2", Br)} reais)", origem.Id));
                        contasExterior++;
                        break;
                    }
                    // Aplicacao always lands here; a Fundo lands here only when no positive
                    // quantity was typed, and then enters by declared value as an open fund. This
                    // guarded case must stay before the plain Fundo case.
                    case DestinoDoItemDec.Aplicacao or DestinoDoItemDec.Fundo when i.Destino == DestinoDoItemDec.Aplicacao || Numero(i.Quantidade) is null:
                    {
                        var fundo = i.Destino == DestinoDoItemDec.Fundo;
                        var ap = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
                            fundo ? "fundo" : "rf", fundo ? "fundo_aberto" : "outro", Nome(i), i.Valor, corte, origemId: origem.Id));
                        _conn.Execute("UPDATE aplicacao_financeira SET grupo_codigo=@g, ano_declarado=@ano, anterior_declarado=@ant, cnpj=@cnpj WHERE id=@id",
                            new { g = i.GrupoECodigo, ano, ant = b?.ValorAnterior.ToString(Inv), cnpj = b?.CpfCnpj, id = ap.Id });
                        aplicacoes++;
                        break;
                    }
                    // A fund that has a quantity is recorded as a bolsa purchase, like renda
                    // variável.
                    case DestinoDoItemDec.Fundo:
                        goto case DestinoDoItemDec.RendaVariavel;
                    case DestinoDoItemDec.RendaVariavel:
                    {
                        var quantidade = Numero(i.Quantidade);
                        var ticker = Ticker.Match(i.Discriminacao.ToUpperInvariant()) is { Success: true } m ? m.Groups[1].Value : null;
                        // Without a positive quantity, or without a ticker-shaped word in the
                        // description, nothing is written and the item counts in fora.
                        if (quantidade is null || ticker is null) { fora++; break; }
                        // 04.04 is bdr, 07.03 is fii, 07.06 and 07.08 are etf, and any other code
                        // is acao.
                        var classe = i.GrupoECodigo switch { "04.04" => "bdr", "07.03" => "fii", "07.06" or "07.08" => "etf", _ => "acao" };
                        var ativos = new AtivoRepository(_conn);
                        // An existing asset with the ticker is reused as it is; the class applies
                        // only when the asset is created here.
                        var ativo = ativos.PorTicker(ticker) ?? ativos.Inserir(Ativo.Novo(ticker, classe));
                        // A single purchase dated 31/12 with zero fees, where unit price is value
                        // divided by quantity rounded to 8 places. For example, 1000 over 300
                        // gives 3.33333333.
                        new OperacaoRepository(_conn).Inserir(Operacao.Nova(ativo.Id, "compra", corte, quantidade.Value,
                            Math.Round(i.Valor / quantidade.Value, 8), 0m, Custodia(dono, b?.Banco), origem.Id));
                        rv++;
                        break;
                    }
                    case DestinoDoItemDec.Cripto:
                    {
                        if (Numero(i.Quantidade) is not { } quantidade) { fora++; break; }
                        // 08.01 is always BTC; other codes take the first upper-cased word of 2 to
                        // 6 letters in the description, such as "ETH".
                        var simbolo = i.GrupoECodigo == "08.01" ? "BTC"
                            : Regex.Match(i.Discriminacao.ToUpperInvariant(), @"\b([A-Z]{2,6})\b") is { Success: true } m ? m.Groups[1].Value : null;
                        if (simbolo is null) { fora++; break; }
                        var repo = new CriptoAtivoRepository(_conn);
                        // Looks for an existing crypto asset by exact symbol before inserting a
                        // new one.
                        var ativo = repo.Listar().FirstOrDefault(a => a.Simbolo == simbolo) ?? repo.Inserir(CriptoAtivo.Novo(simbolo));
                        new CriptoOperacaoRepository(_conn).Inserir(new CriptoOperacao(0, ativo.Id, "compra", corte, quantidade,
                            Math.Round(i.Valor / quantidade, 8), 0m, null, origem.Id, "", PessoaId: dono));
                        criptos++;
                        break;
                    }
                    case DestinoDoItemDec.Bem:
                    {
                        // Group 01 is imovel, 02 is movel, and anything else, including a missing
                        // Bem, is participacao.
                        var grupo = b?.Grupo switch { "01" => "imovel", "02" => "movel", _ => "participacao" };
                        long? empresa = null;
                        // A legal person is created only when the question applies, the box is
                        // ticked and a name was typed; its document is the item's CNPJ reduced to
                        // digits.
                        if (i.PerguntaEmpresa && i.CriarEmpresa && !string.IsNullOrWhiteSpace(i.NomeDaEmpresa))
                        {
                            empresa = pessoaRepo.Inserir(Pessoa.NovaJuridica(i.NomeDaEmpresa.Trim(), Digitos(b?.CpfCnpj))).Id;
                            empresas++;
                        }
                        // The declared acquisition date is used when present; otherwise the
                        // cut-off date is used.
                        var aquisicao = b?.DataDeAquisicaoIso ?? corte;
                        var bem = new BemRepository(_conn).Inserir(Bem.Novo(i.Discriminacao, aquisicao, grupo, dono, empresa) with { OrigemId = origem.Id });
                        _conn.Execute("UPDATE bem SET grupo_codigo=@g, pais=@pais WHERE id=@id", new { g = i.GrupoECodigo, pais = b?.Pais, id = bem.Id });
                        // The declared value becomes the acquisition-cost component;
                        // CompletarOCodigo later sums these components to match bens.
                        new BemComponenteRepository(_conn).Inserir(BemComponente.Novo(bem.Id, TiposComponenteCusto.CustoAquisicao, aquisicao, i.Valor, origemId: origem.Id));
                        bens++;
                        break;
                    }
                    case DestinoDoItemDec.Previdencia:
                    {
                        // Previdência always enters as VGBL with the progressive regime, and the
                        // origin is attached by the UPDATE that follows.
                        var ap = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.NovaPrevidencia(Nome(i), i.Valor, corte, "vgbl", "progressivo"));
                        _conn.Execute("UPDATE aplicacao_financeira SET origem_id=@o, grupo_codigo=@g, cnpj=@cnpj WHERE id=@id",
                            new { o = origem.Id, g = i.GrupoECodigo, cnpj = b?.CpfCnpj, id = ap.Id });
                        previdencias++;
                        break;
                    }
                    case DestinoDoItemDec.EmprestimoConcedido:
                    {
                        // Instalment value, remaining instalments and first-receipt date are
                        // optional; the remaining count is truncated to an int, so "12,5" becomes
                        // 12.
                        new EmprestimoConcedidoService(_conn).Criar(dono, i.Discriminacao, b?.CpfCnpj, EmprestimoConcedidoA(i.Discriminacao),
                            i.Valor, b?.ValorAnterior, corte, Numero(i.ValorDaParcela), (int?)Numero(i.ParcelasFaltantes),
                            DataDoDominioIso(i.InicioDosRecebimentos), null, origem.Id);
                        // 05.01 counts as a money loan; 05.02 and 05.99 count as other credits.
                        if (i.GrupoECodigo == "05.01") emprestimos++; else outrosCreditos++;
                        break;
                    }
                    case DestinoDoItemDec.Exterior or DestinoDoItemDec.PorCodigo:
                    {
                        var repo = new BemPorCodigoRepository(_conn);
                        // If the by-code table is absent from this base, the item is not written
                        // and counts in fora.
                        if (!repo.Existe()) { fora++; break; }
                        // An empty or missing country falls back to the code "105".
                        var item = repo.Inserir(new BemPorCodigo(0, dono, i.GrupoECodigo, b?.Pais is { Length: > 0 } p ? p : "105",
                            b?.CpfCnpj, i.Discriminacao, origem.Id, ""));
                        // The situation is recorded for the declared year, and for the year before
                        // only when the prior value is positive.
                        repo.DefinirSituacao(item.Id, ano, i.Valor);
                        if (b is { ValorAnterior: > 0 }) repo.DefinirSituacao(item.Id, ano - 1, b.ValorAnterior);
                        if (i.Destino == DestinoDoItemDec.Exterior) exteriores++; else porCodigo++;
                        break;
                    }
                    case DestinoDoItemDec.Divida:
                    {
                        // Com as parcelas preenchidas a dívida vira contrato: o saldo de 31/12 informado e as
                        // parcelas que faltam a vencer, a primeira em janeiro do ano seguinte.
                        if ((int?)Numero(i.ParcelasContratadas) is not { } total || (int?)Numero(i.ParcelasFaltantes) is not { } faltam
                            || Numero(i.ValorDaParcela) is not { } valorDaParcela || faltam > total)
                        { dividasSemParcelas++; fora++; break; }
                        // Places the first remaining instalment in January of the next year. With
                        // 12 in total and 4 left, inicio is 31 May of the declared year, and
                        // instalment 9 lands on 31 January next year.
                        var inicio = new DateTime(ano, 12, 31).AddMonths(faltam - total + 1);
                        var contratos = new ContratoFinanciamentoRepository(_conn);
                        var contrato = contratos.Inserir(ContratoFinanciamento.Novo(
                            i.Discriminacao.Trim(), "price", Numero(i.Principal) ?? i.Valor, total, inicio.ToString("yyyy-MM-dd"), pessoaId: dono));
                        contratos.DefinirSaldoInformado(contrato.Id, i.Valor, corte);
                        var parcelas = new ParcelaRepository(_conn);
                        // Only the instalments still due are inserted, numbered from total −
                        // faltam + 1 to total, all unpaid; AddMonths clamps dates to the month's
                        // last day.
                        for (var n = total - faltam + 1; n <= total; n++)
                            parcelas.Inserir(new Parcela(0, contrato.Id, n, inicio.AddMonths(n - 1).ToString("yyyy-MM-dd"),
                                valorDaParcela, false, null, null, null, ""));
                        dividas++;
                        break;
                    }
                }
            }
        });

        // The message appears only when the common (caixa plus bolsa) or the FII loss is non-zero;
        // otherwise it is empty.
        var prejuizo = dec.PrejuizoRv is { } pr && (pr.SaldoCaixa + pr.SaldoBolsa != 0m || pr.SaldoFii != 0m)
            ? $"Prejuízo de renda variável a compensar em 31/12/{ano}: operação comum {(pr.SaldoCaixa + pr.SaldoBolsa).ToString("N2", Br)}, "
              + $"FII {pr.SaldoFii.ToString("N2", Br)} — informe-o na apuração de janeiro de {ano + 1} (Investimentos › Apuração de renda variável)."
            : "";
        // Empty when every checked debt had usable instalments.
        var frase = dividasSemParcelas > 0
            ? $"{Plural.De(dividasSemParcelas, "dívida da declaração ficou", "dívidas da declaração ficaram")} para cadastrar com as parcelas em Investimentos › Financiamento (SAC/PRICE)."
            : "";
        // The arguments are positional and not in the order the counters were declared, so any
        // change must follow ResultadoDec's parameter order.
        return new ResultadoDec(pessoas, contas, aplicacoes, rv, bens, previdencias, fora, criptos, prejuizo, exteriores, empresas,
            dividas, contasExterior, frase, emprestimos, "", outrosCreditos, porCodigo);
    }

    private static string Nome(ItemDec i)
    {
        // A blank description falls back to the item's label, and longer text is cut to its first
        // 80 characters.
        var d = i.Discriminacao.Trim();
        return d.Length == 0 ? i.Rotulo : d.Length <= 80 ? d : d[..80];
    }

    /// <summary>
    /// Blank input gives null; other text is converted by DataDoDominio.LerParaIso.
    /// </summary>
    private static string? DataDoDominioIso(string? tela) =>
        string.IsNullOrWhiteSpace(tela) ? null : BRABELIX.Vocabulario.DataDoDominio.LerParaIso(tela);
}
