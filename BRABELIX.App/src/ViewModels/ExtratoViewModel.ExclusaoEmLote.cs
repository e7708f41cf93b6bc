using System.Data;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>Captura, antes de apagar, as linhas que caem junto com o lançamento (guardadas por
    /// inteiro) e os elos que só apontam para ele (guardados pelo id). Tabela que não existe na
    /// base é pulada.</summary>
    private DependentesDoExcluido CapturarDependentes(long id)
    {
        var linhas = new List<(string, IDictionary<string, object>)>();
        var elos = new List<(string, long)>();
        foreach (var tabela in TabelasQueCaem)
        {
            try
            {
                // Each row is copied whole into its own dictionary, so the snapshot keeps every
                // column after the row is deleted. A table missing from this database raises "no
                // such ..." and is skipped, so older databases still capture the rest.
                foreach (var linha in _conn.Query("SELECT * FROM " + tabela + " WHERE lancamento_id=@id", new { id }))
                    linhas.Add((tabela, new Dictionary<string, object>((IDictionary<string, object>)linha)));
            }
            catch (SqliteException e) when (e.Message.Contains("no such", StringComparison.OrdinalIgnoreCase)) { }
        }
        foreach (var tabela in TabelasDoElo)
        {
            try
            {
                // Link rows are recorded by id only, because they survive the deletion and only
                // need to be pointed back later.
                foreach (var eid in _conn.Query<long>("SELECT id FROM " + tabela + " WHERE lancamento_id=@id", new { id }))
                    elos.Add((tabela, eid));
            }
            catch (SqliteException e) when (e.Message.Contains("no such", StringComparison.OrdinalIgnoreCase)) { }
        }
        return new DependentesDoExcluido(linhas, elos);
    }

    /// <summary>Devolve os dependentes capturados, apontando para o id novo do lançamento
    /// restaurado: as linhas voltam inteiras, os elos soltos são religados.</summary>
    private void RestaurarDependentes(DependentesDoExcluido d, long novoId)
    {
        foreach (var (tabela, linha) in d.Linhas)
        {
            var p = new DynamicParameters();
            foreach (var (coluna, valor) in linha)
                p.Add(coluna, coluna == "lancamento_id" ? (object)novoId : valor);
            // The captured row goes back column for column, with only lancamento_id swapped for
            // the new id. INSERT OR IGNORE skips a row whose key already exists instead of failing
            // the restore.
            _conn.Execute($"INSERT OR IGNORE INTO {tabela}({string.Join(",", linha.Keys)}) VALUES({string.Join(",", linha.Keys.Select(k => "@" + k))})", p);
        }
        foreach (var (tabela, eid) in d.Elos)
            _conn.Execute("UPDATE " + tabela + " SET lancamento_id=@novoId WHERE id=@eid AND lancamento_id IS NULL", new { novoId, eid });
        // Only the "apagado:" key of each alias code is removed. The "conhecido:" key written at
        // deletion stays in the ignored list.
        foreach (var (_, linha) in d.Linhas.Where(x => x.Item1 == "lancamento_id_externo_apelido"))
            if (linha.TryGetValue("id_externo", out var cod) && cod is string code)
                try { Dapper.SqlMapper.Execute(_conn, "DELETE FROM of_linha_ignorada WHERE chave=@c", new { c = "apagado:" + code }); }
                catch (SqliteException e) when (e.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)) { }
    }

    /// <summary>Já existe nesta conta uma compra parcelada igual (mesma data, valor total, número
    /// de parcelas e descrição)?</summary>
    private bool CompraIgualJaExiste(string dataIso, decimal valor, int parcelas, string descricao)
    {
        try
        {
            // valor_total is read as text and parsed with the invariant culture, so the comparison
            // with the decimal is exact. For example, "199.90" parses to 199.90m. Any database
            // error counts as "no equal purchase".
            return _conn.Query<(string, string)>(
                    "SELECT CAST(valor_total AS TEXT), descricao FROM compra_parcelada WHERE conta_id=@c AND data_compra=@dataIso AND parcelas_total=@parcelas",
                    new { c = ContaId, dataIso, parcelas })
                .Any(x => x.Item2 == descricao
                    && decimal.TryParse(x.Item1, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v == valor);
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>Desfaz a exclusão da compra parcelada por inteiro: reinsere a compra e as parcelas
    /// dela no cartão e apaga o guardado.</summary>
    private void DesfazerACompraExcluida()
    {
        if (_compraExcluida is not { } guardada) return;
        try
        {
            ExigirEscrita();
            BRABELIX.Data.Infra.Atomico.Executar(_conn, "desfazer_compra_parcelada", () =>
            {
                // Id = 0 makes the purchase get a fresh id. Each installment is then tied to that
                // new purchase id, with its attachment cleared.
                var compra = new CompraParceladaRepository(_conn, null).Inserir(guardada.Item1 with { Id = 0 }, null);
                foreach (var l in guardada.Item2)
                    _lanc.Inserir(l with { Id = 0, AnexoId = null, CompraParceladaId = compra.Id }, null);
            });
            // The saved purchase is cleared only after the atomic block succeeds. If it fails, the
            // undo can be tried again.
            _compraExcluida = null;
            Recarregar();
            ResultadoLancamento = "Compra parcelada restaurada: "
                + Plural.De(guardada.Item2.Count, "parcela voltou", "parcelas voltaram") + " ao cartão. Saldo: " + SaldoFinalFmt;
        }
        catch (Exception ex) { ResultadoLancamento = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        OnPropertyChanged(nameof(ResultadoLancamento));
        OnPropertyChanged(nameof(PodeDesfazerExclusao));
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerExclusaoCommand =>
        _cmdDesfazerExclusao ??= new CommunityToolkit.Mvvm.Input.RelayCommand(DesfazerExclusao);

    public void ExcluirLancamento(long id)
    {
        ExigirEscrita();
        // The previous snapshot is dropped first, so a transfer deletion, which takes no snapshot,
        // leaves nothing to undo.
        _ultimoRetrato = null;
        var l = _lanc.Obter(id) ?? throw new InvalidOperationException("Lançamento inexistente.");
        // Transfers go through the transfer service. They write no ignored-line keys and take no
        // dependents snapshot.
        if (l.TransferenciaId is { } tid) { _transf.Excluir(tid); }
        else BRABELIX.Data.Infra.Atomico.Executar(_conn, "excluir_lancamento", () =>
        {
            GuardarEntreAsIgnoradas(id);
            // The snapshot has to be taken before _lanc.Excluir, while the dependent rows still
            // exist.
            _ultimoRetrato = new RelacionamentosDoLancamento(_conn).ApagarJunto(id); // captura os dependentes antes de apagar
            _lanc.Excluir(id);
        });
        Recarregar();
    }

    /// <summary>Guarda o código da linha (id do banco-origem) entre as linhas ignoradas: senão o
    /// catálogo segue achando a linha e a oferece de volta como nova. A mesma linha pode ter
    /// chegado com mais de um código (os apelidos) — guarda todos.</summary>
    private void GuardarEntreAsIgnoradas(long id)
    {
        try
        {
            // Two keys are written per code, "apagado:" and "conhecido:". UNION merges the
            // entry's own external id with its aliases and drops duplicates. A code already
            // stored is kept by OR IGNORE.
            foreach (var letra in new[] { "apagado:", "conhecido:" })
                Dapper.SqlMapper.Execute(_conn,
                    "INSERT OR IGNORE INTO of_linha_ignorada(chave, criado_em) " +
                    "SELECT @p || ide, @agora FROM (SELECT id_externo AS ide FROM lancamento WHERE id=@id AND id_externo IS NOT NULL " +
                    "UNION SELECT id_externo FROM lancamento_id_externo_apelido WHERE lancamento_id=@id)",
                    new { p = letra, agora = DateTimeOffset.UtcNow.ToString("O"), id });
        }
        catch (SqliteException e) when (e.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)) { /* base sem OF integrado */ }
    }

    /// <summary>Restaura os dependentes do lançamento, apontando para o id novo dele, e tira os
    /// códigos dos apelidos da lista de linhas ignoradas.</summary>
    private void RestaurarRetrato(BRABELIX.App.Services.RelacionamentosDoLancamento.Retrato rt, long novoId)
    {
        new BRABELIX.App.Services.RelacionamentosDoLancamento(_conn).Restaurar(rt, novoId);
        foreach (var a in rt.Apagadas.Where(a => a.Tabela == "lancamento_id_externo_apelido"))
            if (a.Linha.TryGetValue("id_externo", out var cod) && cod is string code)
                try { Dapper.SqlMapper.Execute(_conn, "DELETE FROM of_linha_ignorada WHERE chave=@c", new { c = "apagado:" + code }); }
                catch (SqliteException e) when (e.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)) { }
    }
    /// <summary>Motivo de bloqueio da transferência origem→destino, ou null se pode.
    /// Cruzamento de moedas bloqueado até existir cotação — evita conta em BRL contaminada.</summary>
    public string? MotivoBloqueio(long origemId, long destinoId)
    {
        // The same-account check comes first, so no lookup is made for it.
        if (origemId == destinoId) return "Origem e destino não podem ser a mesma conta.";
        var o = _contas.Obter(origemId);
        var d = _contas.Obter(destinoId);
        if (o is null || d is null) return "Conta inexistente.";
        // Any currency mismatch blocks the transfer. Same currency with both accounts present
        // returns null.
        if (o.Moeda != d.Moeda)
            return $"Contas em moedas diferentes ({o.Moeda} × {d.Moeda}): transferência indisponível nesta versão.";
        return null;
    }
    /// <summary>Conferência em lote: marca/desmarca o "bate com o extrato" de vários lançamentos
    /// de uma vez (mês inteiro conferido de uma vez — a mão de obra da conciliação). Só mexe no
    /// campo conciliado.</summary>
    public void ConciliarEmLote(System.Collections.Generic.IReadOnlyList<long> ids, bool conferido)
    {
        try
        {
            ExigirEscrita();
            int mudados = 0;
            foreach (var id in ids)
            {
                var l = _lanc.Obter(id);
                // Missing ids and entries already in the wanted state are skipped. They end up in
                // jaEstavam: 10 ids with 7 changed gives "3 já estavam assim".
                if (l is null || l.Conciliado == conferido) continue;
                _lanc.DefinirConciliado(id, conferido);
                mudados++;
            }
            Recarregar();
            int jaEstavam = ids.Count - mudados;
            ResultadoLancamento = conferido
                ? $"{Plural.De(mudados, "lançamento marcado como conferido", "lançamentos marcados como conferidos")} — {(mudados == 1 ? "bate" : "batem")} com o extrato."
                  + (jaEstavam > 0 ? $" {jaEstavam} já {(jaEstavam == 1 ? "estava" : "estavam")} assim." : "")
                : $"{Plural.De(mudados, "lançamento voltou", "lançamentos voltaram")} a não conferido{(mudados == 1 ? "" : "s")}."
                  + (jaEstavam > 0 ? $" {jaEstavam} já {(jaEstavam == 1 ? "estava" : "estavam")} assim." : "");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
        catch (Exception ex) { ResultadoLancamento = "Não deu para mudar a conferência em lote: " + MensagemDeErroDaBase.Para(ex, "gravação"); OnPropertyChanged(nameof(ResultadoLancamento)); }
    }

    /// <summary>Exclui em lote os lançamentos avulsos selecionados, pedindo um segundo clique para
    /// confirmar. Transferência e parcelas ficam fora do lote (saem uma a uma, pela linha).</summary>
    public bool ExcluirEmLote(System.Collections.Generic.IReadOnlyList<long> ids)
    {
        try
        {
            ExigirEscrita();
            var selecionados = ids.Select(id => _lanc.Obter(id)).Where(l => l is not null)
                .Select(l => l!).ToList();
            var avulsos = selecionados.Where(l => l.TransferenciaId is null
                && l.ParcelaId is null && l.CompraParceladaId is null).ToList();
            // The skipped count includes ids that no longer exist, not only transfers and
            // installments. For example, 5 ids with 3 standalone entries gives " 2 ficam: ...".
            string pulados = avulsos.Count == ids.Count ? "" : $" {ids.Count - avulsos.Count} {(ids.Count - avulsos.Count == 1 ? "fica" : "ficam")}: transferência e parcelas (de financiamento ou de compra parcelada) saem uma a uma, pela linha.";
            if (avulsos.Count == 0)
            {
                _excluirLotePendente = null;
                ResultadoLancamento = "Nenhum dos selecionados sai em lote." + pulados;
                OnPropertyChanged(nameof(ResultadoLancamento));
                return true;
            }
            int conciliados = avulsos.Count(l => l.Conciliado);
            // This is a two-click confirmation. The first call stores the ids and returns false.
            // Only a second call with the same ids, in the same order, deletes. Any other
            // selection restarts the confirmation.
            if (_excluirLotePendente is null || !_excluirLotePendente.SequenceEqual(ids))
            {
                _excluirLotePendente = ids.ToList();
                ResultadoLancamento = $"Excluir {Plural.De(avulsos.Count, "lançamento", "lançamentos")}?"
                    + (conciliados == 1 ? " 1 está CONCILIADO — foi conferido contra o extrato." : conciliados > 1 ? $" {conciliados} estão CONCILIADOS — foram conferidos contra o extrato." : "")
                    + pulados
                    + " Clique em «Excluir os selecionados» de novo para excluir; depois dá para desfazer.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return false;
            }
            _excluirLotePendente = null;
            // Excluir uma BAIXA solta reabre o compromisso — avisado, para o usuário não julgar
            // inexistente a parcela que dava baixa.
            int baixas = avulsos.Count(l => _prev.BaixadoPor(l.Id) is not null);
            _dependentesDoLote = new Dictionary<long, DependentesDoExcluido>();
            // Excluir o lote inteiro OU nada — sem a transação, um erro no meio deixava lançamentos
            // sumidos sem "Desfazer" utilizável.
            var retratosDoLote = new Dictionary<long, RelacionamentosDoLancamento.Retrato>();
            BRABELIX.Data.Infra.Atomico.Executar(_conn, "excluir_lote", () =>
            {
                var rels = new RelacionamentosDoLancamento(_conn);
                foreach (var l in avulsos) { GuardarEntreAsIgnoradas(l.Id); retratosDoLote[l.Id] = rels.ApagarJunto(l.Id); _lanc.Excluir(l.Id); }
            });
            // The snapshots are published only after the whole batch committed. If the batch
            // fails, no partial undo state is left.
            _retratosDoLote = retratosDoLote;
            Recarregar();
            _loteExcluido = avulsos;
            OnPropertyChanged(nameof(PodeDesfazerExclusao));
            ResultadoLancamento = $"{Plural.De(avulsos.Count, "lançamento excluído", "lançamentos excluídos")}."
                + pulados
                + (baixas > 0 ? $" {baixas} eram a BAIXA de compromissos — eles REABRIRAM na agenda." : "")
                + BRABELIX.App.Services.RelacionamentosDoLancamento.Voz(retratosDoLote.Values)
                + " Para trazê-los de volta, clique em «Desfazer a exclusão»."
                + string.Concat(avulsos.Select(l => l.Data.Substring(0, 7)).Distinct().OrderBy(m => m, StringComparer.Ordinal)
                    .Select(m => AlertaDeApuracaoGravada(m + "-01")).Distinct());
            OnPropertyChanged(nameof(ResultadoLancamento));
            return true;
        }
        catch (Exception ex) { ResultadoLancamento = "Não deu para excluir em lote: " + MensagemDeErroDaBase.Para(ex, "gravação"); OnPropertyChanged(nameof(ResultadoLancamento)); return false; }
    }
    /// <summary>Aplica a mesma categoria a vários lançamentos do extrato (seleção múltipla — a
    /// mão de obra de classificar centenas de linhas importadas uma a uma). Com «ensinar a regra»
    /// marcado, a descrição normalizada de cada linha vira regra de categoria desta conta, e as
    /// próximas importações com essa descrição já chegam com ela.</summary>
    public void AplicarCategoriaEmLote(System.Collections.Generic.IReadOnlyList<long> ids, long categoriaId)
    {
        try
        {
            ExigirEscrita();
            int aplicados = 0, puladosTransf = 0, aplicadosDividido = 0;
            var arrumados = new List<string>();
            string? guardaTransf = null;
            string? codigoDaCategoria = _conn.ExecuteScalar<string>(
                "SELECT codigo FROM categoria WHERE id = @categoriaId", new { categoriaId });
            // The batch accumulators are reset before the loop, so the summary texts further down
            // reflect only this call.
            IniciarDividendoNoLote();
            IniciarEmprestimoNoLote();
            int viraramDividendo = 0;
            // Ordinal set: lines with the same normalized description produce one rule. Rules come
            // only from lines that actually received the category.
            var descricoesParaRegra = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                var l = _lanc.Obter(id);
                // A transfer between the company and a partner is handed to its own service before
                // the general rule below would skip it. This only happens when the category has a
                // code.
                if (l is not null && l.TransferenciaId is not null && codigoDaCategoria is not null)
                {
                    var eee = new EntreEmpresaESocioService(_conn);
                    if (eee.OpcoesDaLinha(id) is not null)
                    {
                        var (arrumou, voz) = eee.Classificar(id, codigoDaCategoria);
                        if (arrumou) arrumados.Add(voz);
                        else { guardaTransf ??= voz; puladosTransf++; }
                        continue;
                    }
                }
                // Transferência e parcela de financiamento não recebem categoria por aqui.
                if (l is null || l.TransferenciaId is not null || l.ParcelaId is not null) { puladosTransf++; continue; }
                // Split entries keep the categories of their parts and are counted separately.
                if (_partes.EstaDividido(id)) { aplicadosDividido++; continue; }
                _lanc.Atualizar(l with { CategoriaId = categoriaId });
                aplicados++;
                DividendoNoLote(id, categoriaId, l.Valor);
                EmprestimoNoLote(id, categoriaId, l.Valor);
                if (EmprestimoTomadoDaCelula(id, categoriaId, l.Valor).Length > 0) viraramDividendo++;
                if (Tronco.EnsinarRegraNoLote)
                {
                    var nd = RegraDeCategoriaRepository.Normalizar(l.Descricao);
                    if (nd is { Length: > 0 }) descricoesParaRegra.Add(nd);
                }
            }
            // Rules are written after the loop, once per description, for this account.
            foreach (var nd in descricoesParaRegra)
                _regras.Definir(nd, categoriaId, ContaId);
            Recarregar();
            // If the category is not in the loaded list, the text falls back to "a categoria".
            var nome = CategoriasDoLancamento.FirstOrDefault(c => c.Id == categoriaId)?.Nome.Trim() ?? "a categoria";
            ResultadoLancamento = $"{Plural.De(aplicados, "lançamento", "lançamentos")} {(aplicados == 1 ? "recebeu" : "receberam")} a categoria «{nome}»."
                + (descricoesParaRegra.Count > 0 ? $" {Plural.De(descricoesParaRegra.Count, "regra guardada", "regras guardadas")}: as próximas importações com essas descrições já chegam com ela (Cadastros, «Regras de categoria», para desfazer)." : "")
                + (arrumados.Count > 0 ? $" Entre a empresa e o sócio: {string.Join("; ", arrumados)}." : "")
                + (guardaTransf is not null ? $" Uma transferência entre a empresa e o sócio ficou como estava: {guardaTransf}." : "")
                + (puladosTransf > 0 && guardaTransf is null ? $" {puladosTransf} ficaram como estavam: transferência e parcela de financiamento não recebem categoria (entre a empresa e o sócio, use «PJ — sócios e capital» ou «Minhas empresas»)." : "")
                + (aplicadosDividido > 0 ? $" {aplicadosDividido} ficaram como estavam: estão divididos em partes, e a categoria é a de cada parte (edite a divisão na linha)." : "")
                + VozDoDividendoNoLote(categoriaId)
                + VozDoEmprestimoNoLote()
                + (viraramDividendo > 0 ? $" {Plural.De(viraramDividendo, "linha ficou", "linhas ficaram")} na categoria do empréstimo sem a ligação: {(viraramDividendo == 1 ? "está" : "estão")} em Lançamentos › Para revisar; edite cada uma (Editar) para registrar o empréstimo ou dar a baixa da parcela." : "");
            OnPropertyChanged(nameof(ResultadoLancamento));
        }
        catch (Exception ex) { ResultadoLancamento = "Não deu para aplicar a categoria em lote: " + MensagemDeErroDaBase.Para(ex, "gravação"); OnPropertyChanged(nameof(ResultadoLancamento)); }
    }
}
