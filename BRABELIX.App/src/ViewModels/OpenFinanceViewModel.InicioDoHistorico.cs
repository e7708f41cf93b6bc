using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    public RelayCommand ExcluirPendentesSumidasCommand => _cmdExcluirPendentesSumidasCommand ??= new RelayCommand(() => {
        // If writing is barred, the command stops before touching anything and shows the reason as
        // the database gives it.
        try { ExigirEscrita(); } catch(Exception ex) { AvisoDoFim = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        var lanc = new LancamentoRepository(_conn);
        var excluidas = 0; var puladas = 0; var falhas = 0;
        String? erroFundo = null;
        foreach (var (id, _) in _pendentesSumidas) {
            // An id whose entry no longer exists is skipped without being counted.
            var l = lanc.Obter(id); if (l == null) continue;
            // Uma pendente que passou a estar conferida com o extrato ou que
            // virou uma das pontas de uma transferência não se apaga em massa:
            // foge deste trilho e fica para a revisão humana.
            if (l.Conciliado || l.TransferenciaId != null) { puladas++; continue; }
            try {
                // Os vínculos do detetor saem antes do lançamento, e a pendente
                // sai junto, tudo numa só operação.
                Atomico.Executar(_conn, "pendente_sumida", () => {
                    _conn.Execute("DELETE FROM evento_aplicacao WHERE lancamento_id=@id", new { id });
                    lanc.Excluir(id);
                    _conn.Execute("DELETE FROM of_pendente WHERE lancamento_id=@id", new { id });
                });
                excluidas++;
            } catch (SqliteException ex) {
                // Um erro do banco interrompe a exclusão e é mostrado como o
                // banco o descreve, em vez de virar só mais uma falha na conta.
                erroFundo = MensagemDeErroDaBase.Para(ex, "gravação");
                break;
            } catch (Exception) { falhas++; }
        }
        // The list is cleared even after an early stop, so entries left behind are no longer
        // offered for bulk deletion.
        _pendentesSumidas.Clear();
        AvisoDoFim = BRABELIX.App.Services.Plural.De(excluidas, "compra pendente cancelada saiu", "compras pendentes canceladas saíram") + " do cartão." + (puladas > 0 ? $" {puladas} ficaram: já estavam conferidas com o extrato (ou viraram transferência)." : "")
            + (falhas > 0 ? " " + BRABELIX.App.Services.Plural.De(falhas, "ficou porque tem etiqueta ou outro vínculo", "ficaram porque têm etiqueta ou outro vínculo") + ": tire no extrato do cartão e exclua por lá." : "")
            + (erroFundo == null ? "" : " A exclusão parou: " + erroFundo);
        OnPropertyChanged(nameof(PodeExcluirPendentesSumidas));
        OnPropertyChanged(nameof(RotuloExcluirSumidas));
        var c0 = ContaSelecionada;
        if (c0 != null) AtualizarSituacao(c0);
    });
    private String TextoDasPendentes()
        => (_pendentesDoCartao.Count > 0
                ? " · " + BRABELIX.App.Services.Plural.De(_pendentesDoCartao.Count, "compra pendente", "compras pendentes") + " do cartão entram na fatura em formação" : "")
            + (_pendentesDeContaDeFora > 0
                ? " · " + BRABELIX.App.Services.Plural.De(_pendentesDeContaDeFora, "pendente", "pendentes") + " da conta ficam de fora até liquidar" : "");

    /// <summary>Uma data sem hora, ou com hora 00:00 ou 03:00 (sem fuso, em UTC
    /// ou com deslocamento zero), conta só como a data.</summary>
    public static Boolean SoAData(String? iso)
        => iso == null || iso.Length <= FolgaDoTrazerTudoDias
           || System.Text.RegularExpressions.Regex.IsMatch(
                iso.Substring(FolgaDoTrazerTudoDias),
                @"^T0[03]:00:00(\.0+)?(Z|[+-]00:?00)?$");

    /// <summary>
    /// Whitespace runs collapse to single spaces and the text is upper-cased invariantly, so "  pix
    /// recebido" and "PIX RECEBIDO" compare equal.
    /// </summary>
    private static String NormaDoHistorico(String? s)
        => String.Join(' ', (s ?? "").Split((Char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>A instituição manda o mesmo lançamento em duas formas: viram dois
    /// e o saldo fecha por folga. Reparo dos dados a pedido da tela: apaga a forma
    /// que ninguém classificou nem conferiu e apelida o id externo dela para o
    /// lançamento que fica. Quem já tem algum vínculo não é apagado.</summary>
    private Int32 RepararGemeas(Int64 destino)
    {
        // This resolves an external id to an entry of the destination account, either directly or
        // through an alias. When several match, the lowest id wins, so the result is stable.
        Int64? Lanc(String ide) => _conn.ExecuteScalar<Int64?>(
            "SELECT id FROM lancamento WHERE conta_id=@destino AND (id_externo=@ide OR id IN (SELECT lancamento_id FROM lancamento_id_externo_apelido WHERE id_externo=@ide)) ORDER BY id LIMIT 1",
            new { destino, ide });
        // An entry counts as untouched only when every link column is null, it is not reconciled,
        // its note is blank after trimming, and it has no splits or tags.
        Boolean Intocada(Int64 id) => _conn.ExecuteScalar<Int64>(
            @"SELECT count(*) FROM lancamento l WHERE l.id=@id
              AND l.transferencia_id IS NULL AND l.anexo_id IS NULL AND l.parcela_id IS NULL
              AND l.bem_id IS NULL AND l.compra_parcelada_id IS NULL AND COALESCE(l.conciliado,0)=0
              AND COALESCE(trim(l.observacao),'')=''
              AND NOT EXISTS(SELECT 1 FROM lancamento_parte p WHERE p.lancamento_id=l.id)
              AND NOT EXISTS(SELECT 1 FROM lancamento_tag g WHERE g.lancamento_id=l.id)", new { id }) == 1;
        // There is nothing to repair without known twin pairs, and nothing is written while
        // writing is barred.
        if (_gemeasDaInstituicao.Count == 0 || Barrado(out _)) return 0;
        String agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        Int32 removidas = 0;
        foreach (var (a, b) in _gemeasDaInstituicao) {
            var ida = Lanc(a); var idb = Lanc(b);
            if (idb != null) {
                // The first form is deleted only if it resolves to a different entry than the
                // second and has no link of any kind. Otherwise both entries stay and only the
                // alias below is added.
                if (ida != null && ida != idb && Intocada(ida.Value)) {
                    _conn.Execute("DELETE FROM lancamento_id_externo_apelido WHERE lancamento_id=@dd", new { dd = ida.Value });
                    _conn.Execute("DELETE FROM lancamento WHERE id=@dd AND transferencia_id IS NULL", new { dd = ida.Value });
                    removidas++;
                }
                // The alias is written even when nothing was deleted, so a later read of the first
                // external id lands on the kept entry. INSERT OR IGNORE makes repeating the repair
                // harmless.
                _conn.Execute("INSERT OR IGNORE INTO lancamento_id_externo_apelido(id_externo, lancamento_id, criado_em) VALUES(@ide, @kk, @agora)",
                    new { ide = a, kk = idb.Value, agora });
            } else if (ida != null) {
                _conn.Execute("INSERT OR IGNORE INTO lancamento_id_externo_apelido(id_externo, lancamento_id, criado_em) VALUES(@ide, @d2, @agora)",
                    new { ide = b, d2 = ida.Value, agora });
            }
        }
        return removidas;
    }

    /// <summary>A partir de quando trazer o extrato da conta.</summary>
    public IReadOnlyList<String> OpcoesDeInicio => new[]
    {
        "Início deste mês",
        AnoDaDeclaracao is { } adec
            ? $"Desde a declaração (01/01/{adec + 1})"
            : $"Início do ano (01/01/{_hojeIso.Substring(0, 4)})",
        $"Desde o corte da implantação ({InicioDaCargaInicial():dd/MM/yyyy})",
        "Só a partir de hoje",
        "Uma data que eu informo",
    };

    /// <summary>O ano-calendário da última declaração importada, se existe: a
    /// base dela passa a ser 31/12 daquele ano.</summary>
    public Int32? AnoDaDeclaracao
    {
        get
        {
            try
            {
                // The max over text picks the latest year only while all years have the same
                // width.
                var l = _conn.ExecuteScalar<String?>("SELECT max(layout) FROM origem_import WHERE tipo='dirpf' AND layout LIKE 'dirpf:%'");
                // The layout has the form "dirpf:<year>", and the year after the prefix is the
                // filing year. The calendar year is one less, so "dirpf:2024" gives 2023. A
                // malformed suffix gives null.
                if (l is { Length: > 6 } s && Int32.TryParse(s.Substring(6),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var ano)) return ano - 1;
                return null;
            }
            catch (SqliteException) { return null; }
        }
    }

    /// <summary>Um aviso do que a escolha pode fazer em pares com a declaração:
    /// um período que cai dentro de um ano já fechado pela declaração soma os
    /// movimentos daquele ano à base.</summary>
    public String AvisoDaEscolha
    {
        get
        {
            if (AnoDaDeclaracao is not { } ano) return "";
            // Any start before 1 January of the year after the declared year overlaps the declared
            // balance and triggers the warning.
            var corte = new DateTime(ano + 1, 1, 1);
            if (InicioDaEscolha() >= corte) return "";
            return $"Atenção: a sua base começa em 31/12/{ano}, pela declaração. Trazer de antes de 01/01/{ano + 1} põe na base movimentos de {ano} que a "
                + $"declaração já resume no saldo de 31/12. Para as contas novas, prefira «Desde a declaração (01/01/{ano + 1})».";
        }
    }
    public Boolean TemAvisoDaEscolha => AvisoDaEscolha.Length > 0;
    public String DataInformada
    {
        get
        {
            // An empty value is treated as not yet loaded and is read from preferences on each
            // access until something non-empty arrives.
            if (_dataInformada.Length == 0)
            {
                try { _dataInformada = new PreferenciaRepository(_conn).Obter("of.inicio_data") ?? ""; }
                catch (SqliteException) { }
            }
            return _dataInformada;
        }
        set
        {
            // Nothing is notified or saved when the trimmed value equals the current one.
            if (!SetProperty(ref _dataInformada, (value ?? "").Trim())) return;
            OnPropertyChanged(nameof(TemDataInformada));
            OnPropertyChanged(nameof(AvisoDaEscolha));
            OnPropertyChanged(nameof(TemAvisoDaEscolha));
            if (Barrado(out _)) return;
            try { new PreferenciaRepository(_conn).Definir("of.inicio_data", _dataInformada); }
            catch (SqliteException) { }
        }
    }
    public Boolean TemDataInformada => InicioEscolhido == 4;

    public Int32 InicioEscolhido
    {
        get
        {
            if (_inicioEscolhido != null) return _inicioEscolhido.Value;
            try
            {
                var repo = new PreferenciaRepository(_conn);
                var lido = repo.Obter(ChaveDoInicioPadrao);
                // A stored value outside 0..4 or unreadable falls back to 1 with a declaration and
                // to 2 without one. A read error also falls back to 2.
                _inicioEscolhido = Int32.TryParse(lido, out var v) && v is >= 0 and <= 4 ? v
                    : (AnoDaDeclaracao != null ? 1 : 2);
            }
            catch (SqliteException) { _inicioEscolhido = 2; }
            return _inicioEscolhido.Value;
        }
        set
        {
            // Out-of-range and unchanged values are ignored, so nothing is notified or saved.
            if (value is < 0 or > 4 || value == InicioEscolhido) return;
            _inicioEscolhido = value;
            OnPropertyChanged(nameof(InicioEscolhido));
            OnPropertyChanged(nameof(TemDataInformada));
            OnPropertyChanged(nameof(AvisoDaEscolha));
            OnPropertyChanged(nameof(TemAvisoDaEscolha));
            // While writing is barred, the choice changes only in memory.
            if (Barrado(out _)) return;
            try { new PreferenciaRepository(_conn).Definir(ChaveDoInicioPadrao, value.ToString(CultureInfo.InvariantCulture)); }
            catch (SqliteException) { }
        }
    }

    public String AvisoDoInicio =>
        "A instituição pode não entregar tudo desde o início escolhido: muitas guardam menos histórico. " +
        "O que vier entra, e o BRABELIX diz desde quando chegou. Vale para as contas que ainda não foram importadas. " +
        "Com a declaração do IRPF importada, a conta começa em 01/01, no dia seguinte ao saldo declarado em 31/12, " +
        "que é o ponto de partida; se o saldo que a instituição informa divergir do declarado, a diferença " +
        "aparece na conferência para você decidir, nada é ajustado em silêncio. " +
        "Se a conta já tem lançamentos (à mão ou de extrato), começa no último deles, e o que se repetir casa sem duplicar. " +
        "Sem a declaração, o saldo inicial é calculado pelo saldo que a instituição informa hoje.";

    public DateTime InicioDaCargaInicial()
    {
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        String? corte = null;
        try { corte = new ConferenciaDaImplantacao(_conn, _hojeIso).Corte(); } catch (SqliteException) { }
        // The day after the implantation cutoff is used only if that cutoff is before today.
        // Otherwise the start is 1 January of the current year.
        return DateTime.TryParseExact(corte, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var c) && c < hoje
            ? c.AddDays(1) : new DateTime(hoje.Year, 1, 1);
    }

    private DateTime InicioDaEscolha()
    {
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        switch (InicioEscolhido)
        {
            // Options 1 to 3 follow the order of OpcoesDeInicio. Option 0 and any other value fall
            // to the first day of this month.
            case 1: return AnoDaDeclaracao is { } a ? new DateTime(a + 1, 1, 1) : new DateTime(hoje.Year, 1, 1);
            case 2: return InicioDaCargaInicial();
            case 3: return hoje;
            // A typed date that does not parse as dd/MM/yyyy, or lies after today, falls back to
            // the first day of this month.
            case 4: return DateTime.TryParseExact(DataInformada, "dd/MM/yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var c) && c <= hoje ? c
                    : new DateTime(hoje.Year, hoje.Month, 1);
            default: return new DateTime(hoje.Year, hoje.Month, 1);
        }
    }

    /// <summary>O início que a prévia mostra para uma conta: o da escolha, ou o
    /// guardado da conta de destino quando ele é posterior.</summary>
    public DateTime InicioDaPrevia(ConexaoOfVM item, ContaOfVM conta)
    {
        DateTime esseInicio = InicioDaEscolha();
        Int64? destino2 = Importacao.ContaLembradaDe(ChaveDe(item, conta));
        // The stored start replaces the chosen one only when it is later.
        if (destino2 is { } destino && InicioGuardado(destino) is { } informado && informado > esseInicio)
            return informado;
        return esseInicio;
    }

    /// <summary>O início guardado desta conta por uma leitura anterior, se houver.</summary>
    private DateTime? InicioGuardado(Int64 destino)
    {
        try
        {
            return DateTime.TryParseExact(new PreferenciaRepository(_conn).Obter("of.inicio." + destino),
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var g)
                ? g : null;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>O início do pedido de uma conta: o guardado, se houver; nenhum
    /// quando a conta já tem lançamentos do Open Finance. Sem saldo de 31/12 e com
    /// um primeiro dia sem histórico próprio, vale o menor entre ele e 01/01 do
    /// ano da base. Senão vale o mais tarde entre o dia seguinte ao saldo de 31/12
    /// e três dias antes do último lançamento da conta, ou a escolha da tela. O
    /// início calculado fica guardado.</summary>
    private DateTime? InicioDoControle(Int64 destino)
    {
        // Once computed, the start is stored per account and reused on every later read.
        DateTime? guardado = InicioGuardado(destino);
        if (guardado != null) return guardado;
        // Once the account holds any entry whose external id, or an alias of it, starts with
        // "of:", no start is computed or stored. The request then carries no start of its own.
        if (_conn.ExecuteScalar<Int64>(
                "SELECT count(*) FROM lancamento l WHERE l.conta_id=@destino AND (l.id_externo LIKE 'of:%' OR EXISTS (SELECT 1 FROM lancamento_id_externo_apelido a WHERE a.lancamento_id = l.id AND a.id_externo LIKE 'of:%'))",
                new { destino }) > 0)
            return null;
        DateTime? anterior = DateTime.TryParseExact(_conn.ExecuteScalar<String?>(
                "SELECT max(data) FROM lancamento WHERE conta_id=@destino AND descricao LIKE 'Saldo em 31/12/%' AND categoria_id = (SELECT id FROM categoria WHERE codigo=@c)",
                new { destino, c = "V2-11-05-02" }),
            "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var corte) ? corte.AddDays(1) : null;
        if (anterior == null)
        {
            String? escolhido = new ConciliacaoDoOpenFinance(_conn).PrimeiroSemHistoricoProprio(destino);
            if (escolhido != null && DateTime.TryParseExact(escolhido, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var horizonte))
            {
                Int32 anoHoje = Int32.Parse(_hojeIso.Substring(0, 4), CultureInfo.InvariantCulture);
                // With no year-end balance, the floor is the earlier of the first day the account
                // has no history of its own and 1 January of the year after the last declaration,
                // capped at the current year. For example, a declaration for 2023 read in 2025
                // gives 01/01/2024, and a first day of 2024-03-10 still yields 01/01/2024.
                var garantido = new DateTime(AnoDaDeclaracao is { } ano && ano + 1 <= anoHoje ? ano + 1 : anoHoje, 1, 1);
                var piso = horizonte < garantido ? horizonte : garantido;
                Guardar(piso);
                return piso;
            }
        }
        if (DateTime.TryParseExact(_conn.ExecuteScalar<String?>(
                "SELECT max(data) FROM lancamento WHERE conta_id=@destino AND COALESCE(categoria_id,0) <> COALESCE((SELECT id FROM categoria WHERE codigo=@c),0) AND " + DataCalendario.SqlLente("data"),
                new { destino, c = "V2-11-05-02" }),
            "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ultimo))
        {
            // Going back three days before the last non-opening entry lets the first read overlap
            // what is already in the account. The existing entries then match instead of leaving a
            // gap. A later year-end cutoff wins over this trailer.
            var trailer = ultimo.AddDays(-3);
            anterior = anterior is { } q && q > trailer ? q : trailer;
        }
        DateTime inicio = anterior ?? InicioDaEscolha();
        Guardar(inicio);
        return inicio;

        void Guardar(DateTime inicio)
        {
            if (Barrado(out _)) return;
            try { new PreferenciaRepository(_conn).Definir("of.inicio." + destino, inicio.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            catch (SqliteException) { }
        }
    }

    public static String ChaveDoHistoricoPedido(long destino) => "of.historico_desde." + destino;

    private DateTime? HistoricoPedido(Int64 destino)
    {
        try
        {
            return DateTime.TryParseExact(new PreferenciaRepository(_conn).Obter(ChaveDoHistoricoPedido(destino)),
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : null;
        }
        catch (SqliteException) { return null; }
    }

    public String RecuarInicio(Int64 destino, DateTime desde)
    {
        ExigirEscrita();
        DateTime hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (desde > hoje) return "A data do histórico não pode ser depois de hoje.";
        String nome = _conn.ExecuteScalar<String?>("SELECT nome FROM conta WHERE id=@destino", new { destino }) ?? "a conta";
        String iso = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        DateTime? atual = InicioGuardado(destino);
        // When the stored start is already on or before the requested day, nothing is deleted.
        // Only the history request is recorded, and opening entries stay as they are.
        if (atual is DateTime a && a <= desde)
        {
            // A conta já começa no dia pedido ou antes: o início guardado fica e
            // só o pedido de histórico muda.
            new PreferenciaRepository(_conn).Definir(ChaveDoHistoricoPedido(destino), iso);
            return $"«{nome}» já começa em {a:dd/MM/yyyy}: a leitura desta conta pede de novo à instituição tudo desde {desde:dd/MM/yyyy}; o que já está na conta casa sem duplicar.";
        }
        CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
        var apagadas = new List<String>();
        using (var tx = _conn.BeginTransaction())
        {
            // The query uses ToList, so the rows are read fully before the deletes touch the same
            // table inside the transaction. Only institution-reported opening balances dated on or
            // after the new start are removed.
            foreach (var (id, dia, valor) in _conn.Query<(Int64 Id, String Data, String Valor)>(
                "SELECT id AS Id, data AS Data, valor AS Valor FROM lancamento WHERE conta_id=@destino AND descricao=@d AND data >= @iso AND categoria_id = (SELECT id FROM categoria WHERE codigo=@c)",
                new { destino, d = "Saldo inicial informado pela instituição", iso, c = "V2-11-05-02" }, tx).ToList())
            {
                // Absorption rows that point at the anchor go first, in the same transaction, so
                // none is left pointing at a deleted entry.
                _conn.Execute("DELETE FROM saldo_inicial_absorvido WHERE ancora_id=@id", new { id }, tx);
                _conn.Execute("DELETE FROM lancamento WHERE id=@id", new { id }, tx);
                // The stored value is parsed invariantly but shown in pt-BR format. For example,
                // "1234.5" on "2024-02-01" reads "1.234,50 em 01/02/2024".
                apagadas.Add($"{Decimal.Parse(valor, CultureInfo.InvariantCulture).ToString("N2", ptBr)} em {dia.Substring(8, 2)}/{dia.Substring(5, 2)}/{dia.Substring(0, 4)}");
            }
            tx.Commit();
        }
        var prefs = new PreferenciaRepository(_conn);
        // Both keys get the same date, so the next read both starts and asks for history from
        // there.
        prefs.Definir("of.inicio." + destino, iso);
        prefs.Definir(ChaveDoHistoricoPedido(destino), iso);
        return $"«{nome}» passa a começar em {desde:dd/MM/yyyy}"
             + (apagadas.Count > 0 ? $": o saldo inicial informado pela instituição ({String.Join("; ", apagadas)}) saiu, e a abertura é refeita na véspera da data nova" : "")
             + ". A leitura desta conta traz o histórico desde lá; o que já está na conta casa sem duplicar"
             + (desde < new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-MesesDeHistorico)
                    ? $" (a instituição entrega até {MesesDeHistorico} meses; antes disso, o cartão usa as faturas que ela informa)"
                    : "")
             + "." + AvisoDeAntesDoCorte(desde);
    }

    /// <summary>Um período que começa até a data do corte da implantação passa
    /// por cima da abertura daquele dia, que já resume esses movimentos. O aviso
    /// diz a conseqüência no ato: o saldo inicial informado pela instituição é
    /// refeito na véspera do que se pediu, mas o saldo de abertura declarado
    /// permanece como está, então a conta pode divergir ali.</summary>
    public String AvisoDeAntesDoCorte(DateTime desde)
    {
        String? corte = null;
        try { corte = new ConferenciaDaImplantacao(_conn, _hojeIso).Corte(); } catch (SqliteException) { }
        // No warning is given when there is no readable cutoff or the requested date is after it.
        // A date equal to the cutoff does warn.
        if (!System.DateTime.TryParseExact(corte, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var c) || desde > c) return "";
        return $" Atenção: de {desde:dd/MM/yyyy} a {c:dd/MM/yyyy} o período passa por cima da abertura de {c:dd/MM/yyyy}, que já resume esses movimentos no saldo daquele dia. "
             + "O saldo inicial informado pela instituição é refeito na véspera da data nova; o saldo de abertura da declaração fica como está, então confira a conta depois da leitura.";
    }

    public String HistoricoDesde
    {
        get
        {
            // The default is 1 January of the year after the declared year, but never later than
            // the current year.
            if (string.IsNullOrEmpty(_historicoDesde))
            {
                var hoje = int.Parse(_hojeIso.Substring(0, 4), CultureInfo.InvariantCulture);
                _historicoDesde = $"01/01/{(AnoDaDeclaracao is { } d && d + 1 <= hoje ? d + 1 : hoje)}";
            }
            return _historicoDesde;
        }
        set => SetProperty(ref _historicoDesde, (value ?? "").Trim());
    }
    public Boolean TemHistoricoDesde { get => _temHistoricoDesde; private set => SetProperty(ref _temHistoricoDesde, value); }

}
