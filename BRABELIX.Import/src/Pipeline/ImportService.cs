using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pdf;
using BRABELIX.Vocabulario;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Pipeline;

/// <summary>
/// A importação de extratos (OFX, CSV, os PDFs e planilhas dos bancos, o Open Finance): lê o
/// arquivo, decide cada linha contra a base — nova, já gravada (pelo código dela), linha de saldo
/// do banco —, refaz as decisões pela conta escolhida (parcelas do cartão já lançadas, o que entrou
/// por outra fonte, possíveis repetições, o que é de antes do saldo inicial) e grava as novas como
/// lançamentos da conta, numa origem que se desfaz inteira.
/// <para>O código gravado em <c>lancamento.id_externo</c> é o que faz a segunda importação do
/// mesmo arquivo não trazer nada.</para>
/// </summary>
public sealed class ImportService
{
    /// <summary>A categoria do saldo inicial da conta.</summary>
    private const string CodigoDoSaldoInicial = "V2-11-05-02";

    private static readonly Regex RxSaldo = new(@"^\s*(SALDO|SDO)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxParcela = new(
        @"\bPARC(?:ELA)?\.?\s*(\d{1,2})\s*(?:/|DE)\s*(\d{1,2})\b|\b(\d{1,2})/(\d{1,2})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public ImportService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>O leitor das linhas do PDF; nulo, o da própria importação.</summary>
    public Func<byte[], IReadOnlyList<LinhaDeTexto>>? LeitorDePdf { get; set; }

    /// <summary>A origem criada pelo último <see cref="Confirmar"/> que gravou linhas.</summary>
    public long? UltimaOrigemId { get; private set; }
    public int UltimasParcelasCasadas { get; private set; }
    public int UltimosJaLancados { get; private set; }
    public int UltimosDatadosPeloExtrato { get; private set; }
    public int UltimasFaturasPreenchidas { get; private set; }
    public IReadOnlyList<string> UltimosCompromissosQuitados { get; private set; } = [];

    /// <summary>«PARC 03/10», «Parcela 3 de 10», «LOJA 03/10»: a parcela e o total.</summary>
    public static (int Ix, int Total)? ParcelaDe(string? descricao)
    {
        var m = RxParcela.Match(descricao ?? "");
        if (!m.Success) return null;
        var ix = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value, CultureInfo.InvariantCulture);
        var total = int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value, CultureInfo.InvariantCulture);
        return ix >= 1 && total >= 2 && ix <= total ? (ix, total) : null;
    }

    // ---- Leitura ----------------------------------------------------------------------------

    /// <summary>Lê o arquivo como veio da instituição (PDF, planilha, CSV ou OFX) e monta a prévia.</summary>
    public Previa Analisar(byte[] bytes, string nomeArquivo)
    {
        var doc = ExtratoDeArquivo.Reconhecer(bytes, nomeArquivo, LeitorDePdf) ?? new OfxParser(_timing).Parse(bytes);
        return Analisar(doc, nomeArquivo, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>Decide cada transação do documento contra a base.</summary>
    public Previa Analisar(OfxDocument doc, string nomeArquivo, string arquivoHash) => _timing.Run("Import.Analisar", () =>
    {
        var naBase = new LancamentoRepository(_conn, _timing).IdsExternosExistentes();
        var apagados = _conn.Query<string>("SELECT substr(chave, 9) FROM of_linha_ignorada WHERE chave LIKE 'apagado:%'")
            .ToHashSet(StringComparer.Ordinal);
        bool doOpenFinance = EhDoOpenFinance(doc.BankId);
        // Sem a conta no arquivo (ou numa planilha), o código só identifica a linha dentro da conta.
        bool semConta = string.IsNullOrWhiteSpace(doc.AcctId) || doc.BankId == "CSV";
        var noArquivo = new HashSet<string>(StringComparer.Ordinal);
        var ocorrencias = new Dictionary<string, int>(StringComparer.Ordinal);
        var itens = new List<ItemPrevia>();

        foreach (var t in doc.Transacoes)
        {
            var fit = (t.FitId ?? "").Trim();
            bool sintetico = !doOpenFinance && (fit.Length == 0 || fit.Contains(':') || semConta);
            string id;
            if (fit.Length == 0)
            {
                // Sem código: a data, o valor e o histórico, com a ocorrência para as linhas iguais.
                var chave = $"{t.DataIso}|{t.Valor.ToString(CultureInfo.InvariantCulture)}|{(t.Memo ?? "").Trim().ToUpperInvariant()}";
                var n = ocorrencias.GetValueOrDefault(chave);
                ocorrencias[chave] = n + 1;
                id = (doOpenFinance ? "of:" : $"ofx:{doc.BankId}|{doc.AcctId}:h") + Hash(chave + "|" + n.ToString(CultureInfo.InvariantCulture));
            }
            else
                id = doOpenFinance || fit.Contains(':') ? fit : $"ofx:{doc.BankId}|{doc.AcctId}:{fit}";

            ItemPrevia item;
            if (t.ValorInvalido)
                item = new ItemPrevia(t, id, StatusItem.PseudoSaldo, "valor ilegível: a linha fica de fora");
            else if (RxSaldo.IsMatch(t.Memo ?? ""))
                item = new ItemPrevia(t, id, StatusItem.PseudoSaldo, "linha de saldo do banco, não é movimento");
            else if (!noArquivo.Add(id))
                item = new ItemPrevia(t, id, StatusItem.Duplicata, "repetida no próprio arquivo (o mesmo código de uma linha acima)");
            else if (naBase.Contains(id))
                item = new ItemPrevia(t, id, StatusItem.Duplicata, "já está no arquivo (importada antes)") { JaNaBase = true, IdSintetico = sintetico };
            else if (apagados.Contains(id))
                item = new ItemPrevia(t, id, StatusItem.Duplicata, "você apagou esta linha depois de importá-la: ela não volta");
            else
                item = new ItemPrevia(t, id, StatusItem.Importavel, "") { IdSintetico = sintetico };
            itens.Add(item);
        }

        var datas = doc.Transacoes.Select(t => t.DataIso).Where(DataCalendario.EhValida).OrderBy(d => d, StringComparer.Ordinal).ToList();
        return new Previa
        {
            ArquivoNome = nomeArquivo,
            ArquivoHash = arquivoHash,
            BankId = doc.BankId,
            AcctId = doc.AcctId,
            Moeda = doc.Moeda,
            LedgerBal = doc.LedgerBal,
            De = doc.DtStartIso ?? datas.FirstOrDefault(),
            Ate = doc.DtEndIso ?? datas.LastOrDefault(),
            AplicacaoAutomatica = doc.AplicacaoAutomatica,
            Itens = itens,
            Erros = doc.Erros,
        };
    });

    /// <summary>A conta que já recebeu lançamentos deste mesmo arquivo; nula quando nenhuma.</summary>
    public long? ContaDoArquivoJaImportado(string arquivoHash) =>
        _conn.QueryFirstOrDefault<long?>(
            "SELECT l.conta_id FROM lancamento l JOIN origem_import o ON o.id = l.origem_id " +
            "WHERE o.arquivo_hash=@arquivoHash GROUP BY l.conta_id ORDER BY count(*) DESC, l.conta_id LIMIT 1",
            new { arquivoHash });

    // ---- As decisões pela conta -------------------------------------------------------------

    /// <summary>O código que o arquivo não garante (sem conta, ou feito do conteúdo) só repete
    /// dentro da mesma conta: em outra conta, a linha é nova.</summary>
    public void RedecidirSinteticosPelaConta(Previa previa, long contaId)
    {
        LimparMarcas(previa, contaId, MarcaDaConta.Nenhuma);
        var daConta = IdsDaConta(contaId);
        foreach (var i in previa.Itens.Where(i => i.IdSintetico && i.JaNaBase))
        {
            if (daConta.Contains(i.IdExterno)) i.DefinirBase(contaId, StatusItem.Duplicata, i.MotivoDaLeitura);
            else i.DefinirBase(contaId, StatusItem.Importavel, "a mesma linha está em outra conta; nesta, ela é nova");
            if (i.Marca == MarcaDaConta.Nenhuma) i.Voltar();
        }
    }

    /// <summary>As parcelas do cartão que a casa já lançou (compra parcelada ainda sem o código do
    /// extrato): a linha do arquivo fica conferida com a parcela e não entra de novo.</summary>
    public int CasarComParcelas(Previa previa, long contaId)
    {
        LimparMarcas(previa, contaId, MarcaDaConta.Parcela);
        var parcelas = new LancamentoRepository(_conn, _timing).ParcelasDaCasaSemVinculo(contaId);
        var usadas = new HashSet<long>();
        var n = 0;
        foreach (var i in Livres(previa).Where(i => i.Transacao.Valor < 0))
        {
            if (ParcelaDe(i.Transacao.Memo) is not { } p || Dia(i.Transacao.DataIso) is not { } dia) continue;
            var par = parcelas
                .Where(l => !usadas.Contains(l.Id) && l.Valor == i.Transacao.Valor && Dia(l.Data) is { } d && Math.Abs((d - dia).TotalDays) <= CasamentoDeCompromisso.JanelaDaLigacaoDias)
                .OrderBy(l => Math.Abs((Dia(l.Data)!.Value - dia).TotalDays)).ThenBy(l => l.Id)
                .FirstOrDefault();
            if (par is null) continue;
            usadas.Add(par.Id);
            i.Marcar(MarcaDaConta.Parcela, contaId, StatusItem.Duplicata,
                $"parcela {p.Ix}/{p.Total} já lançada no cartão («{par.Descricao}» de {par.Data.ParaTela()}): fica conferida com o extrato, não entra de novo", par.Id);
            n++;
        }
        return n;
    }

    /// <summary>O que já está na conta por outra fonte — lançado à mão, ou pelo Open Finance
    /// quando o arquivo é do banco (e o contrário): o mesmo valor a até 3 dias. A linha liga-se ao
    /// lançamento que já está lá e não entra de novo.</summary>
    public int CasarComOutraFonte(Previa previa, long contaId)
    {
        LimparMarcas(previa, contaId, MarcaDaConta.OutraFonte);
        var livres = Livres(previa).ToList();
        if (livres.Count == 0) return 0;
        bool doOpenFinance = EhDoOpenFinance(previa.BankId);
        var ocupadas = previa.Itens.Where(i => i.CasadoCom is not null).Select(i => i.CasadoCom!.Value).ToHashSet();
        var candidatas = LinhasDaConta(contaId, previa)
            .Where(l => l.TransferenciaId is null && l.CompraParceladaId is null && l.Codigo != CodigoDoSaldoInicial
                        && (l.IdExterno is null || l.IdExterno.StartsWith("of:", StringComparison.Ordinal) != doOpenFinance))
            .ToList();
        var n = 0;
        foreach (var i in livres)
        {
            if (Dia(i.Transacao.DataIso) is not { } dia) continue;
            var par = candidatas
                .Where(l => !ocupadas.Contains(l.Id) && l.Valor == i.Transacao.Valor
                            && Math.Abs((l.Dia - dia).TotalDays) <= CasamentoDeCompromisso.ToleranciaDias)
                .OrderBy(l => Math.Abs((l.Dia - dia).TotalDays)).ThenBy(l => l.Id)
                .FirstOrDefault();
            if (par is null) continue;
            ocupadas.Add(par.Id);
            i.Marcar(MarcaDaConta.OutraFonte, contaId, StatusItem.Duplicata,
                $"já está na conta por outra fonte («{par.Descricao}» de {par.Data.ParaTela()}): fica ligada a ela, não entra de novo", par.Id);
            n++;
        }
        return n;
    }

    /// <summary>O aviso de que a conta já tem, no período do arquivo, lançamentos que não vieram
    /// dele; nulo quando não tem.</summary>
    public string? VozDoPeriodoJaNaConta(Previa previa, long contaId)
    {
        if (previa.De is not { } de || previa.Ate is not { } ate || previa.Itens.Count == 0) return null;
        var doArquivo = previa.Itens.Select(i => i.IdExterno).ToHashSet(StringComparer.Ordinal);
        var ligadas = previa.Itens.Where(i => i.CasadoCom is not null).Select(i => i.CasadoCom!.Value).ToHashSet();
        var outras = LinhasDaConta(contaId, previa)
            .Count(l => string.CompareOrdinal(l.Data, de) >= 0 && string.CompareOrdinal(l.Data, ate) <= 0
                        && l.Codigo != CodigoDoSaldoInicial && !ligadas.Contains(l.Id)
                        && (l.IdExterno is null || !doArquivo.Contains(l.IdExterno)));
        return outras == 0 ? null
            : $"A conta já tem {Plural.De(outras, "lançamento", "lançamentos")} de {de.ParaTela()} a {ate.ParaTela()}, o período deste arquivo, que não {(outras == 1 ? "veio" : "vieram")} dele: confira as possíveis repetições antes de importar.";
    }

    /// <summary>A linha que a conta já tem com a mesma data, o mesmo valor e o mesmo histórico,
    /// vinda de outro arquivo: fica desmarcada, para o usuário decidir.</summary>
    public void MarcarPossiveisRepeticoes(Previa previa, long contaId)
    {
        LimparMarcas(previa, contaId, MarcaDaConta.Repeticao);
        var porChave = LinhasDaConta(contaId, previa)
            .Where(l => l.TransferenciaId is null)
            .ToLookup(l => (l.Data, l.Valor, RegraDeCategoriaRepository.Normalizar(l.Descricao)));
        var usadas = new HashSet<long>();
        foreach (var i in Livres(previa).ToList())
        {
            var t = i.Transacao;
            var igual = porChave[(t.DataIso, t.Valor, RegraDeCategoriaRepository.Normalizar(t.Memo))]
                .FirstOrDefault(l => !usadas.Contains(l.Id) && l.IdExterno != i.IdExterno);
            if (igual is null) continue;
            usadas.Add(igual.Id);
            i.Marcar(MarcaDaConta.Repeticao, contaId, StatusItem.Importavel,
                $"possível repetição: a conta já tem «{igual.Descricao}» nesta data e com este valor; marque se for outro movimento");
        }
    }

    /// <summary>O que é de antes do saldo inicial da conta já está dentro dele: fica desmarcado.</summary>
    public void DesmarcarAntesDoSaldoInicial(Previa previa, long contaId)
    {
        LimparMarcas(previa, contaId, MarcaDaConta.AntesDoSaldoInicial);
        var abertura = _conn.ExecuteScalar<string?>(
            "SELECT min(l.data) FROM lancamento l LEFT JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE l.conta_id=@contaId AND l.transferencia_id IS NULL " +
            "AND (c.codigo=@codigo OR lower(trim(l.descricao))='saldo inicial') AND " + DataCalendario.SqlLente("l.data"),
            new { contaId, codigo = CodigoDoSaldoInicial });
        if (abertura is null) return;
        foreach (var i in Livres(previa).Where(i => string.CompareOrdinal(i.Transacao.DataIso, abertura) < 0).ToList())
            i.Marcar(MarcaDaConta.AntesDoSaldoInicial, contaId, StatusItem.Importavel,
                $"antes do saldo inicial da conta ({abertura.ParaTela()}): o saldo inicial já conta este movimento");
    }

    // ---- Gravação ---------------------------------------------------------------------------

    /// <summary>Grava as linhas importáveis e marcadas como lançamentos da conta, numa origem
    /// nova, e liga as que a conta já tinha (parcela do cartão, outra fonte). Devolve quantas
    /// entraram.</summary>
    public int Confirmar(Previa previa, long contaId) => _timing.Run("Import.Confirmar", () =>
    {
        UltimaOrigemId = null;
        UltimasParcelasCasadas = UltimosJaLancados = UltimosDatadosPeloExtrato = UltimasFaturasPreenchidas = 0;
        UltimosCompromissosQuitados = [];
        var novas = previa.Itens.Where(i => i.Status == StatusItem.Importavel && i.Incluir).ToList();
        var ligadas = previa.Itens.Where(i => i.CasadoCom is not null && i.ContaDaMarca == contaId).ToList();
        if (novas.Count == 0 && ligadas.Count == 0) return 0;

        bool doOpenFinance = EhDoOpenFinance(previa.BankId);
        bool cartao = previa.BankId == "CARTAO"
            || _conn.ExecuteScalar<string?>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId }) == "cartao";
        var lancamentos = new LancamentoRepository(_conn, _timing);
        return Atomico.Executar(_conn, "importar_extrato", () =>
        {
            var gravadas = new List<long>();
            if (novas.Count > 0)
            {
                var origem = new OrigemImportRepository(_conn, _timing).Inserir(OrigemImport.Nova(
                    doOpenFinance ? OrigemImport.TipoOpenFinance : "ofx", previa.ArquivoNome, previa.ArquivoHash, previa.BankId));
                var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                foreach (var i in novas)
                {
                    var t = i.Transacao;
                    var l = lancamentos.Inserir(Lancamento.Novo(contaId, t.DataIso, t.Valor, i.CategoriaId, t.Memo ?? t.Nome, origem.Id, i.IdExterno)
                        with { DataFatura = cartao && DataCalendario.EhValida(t.DataDoDocumentoIso) ? t.DataDoDocumentoIso : null });
                    gravadas.Add(l.Id);
                    // O que a instituição disse, para as atualizações dela depois saberem o que o usuário mexeu.
                    if (doOpenFinance)
                        _conn.Execute(
                            "INSERT OR REPLACE INTO of_importado(id_externo, valor, atualizado_em) VALUES(@id, @valor, @agora);" +
                            "INSERT OR REPLACE INTO of_importado_texto(id_externo, data, descricao, atualizado_em) VALUES(@id, @data, @descricao, @agora)",
                            new { id = i.IdExterno, valor = t.Valor, agora, data = t.DataIso, descricao = l.Descricao });
                }
                UltimaOrigemId = origem.Id;
            }

            foreach (var i in ligadas)
            {
                var t = i.Transacao;
                var id = i.CasadoCom!.Value;
                if (i.Marca == MarcaDaConta.Parcela)
                {
                    if (lancamentos.VincularAoExtrato(id, i.IdExterno)) UltimasParcelasCasadas++;
                    continue;
                }
                var atual = lancamentos.Obter(id);
                if (atual is null) continue;
                UltimosJaLancados++;
                if (atual.IdExterno is null)
                {
                    _conn.Execute("UPDATE lancamento SET id_externo=@ide WHERE id=@id", new { ide = i.IdExterno, id });
                    // Lançado à mão: a data passa a ser a do extrato, e a digitada fica na observação.
                    if (atual.Data != t.DataIso)
                    {
                        _conn.Execute("UPDATE lancamento SET data=@data, observacao=@obs WHERE id=@id",
                            new { data = t.DataIso, id, obs = (string.IsNullOrWhiteSpace(atual.Observacao) ? "" : atual.Observacao.Trim() + " · ") + "data digitada: " + atual.Data.ParaTela() });
                        UltimosDatadosPeloExtrato++;
                    }
                }
                else
                    _conn.Execute("INSERT OR IGNORE INTO lancamento_id_externo_apelido(id_externo, lancamento_id, criado_em) VALUES(@ide, @id, @agora)",
                        new { ide = i.IdExterno, id, agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) });
                if (cartao && atual.DataFatura is null && DataCalendario.EhValida(t.DataDoDocumentoIso)
                    && _conn.Execute("UPDATE lancamento SET data_fatura=@f WHERE id=@id AND data_fatura IS NULL", new { f = t.DataDoDocumentoIso, id }) > 0)
                    UltimasFaturasPreenchidas++;
            }

            UltimosCompromissosQuitados = new CasamentoDeCompromisso(_conn).QuitarPelosLancamentos(contaId, gravadas);
            return gravadas.Count;
        });
    });

    /// <summary>Desfaz uma importação pela origem: os lançamentos dela saem, e a transferência com
    /// uma linha de fora fica desunida (a linha de fora fica). Nada sai quando alguma linha já foi
    /// conferida com o extrato.</summary>
    public ImportacaoDesfeita Desfazer(long origemId) => _timing.Run("Import.Desfazer", () =>
        Atomico.Executar(_conn, "desfazer_importacao", () =>
        {
            var linhas = _conn.Query<(long Id, long? TransferenciaId, long Conciliado)>(
                "SELECT id, transferencia_id, conciliado FROM lancamento WHERE origem_id=@origemId", new { origemId }).ToList();
            var conciliados = linhas.Count(l => l.Conciliado != 0);
            if (conciliados > 0) return new ImportacaoDesfeita(0, 0, conciliados);

            var pares = 0;
            foreach (var tid in linhas.Where(l => l.TransferenciaId is not null).Select(l => l.TransferenciaId!.Value).Distinct())
            {
                // A outra perna, de fora desta origem, fica como linha avulsa.
                if (_conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE transferencia_id=@tid AND origem_id IS NOT @origemId",
                        new { tid, origemId }) > 0)
                    pares++;
                _conn.Execute("UPDATE lancamento SET transferencia_id=NULL WHERE transferencia_id=@tid", new { tid });
                _conn.Execute("DELETE FROM transferencia WHERE id=@tid", new { tid });
            }
            _conn.Execute("DELETE FROM lancamento_tag WHERE lancamento_id IN (SELECT id FROM lancamento WHERE origem_id=@origemId)", new { origemId });
            _conn.Execute("UPDATE parcela SET lancamento_id=NULL WHERE lancamento_id IN (SELECT id FROM lancamento WHERE origem_id=@origemId)", new { origemId });
            var removidos = _conn.Execute("DELETE FROM lancamento WHERE origem_id=@origemId", new { origemId });
            // A origem sai quando nada mais aponta para ela (a da planilha pode ter outros registros).
            try { _conn.Execute("DELETE FROM origem_import WHERE id=@origemId", new { origemId }); }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { }
            return new ImportacaoDesfeita(removidos, pares, 0);
        }));

    // ---- Open Finance: o que a instituição mudou nos lançamentos já gravados -----------------

    /// <summary>As linhas gravadas antes de a base guardar o que a instituição disse (compras em
    /// moeda estrangeira gravadas pelo valor de antes da conversão): passam ao valor em reais que
    /// a instituição informa agora, salvo as conferidas, unidas ou divididas.</summary>
    public int CorrigirConversoes(OfxDocument doc, long contaId) => _timing.Run("Import.CorrigirConversoes", () =>
    {
        var n = 0;
        var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        foreach (var t in doc.Transacoes.Where(t => !string.IsNullOrEmpty(t.FitId)))
        {
            var l = GravadaDe(contaId, t.FitId);
            if (l is null || l.Valor == t.Valor || Math.Sign(l.Valor) != Math.Sign(t.Valor) || Mexida(l)) continue;
            if (_conn.ExecuteScalar<long>("SELECT count(*) FROM of_importado WHERE id_externo=@id", new { id = t.FitId }) > 0) continue;
            _conn.Execute("UPDATE lancamento SET valor=@valor WHERE id=@id", new { valor = t.Valor, id = l.Id });
            _conn.Execute("INSERT OR REPLACE INTO of_importado(id_externo, valor, atualizado_em) VALUES(@id, @valor, @agora)",
                new { id = t.FitId, valor = t.Valor, agora });
            n++;
        }
        return n;
    });

    /// <summary>A data da fatura nas linhas do cartão já gravadas que ainda não a têm.</summary>
    public int PreencherFaturas(OfxDocument doc, long contaId)
    {
        if (_conn.ExecuteScalar<string?>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId }) != "cartao") return 0;
        return doc.Transacoes.Where(t => !string.IsNullOrEmpty(t.FitId) && DataCalendario.EhValida(t.DataDoDocumentoIso))
            .Sum(t => _conn.Execute(
                "UPDATE lancamento SET data_fatura=@f WHERE conta_id=@contaId AND id_externo=@id AND data_fatura IS NULL",
                new { f = t.DataDoDocumentoIso, contaId, id = t.FitId }));
    }

    /// <summary>A data da compra das parcelas já gravadas: a da parcela recuada tantos meses
    /// quantas parcelas vieram antes dela.</summary>
    public int PreencherDatasDaCompra(OfxDocument doc, long contaId)
    {
        var n = 0;
        foreach (var t in doc.Transacoes.Where(t => !string.IsNullOrEmpty(t.FitId)))
        {
            if (ParcelaDe(t.Memo) is not { Ix: > 1 } p || Dia(t.DataIso) is not { } dia) continue;
            n += _conn.Execute(
                "UPDATE lancamento SET data_compra=@compra WHERE conta_id=@contaId AND id_externo=@id AND data_compra IS NULL",
                new { compra = dia.AddMonths(1 - p.Ix).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), contaId, id = t.FitId });
        }
        return n;
    }

    /// <summary>O valor, a data e a descrição que a instituição mudou numa linha já gravada: o
    /// lançamento que ninguém mexeu segue a instituição; o que o usuário editou, conferiu ou uniu
    /// fica como está e vira uma pendência.</summary>
    public AtualizacoesDaInstituicao AplicarAtualizacoes(OfxDocument doc, long contaId, string hojeIso) => _timing.Run("Import.AplicarAtualizacoes", () =>
    {
        int valores = 0, textos = 0;
        var pendentes = new List<DivergenciaDaInstituicao>();
        foreach (var t in doc.Transacoes.Where(t => !string.IsNullOrEmpty(t.FitId)))
        {
            var l = GravadaDe(contaId, t.FitId);
            if (l is null) continue;
            var disse = _conn.QuerySingleOrDefault<string?>("SELECT valor FROM of_importado WHERE id_externo=@id", new { id = t.FitId });
            if (disse is not null && decimal.TryParse(disse, NumberStyles.Number, CultureInfo.InvariantCulture, out var antes)
                && antes != t.Valor && l.Valor != t.Valor)
            {
                if (l.Valor == antes && !Mexida(l))
                {
                    _conn.Execute("UPDATE lancamento SET valor=@valor WHERE id=@id", new { valor = t.Valor, id = l.Id });
                    _conn.Execute("UPDATE of_importado SET valor=@valor, atualizado_em=@hojeIso WHERE id_externo=@id", new { valor = t.Valor, hojeIso, id = t.FitId });
                    valores++;
                }
                else
                    pendentes.Add(new DivergenciaDaInstituicao(t.FitId, l.Descricao ?? t.Memo ?? "", l.Data, t.Valor, l.Valor));
            }
            var texto = _conn.QuerySingleOrDefault<(string? Data, string? Descricao)?>(
                "SELECT data, descricao FROM of_importado_texto WHERE id_externo=@id", new { id = t.FitId });
            if (texto is { } tx && (tx.Data != t.DataIso || tx.Descricao != (t.Memo ?? t.Nome))
                && l.Data == tx.Data && l.Descricao == tx.Descricao && l.TransferenciaId is null && DataCalendario.EhValida(t.DataIso))
            {
                _conn.Execute("UPDATE lancamento SET data=@data, descricao=@descricao WHERE id=@id", new { data = t.DataIso, descricao = t.Memo ?? t.Nome, id = l.Id });
                _conn.Execute("UPDATE of_importado_texto SET data=@data, descricao=@descricao, atualizado_em=@hojeIso WHERE id_externo=@id",
                    new { data = t.DataIso, descricao = t.Memo ?? t.Nome, hojeIso, id = t.FitId });
                textos++;
            }
        }
        return new AtualizacoesDaInstituicao(valores, textos, pendentes);
    });

    // ---- Apoio ------------------------------------------------------------------------------

    private static bool EhDoOpenFinance(string? bankId) => bankId?.StartsWith("of:", StringComparison.Ordinal) == true;

    private static string Hash(string texto) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)), 0, 8).ToLowerInvariant();

    private static DateTime? Dia(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>As linhas que a conta ainda pode decidir: importáveis, sem marca da conta.</summary>
    private static IEnumerable<ItemPrevia> Livres(Previa previa) =>
        previa.Itens.Where(i => i.Status == StatusItem.Importavel && i.Marca == MarcaDaConta.Nenhuma);

    /// <summary>Desfaz as marcas desta decisão e as que foram feitas para outra conta.</summary>
    private static void LimparMarcas(Previa previa, long contaId, MarcaDaConta propria)
    {
        foreach (var i in previa.Itens)
        {
            bool baseDeOutra = i.ContaDaBase is { } c && c != contaId;
            if (baseDeOutra) i.DefinirBase(null, i.StatusDaLeitura, i.MotivoDaLeitura);
            if (i.Marca != MarcaDaConta.Nenhuma ? i.Marca == propria || i.ContaDaMarca != contaId : baseDeOutra) i.Voltar();
        }
    }

    private HashSet<string> IdsDaConta(long contaId) =>
        _conn.Query<string>(
            "SELECT id_externo FROM lancamento WHERE conta_id=@contaId AND id_externo IS NOT NULL " +
            "UNION SELECT a.id_externo FROM lancamento_id_externo_apelido a JOIN lancamento l ON l.id = a.lancamento_id WHERE l.conta_id=@contaId",
            new { contaId }).ToHashSet(StringComparer.Ordinal);

    /// <summary>As linhas da conta no período do arquivo, com folga para as datas que a
    /// instituição desloca.</summary>
    private List<LinhaDaConta> LinhasDaConta(long contaId, Previa previa)
    {
        var datas = previa.Itens.Select(i => Dia(i.Transacao.DataIso)).Where(d => d is not null).Select(d => d!.Value).ToList();
        if (datas.Count == 0) return [];
        return _conn.Query<LinhaDaConta>(
                "SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao, l.id_externo AS IdExterno, " +
                "l.transferencia_id AS TransferenciaId, l.compra_parcelada_id AS CompraParceladaId, c.codigo AS Codigo " +
                "FROM lancamento l LEFT JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE l.conta_id=@contaId AND l.data BETWEEN @de AND @ate AND " + DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id",
                new
                {
                    contaId,
                    de = datas.Min().AddDays(-CasamentoDeCompromisso.JanelaDaLigacaoDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ate = datas.Max().AddDays(CasamentoDeCompromisso.JanelaDaLigacaoDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                })
            .ToList();
    }

    /// <summary>O lançamento da conta com este código, o dele ou um apelido.</summary>
    private Lancamento? GravadaDe(long contaId, string idExterno) =>
        _conn.QueryFirstOrDefault<long?>(
            "SELECT id FROM lancamento WHERE conta_id=@contaId AND (id_externo=@idExterno " +
            "OR id IN (SELECT lancamento_id FROM lancamento_id_externo_apelido WHERE id_externo=@idExterno)) ORDER BY id LIMIT 1",
            new { contaId, idExterno }) is { } id ? new LancamentoRepository(_conn, _timing).Obter(id) : null;

    /// <summary>Conferido, unido a outra conta, dividido em partes ou ligado a uma aplicação.</summary>
    private bool Mexida(Lancamento l) =>
        l.Conciliado || l.TransferenciaId is not null
        || _conn.ExecuteScalar<long>(
            "SELECT (SELECT count(*) FROM lancamento_parte WHERE lancamento_id=@id) + (SELECT count(*) FROM evento_aplicacao WHERE lancamento_id=@id)",
            new { id = l.Id }) > 0;

    private sealed class LinhaDaConta
    {
        public long Id { get; set; }
        public string Data { get; set; } = "";
        public decimal Valor { get; set; }
        public string? Descricao { get; set; }
        public string? IdExterno { get; set; }
        public long? TransferenciaId { get; set; }
        public long? CompraParceladaId { get; set; }
        public string? Codigo { get; set; }
        public DateTime Dia => ImportService.Dia(Data)!.Value;
    }
}
