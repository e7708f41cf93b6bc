using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Dividendo de PJ. A Lei 15.270/2025 deu regra aos dividendos: isenção até R$ 50 mil por PJ no mês, com
/// retenção de 10% na fonte acima do limiar. O «E se» aplica a regra ao CENÁRIO informado; a apuração do mês
/// é a realidade — o que cada empresa de fato distribuiu, segundo as distribuições registradas na base, por
/// empresa e pelo declarante escolhido.
/// </summary>
public sealed class DividendoPjViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = new("pt-BR");
    private readonly DividendoPJMotor _motor = new();
    private readonly ApuracaoDividendoPjService? _ponte;
    private readonly SqliteConnection? _conn;

    /// <summary>O nome mostrado para uma distribuição que não tem declarante.</summary>
    public const string SemDeclarante = "sem declarante";

    public DividendoPjViewModel(SqliteConnection? conn = null, string? hojeIso = null)
    {
        // HojeDaTela.De(hojeIso) sets the starting competence. Passing a fixed ISO date pins
        // Ano/Mes to that date's month.
        var hoje = HojeDaTela.De(hojeIso);
        _ano = hoje.Year;
        _mes = hoje.Month;
        _conn = conn;
        // Without a connection there is no bridge service. ApurarMes then returns at once, and
        // only the typed «E se» scenario works.
        _ponte = conn is null ? null : new ApuracaoDividendoPjService(conn);
        RecarregarDeclarantes();
        RecarregarPjs();
    }

    /// <summary>Pessoas cadastradas como declarantes — ficam escolhíveis no topo. A lista é do cadastro; se a base
    /// não está aberta, fica vazia.</summary>
    public IReadOnlyList<DeclaranteOpcao> Declarantes { get; private set; } = Array.Empty<DeclaranteOpcao>();
    private DeclaranteOpcao? _declaranteEscolhido;

    public bool TemDeclarantes => Declarantes.Count > 0;
    public bool TemVariosDeclarantes => Declarantes.Count > 1;

    /// <summary>De quem são as distribuições registradas aqui e a quem se aplica o limite da retenção no mês.</summary>
    public DeclaranteOpcao? DeclaranteEscolhido
    {
        get => _declaranteEscolhido;
        set
        {
            // SetProperty returns false when the value is unchanged. That avoids cancelling an
            // edit and reloading when the same declarant is picked again.
            if (!SetProperty(ref _declaranteEscolhido, value)) return;
            if (EditandoId != null)
            {
                EditandoId = null;
                NotificarEdicao();
                DizerRegistro("O declarante mudou: a edição foi cancelada (nada foi alterado).");
            }
            RecarregarDistribuicoes();
            // Only a month already computed from the database is redone. A typed scenario (Atual)
            // has no declarant and is left alone.
            if (DoMes != null) ApurarMes(DoMes.Ano, DoMes.Mes);
        }
    }

    public string NotaDoTopo => TemDeclarantes
        ? "As distribuições registradas aqui ficam com este declarante."
        : "Nenhum declarante cadastrado: as distribuições ficam sem declarante. "
          + "Cadastre as pessoas em Cadastros › Pessoas e dependentes.";

    /// <summary>A apuração do mês é a do declarante escolhido: a retenção de 10% e o imposto informado nunca se
    /// misturam entre declarantes. A nota só aparece quando há mais de um.</summary>
    public string NotaDaApuracao => !TemVariosDeclarantes
        ? ""
        : "A apuração do mês é a do declarante escolhido no topo, empresa por empresa: o limite de 50 mil é de uma mesma "
          + "empresa para uma mesma pessoa. As distribuições sem declarante aparecem à parte, até a pessoa escolher de quem são.";

    public bool TemNotaDaApuracao => NotaDaApuracao.Length > 0;

    private void RecarregarDeclarantes()
    {
        if (_conn is null) return;
        // Any failure reading the register leaves the list empty, so the screen falls back to "no
        // declarant" instead of failing to open.
        try { Declarantes = new EspelhoDirpfService(_conn).Declarantes().Select(d => new DeclaranteOpcao(d.Id, d.Nome)).ToList(); }
        catch { Declarantes = Array.Empty<DeclaranteOpcao>(); }
        // The backing field is set directly, skipping the setter. That avoids its reload and
        // edit-cancel logic during construction; the constructor calls RecarregarPjs afterwards,
        // and a distribution list only exists once a company is chosen.
        _declaranteEscolhido = Declarantes.FirstOrDefault();
        foreach (var p in new[] { nameof(Declarantes), nameof(TemDeclarantes), nameof(TemVariosDeclarantes),
                                  nameof(DeclaranteEscolhido), nameof(NotaDoTopo), nameof(NotaDaApuracao), nameof(TemNotaDaApuracao) })
            OnPropertyChanged(p);
    }

    /// <summary>Nome de quem a distribuição está na tela: o declarante cadastrado, achado também fora da lista atual
    /// (uma distribuição pode ser de um declarante desativado — o nome continua saindo, nunca um número).</summary>
    private string NomeDoDeclarante(long? pessoaId)
    {
        // The in-memory list is checked first to avoid a query. The database lookup is the
        // fallback, for a person who is no longer in Declarantes; a missing row or a null name
        // falls back to SemDeclarante.
        if (pessoaId is { } id && Declarantes.FirstOrDefault(d => d.Id == id) is { } dec) return dec.Nome;
        if (pessoaId is { } qualquer && _conn is not null)
            return _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@q", new { q = qualquer }) ?? SemDeclarante;
        return SemDeclarante;
    }

    /// <summary>Quantas distribuições da empresa estão sem declarante (o aviso aparece quando há declarantes e alguma delas).</summary>
    public int QuantasSemDeclarante => Distribuicoes.Count(d => d.PessoaId is null);
    public bool TemSemDeclarante => TemDeclarantes && QuantasSemDeclarante > 0;

    /// <summary>O aviso do topo: só aparece quando há declarantes e alguma distribuição da empresa sem declarante.</summary>
    public string AvisoSemDeclarante => TemSemDeclarante
        ? $"{Plural.De(QuantasSemDeclarante, "distribuição desta empresa está", "distribuições desta empresa estão")}"
          + " sem declarante. Para cada uma, clique em Editar e depois em Gravar a edição: ela passa a ser do declarante escolhido no topo."
        : "";

    /// <summary>Leitura de um cenário informado — o «E se» (a base não muda).</summary>
    public ResultadoDividendoPJ? Atual { get; private set; }

    /// <summary>A realidade do mês apurada na base, empresa por empresa.</summary>
    public ApuracaoDividendoMes? DoMes { get; private set; }

    /// <summary>As empresas da apuração do mês, prontas para a tela.</summary>
    public IReadOnlyList<PjDoMesVM> PjsDoMes { get; private set; } = Array.Empty<PjDoMesVM>();

    public bool TemPonte => _ponte is not null;
    public bool TemCenario => Atual is not null;
    public bool TemMes => DoMes is not null;

    /// <summary>O mês a apurar — começa no mês de hoje.</summary>
    public int Ano
    {
        get => _ano;
        set => SetProperty(ref _ano, value);
    }
    public int Mes
    {
        get => _mes;
        set => SetProperty(ref _mes, value);
    }
    private int _ano;
    private int _mes;

    /// <summary>Apura o mês escolhido para o declarante escolhido no topo. Sem base aberta, nada acontece.</summary>
    public RelayCommand ApurarMesCommand => _cmdApurarMesCommand ??= new RelayCommand(() => ApurarMes(Ano, Mes));
    private RelayCommand? _cmdApurarMesCommand;

    /// <summary>A linha de cada empresa da apuração do mês: diz em uma frase se a distribuição ficou isenta
    /// (sem retenção) ou retida na fonte (10%), e deixa à vista a situação "retenção não informada".</summary>
    public static string VereditoDoMes(int ano, bool retencao, bool estoque, decimal irrf)
    {
        // The order matters. Pre-2026 stock is checked before the year, so a stock payout shows
        // its own reason even when the year is 2026 or later.
        if (!retencao)
            return estoque ? "Sem retenção: estoque pré-2026"
                 : ano >= 2026 ? "Isento: até R$ 50 mil no mês"
                 : "Sem retenção: a regra vale a partir de 01/2026";
        // Withholding that applies but has no IRRF typed (zero) is labelled as not informed rather
        // than hidden.
        return irrf > 0 ? "Retém 10% no mês" : "Retém 10% no mês (retenção não informada)";
    }

    /// <summary>
    /// Apura a competência na base: quanto cada empresa distribuiu no mês ao declarante escolhido e o que foi
    /// retido. Sem base aberta, nada acontece; em competência impossível, a tela mostra um aviso claro.
    /// </summary>
    public void ApurarMes(int ano, int mes)
    {
        if (_ponte is null) return;
        // An impossible competence clears both the month result and the scenario. The message is
        // stored so MensagemVazio can show it instead of the empty-month text.
        if (mes is < 1 or > 12 || ano is < 1900 or > 2100)
        {
            _competenciaImpossivel = $"Competência impossível ({mes:D2}/{ano}) — mês de 1 a 12, ano de 1900 a 2100.";
            DoMes = null;
            Atual = null;
            PjsDoMes = Array.Empty<PjDoMesVM>();
            foreach (var p in new[] { nameof(DoMes), nameof(SemDistribuicao), nameof(IrrfTotalFmt),
                nameof(MensagemVazio), nameof(OrigemTxt), nameof(TemAlertas), nameof(AlertasTxt), nameof(RetemNoMes),
                nameof(TemPilula), nameof(PilulaTxt) })
                OnPropertyChanged(p);
            Notificar();
            return;
        }
        // The flag is cleared before the query. A valid request therefore always replaces an
        // earlier impossibility message.
        _competenciaImpossivel = null;

        DoMes = _ponte.ApurarMes(ano, mes, DeclaranteEscolhido?.Id);
        // Leitura auxiliar do que está lançado na categoria em valor positivo — o vazio distingue "nenhuma PJ
        // distribuiu neste mês" de "há lançamento, mas ainda sem distribuição registrada aqui".
        // Recebimento em conta no exterior nunca é distribuição brasileira.
        _lancadoNoMes = LancadoNaCategoria(ano, mes);
        // A month result and a scenario are never on screen together. Apurar clears DoMes in the
        // same way.
        Atual = null;
        PjsDoMes = DoMes.Pjs.Select(p => new PjDoMesVM(
            p.Nome + (p.SemDeclarante && TemDeclarantes ? " (sem declarante)" : ""),
            p.ValorNoMes.ToString("N2", Br),
            VereditoDoMes(ano, p.Resultado.RetencaoNoMes, p.EstoquePre2026, p.Irrf),
            p.Irrf.ToString("N2", Br))).ToList();
        foreach (var p in new[] { nameof(DoMes), nameof(SemDistribuicao), nameof(IrrfTotalFmt),
            nameof(MensagemVazio), nameof(OrigemTxt), nameof(TemAlertas), nameof(AlertasTxt), nameof(RetemNoMes),
            nameof(TemPilula), nameof(PilulaTxt) })
            OnPropertyChanged(p);
        Notificar();
    }

    
    public bool SemDistribuicao => DoMes is null || DoMes.SemDistribuicao;

    /// <summary>O mês retém quando a retenção de 10% vale para alguma das empresas apuradas.</summary>
    public bool RetemNoMes => DoMes?.Pjs.Any(p => p.Resultado.RetencaoNoMes) == true;

    /// <summary>A pílula do resumo do mês apurado: «Sem retenção no mês» ou «Retém 10% no mês», com a ressalva
    /// quando nenhuma empresa retida trouxe o IRRF informado.</summary>
    public bool TemPilula => DoMes is not null && !DoMes.SemDistribuicao;
    public string PilulaTxt => !TemPilula ? ""
        : !RetemNoMes ? "Sem retenção no mês"
        : DoMes!.Pjs.Any(p => p.Resultado.RetencaoNoMes && p.Irrf > 0)
          ? "Retém 10% no mês"
          : "Retém 10% no mês (retenção não informada)";

    /// <summary>Alerta: PJ que distribuiu acima do limiar no mês sem nenhuma retenção informada.</summary>
    public bool TemAlertas => DoMes?.Pjs.Any(p => p.Alerta) == true;
    public string AlertasTxt => DoMes is null ? "" : string.Join(" · ", DoMes.Pjs.Where(p => p.Alerta)
        .Select(p => $"«{p.Nome}» distribuiu {p.ValorNoMes.ToString("N2", Br)} no mês — acima do limiar da retenção da "
                     + "Lei 15.270/2025 — e nenhuma retenção foi informada. Se a fonte pagadora reteve, transcreva o valor do informe; "
                     + "se ela é MEI ou lucro presumido, pode não haver retenção mesmo."));

    public string IrrfTotalFmt => DoMes is null ? "—" : DoMes.IrrfTotal.ToString("N2", Br);

    /// <summary>De onde vem o número da tela: da base (mês apurado) ou do que o usuário digitou.</summary>
    public string OrigemTxt => DoMes is not null
        ? $"{Plural.De(DoMes.Pjs.Count, "PJ", "PJs")} · {DoMes.Mes:D2}/{DoMes.Ano}"
        : "cenário informado à mão";

    /// <summary>O aviso de competência impossível, que toma o lugar da mensagem do mês vazio.</summary>
    private string? _competenciaImpossivel;

    /// <summary>O que está lançado na categoria de dividendo no mês apurado (null = fora da base).</summary>
    private (long Total, decimal Soma)? _lancadoNoMes;

    /// <summary>
    /// Texto do mês sem distribuição: a competência e, se houver, o diagnóstico do que está lançado na categoria.
    /// </summary>
    public string MensagemVazio
    {
        get
        {
            if (_competenciaImpossivel is { } impossivel) return impossivel;
            if (DoMes is null) return "Escolha o mês e apure.";
            string basta = $"Nenhuma distribuição registrada em {DoMes.Mes:D2}/{DoMes.Ano}.";
            // With no statement entries, or the count unavailable, only the base sentence is
            // shown.
            if (_lancadoNoMes is not { } at || at.Total == 0) return basta;
            return basta + " Há " + Plural.De(at.Total, "recebimento lançado", "recebimentos lançados") + " na categoria de dividendos neste mês, somando "
                         + at.Soma.ToString("N2", Br)
                         + ": registre a distribuição por empresa aqui para ver o limite de R$ 50 mil de cada uma.";
        }
    }

    /// <summary>O que está lançado na categoria de dividendo (valor positivo) no mês — contagem e soma —, para o diagnóstico.
    /// Recebimento em conta no exterior nunca conta. null = fora da base.</summary>
    private (long Total, decimal Soma)? LancadoNaCategoria(int ano, int mes)
    {
        if (_conn is null) return null;
        try
        {
            // Money is summed as REAL in SQLite, read back as double and rounded to 2 decimals.
            // The filter keeps positive values in the competence month (text prefix YYYY-MM),
            // excludes accounts abroad, and applies the date lens.
            var linhas = _conn.QuerySingle<(long Total, double Soma)>(
                "SELECT COUNT(*), COALESCE(SUM(CAST(l.valor AS REAL)),0) FROM lancamento_por_parte l "
              + "JOIN categoria c ON c.id=l.categoria_id WHERE c.tratamento='dividendo_pj' AND CAST(l.valor AS REAL) > 0 AND substr(l.data,1,7)=@m AND " + BRABELIX.Data.Domain.DataCalendario.SqlLente("l.data") + " AND " + DividendoDoExterior.SqlContaNoBrasil("l.conta_id"),
                new { m = $"{ano:D4}-{mes:D2}" });
            // The double is rounded to cents, e.g. 1234.5600000001 becomes 1234.56.
            return (linhas.Total, Math.Round((decimal)linhas.Soma, 2));
        }
        catch { return null; }
    }

    /// <summary>Lê o cenário informado e aplica o motor — cálculo quieto aqui; a tela lê Atual/IrrfFmt/RetencaoTxt/ExcedenteFmt.</summary>
    public void Apurar(CenarioDividendoPJ c)
    {
        Atual = _motor.Apurar(c);
        DoMes = null;
        PjsDoMes = Array.Empty<PjDoMesVM>();
        foreach (var p in new[] { nameof(DoMes), nameof(SemDistribuicao), nameof(IrrfTotalFmt),
            nameof(MensagemVazio), nameof(OrigemTxt), nameof(TemAlertas), nameof(AlertasTxt), nameof(RetemNoMes),
            nameof(TemPilula), nameof(PilulaTxt) })
            OnPropertyChanged(p);
        Notificar();
    }

    public string IrrfFmt => Atual is null ? "—" : Atual.Irrf.ToString("N2", Br);
    public string ExcedenteFmt => Atual is null ? "—" : Atual.ExcedenteRenda.ToString("N2", Br);
    public string RetencaoTxt => Atual is null ? "—"
        : Atual.RetencaoNoMes ? "Retém 10% no mês" : "Isento (≤ 50k por PJ)";

    private void Notificar()
    {
        foreach (var p in new[] { nameof(IrrfFmt), nameof(ExcedenteFmt), nameof(RetencaoTxt), nameof(TemCenario), nameof(TemMes), nameof(PjsDoMes) })
            OnPropertyChanged(p);
    }

    // ---- Cadastro de empresas + distribuição recebida (o dado que o motor precisa) ----
    // O «Apurar mês» pede a apuração a ApuracaoDividendoPjService e mostra o agregado do declarante escolhido
    // (e, à parte, as distribuições sem declarante).

    /// <summary>Uma opção do seletor de declarante.</summary>
    public sealed record DeclaranteOpcao(long Id, string Nome)
    {
        /// <summary>O que o seletor mostra: o nome bruto (sem tradução — são dados do usuário).</summary>
        public override string ToString() => Nome;
    }

    /// <summary>Uma opção do seletor de setor (o código é o do banco, o rótulo o da tela).</summary>
    public sealed record SetorOpcao(string Codigo, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>Uma opção do seletor de empresa da distribuição.</summary>
    public sealed record PjOpcao(long Id, string Nome)
    {
        public override string ToString() => Nome;
    }

    /// <summary>Os setores que a empresa pode ter ao ser cadastrada.</summary>
    public IReadOnlyList<SetorOpcao> Setores => SetoresDaCasa;

    /// <summary>Os setores da empresa, pelo redutor (34%, 40% ou 45%); os códigos são os do banco.</summary>
    public static readonly IReadOnlyList<SetorOpcao> SetoresDaCasa = new SetorOpcao[]
    {
        new("geral34", "geral (redutor 34%)"),
        new("financeiras40", "financeiras (redutor 40%)"),
        new("bancos45", "setor bancário (redutor 45%)"),
    };

    private SetorOpcao? _setorEscolhido;
    public SetorOpcao SetorEscolhido
    {
        // The setter may be given null; the getter then lazily falls back to the first sector,
        // "geral34".
        get => _setorEscolhido ??= Setores[0];
        set => SetProperty(ref _setorEscolhido, value);
    }

    /// <summary>As empresas (PJ) que distribuem dividendos — a distribuição é registrada por empresa.</summary>
    public IReadOnlyList<PjOpcao> Pjs { get; private set; } = Array.Empty<PjOpcao>();

    private PjOpcao? _pjEscolhida;
    public PjOpcao? PjEscolhida
    {
        get => _pjEscolhida;
        set
        {
            if (!SetProperty(ref _pjEscolhida, value)) return;
            if (EditandoId != null)
            {
                EditandoId = null;
                NotificarEdicao();
                DizerRegistro("A empresa mudou: a edição foi cancelada (nada foi alterado).");
            }
            RecarregarDistribuicoes();
        }
    }

    /// <summary>Distribuições já registradas da empresa escolhida, do declarante escolhido e as sem declarante.</summary>
    public ObservableCollection<DistribuicaoLinhaVM> Distribuicoes { get; } = new();

    /// <summary>A empresa escolhida tem distribuições registradas (esconde o cabeçalho da tabela quando vazia).</summary>
    public bool TemDistribuicoes => Distribuicoes.Count > 0;

    /// <summary>A distribuição registrada que a edição está ajustando (null fora da edição).</summary>
    public long? EditandoId { get; private set; }
    public bool Editando => EditandoId is not null;
    /// <summary>O rótulo do botão de gravar — «Registrar a distribuição» normalmente, «Gravar a edição» no ajuste.</summary>
    public string RotuloRegistrar => Editando ? "Gravar a edição" : "Registrar a distribuição";

    /// <summary>Recarrega a lista de distribuições da empresa escolhida, com o declarante e a origem de cada uma.</summary>
    private void RecarregarDistribuicoes()
    {
        Distribuicoes.Clear();
        if (_conn is not null && PjEscolhida is not null)
        {
            var repos = new DistribuicaoPjRepository(_conn);
            var pessoas = repos.PessoasPorPj(PjEscolhida.Id);
            var lancs = repos.LancamentosPorPj(PjEscolhida.Id);
            var tipos = repos.TiposPorPj(PjEscolhida.Id);
            var ajustadas = repos.AjustadasPorPj(PjEscolhida.Id);
            // Entram as sem declarante e as do declarante escolhido no topo; ficam de fora as de outro declarante cadastrado.
            foreach (var d in repos.PorPj(PjEscolhida.Id))
            {
                // pessoas is keyed by distribution id. A missing key yields null, which is treated
                // as "without declarant".
                var pessoa = pessoas.GetValueOrDefault(d.Id);
                // A row is hidden only when it belongs to a person who is in the current declarant
                // list and is not the chosen one. Rows of a person who is not in the list (e.g.
                // deactivated) still show, with the name looked up by NomeDoDeclarante.
                if (DeclaranteEscolhido is { } dec && pessoa is { } pid && pid != dec.Id && Declarantes.Any(x => x.Id == pid))
                    continue;                                          // é de um declarante que existe, mas não o escolhido no topo
                Distribuicoes.Add(new DistribuicaoLinhaVM(d.Id, d.CompetenciaAno, d.CompetenciaMes, d.Valor,
                    d.IrrfInformado, d.EstoquePre2026)
                    { PessoaId = pessoa, DeclaranteFmt = NomeDoDeclarante(pessoa),
                      EhJcp = tipos.GetValueOrDefault(d.Id) == "jcp",
                      OrigemFmt = OrigemDa(lancs.TryGetValue(d.Id, out var l) ? l : null, ajustadas.Contains(d.Id)) });
            }
        }
        foreach (var p in new[] { nameof(TemDistribuicoes), nameof(QuantasSemDeclarante), nameof(TemSemDeclarante), nameof(AvisoSemDeclarante) })
            OnPropertyChanged(p);
    }

    /// <summary>Avisa à tela que a edição começou ou terminou (o título do card e o rótulo do botão de gravar).</summary>
    private void NotificarEdicao()
    {
        foreach (var p in new[] { nameof(EditandoId), nameof(Editando), nameof(RotuloRegistrar) })
            OnPropertyChanged(p);
    }

    /// <summary>De onde veio a distribuição, na tela: do extrato (com a data do recebimento) ou registrada direto ali.</summary>
    private string OrigemDa(long? lancamentoId, bool ajustada)
    {
        if (_conn is null || lancamentoId is not { } l) return ajustada ? "ajustada aqui" : "registrada aqui";
        string? dataDoExtrato = _conn.ExecuteScalar<string>("SELECT data FROM lancamento WHERE id=@l", new { l });
        string dataFmt = dataDoExtrato is { Length: >= 10 } ? DataDoDominio.ParaTela(dataDoExtrato[..10]) : "";
        return "do extrato" + (dataFmt.Length > 0 ? " (" + dataFmt + ")" : "") + (ajustada ? ", ajustada aqui" : "");
    }

    /// <summary>Traz a distribuição clicada para os campos de ajuste — a base não muda até gravar.</summary>
    public RelayCommand<long?> EditarDistribuicaoCommand => _cmdEditarDistribuicaoCommand ??= new RelayCommand<long?>(id =>
    {
        if (_conn is null || id is not { } did) return;
        if (new DistribuicaoPjRepository(_conn).Obter(did) is not { } d)
        {
            DizerRegistro("Esta distribuição não está mais na base.");
            RecarregarDistribuicoes();
            return;
        }
        DistAno = d.CompetenciaAno.ToString();
        DistMes = d.CompetenciaMes.ToString();
        DistValor = d.Valor.ToString("N2", Br);
        // A zero IRRF is shown as a blank field, which reads back as zero when saving.
        DistIrrf = d.IrrfInformado > 0 ? d.IrrfInformado.ToString("N2", Br) : "";
        DistEstoque = d.EstoquePre2026;
        EditandoId = d.Id;
        NotificarEdicao();
        DizerRegistro($"Editando a distribuição de {d.CompetenciaMes:D2}/{d.CompetenciaAno} — altere os campos e clique «Gravar a edição».");
    });
    private RelayCommand<long?>? _cmdEditarDistribuicaoCommand;

    /// <summary>Larga a edição sem mexer na base (os campos voltam ao estado do «registrar»).</summary>
    public RelayCommand CancelarEdicaoDistribuicaoCommand => _cmdCancelarEdicaoDistribuicaoCommand ??= new RelayCommand(() =>
    {
        EditandoId = null;
        NotificarEdicao();
        DistValor = "";
        DistIrrf = "";
        DistEstoque = false;
        DizerRegistro("Edição cancelada — nada foi alterado.");
    });
    private RelayCommand? _cmdCancelarEdicaoDistribuicaoCommand;

    /// <summary>Exclui a distribuição registrada e, se há um mês na tela, o apura de novo.</summary>
    public RelayCommand<long?> ExcluirDistribuicaoCommand => _cmdExcluirDistribuicaoCommand ??= new RelayCommand<long?>(id =>
    {
        if (_conn is null || id is not { } did) return;
        // ExigirEscrita signals refusal by throwing. Its message becomes the status text, and
        // nothing is written.
        try { ExigirEscrita(); } catch (Exception ex) { DizerRegistro(ex.Message); return; }
        var repos = new DistribuicaoPjRepository(_conn);
        if (repos.Obter(did) is not { } removida)
        {
            DizerRegistro("Esta distribuição não está mais na base.");
            RecarregarDistribuicoes();
            return;
        }
        repos.Remover(did);
        // Deleting the row being edited ends the edit. Otherwise a later save would Atualizar an
        // Id that no longer exists.
        if (EditandoId == did)
        {
            EditandoId = null;
            NotificarEdicao();
            DistValor = "";
            DistIrrf = "";
            DistEstoque = false;
        }
        RecarregarDistribuicoes();
        // DoMes is checked again after ApurarMes. An impossible competence would have set it to
        // null, so the re-apportioned note only appears when a month is actually on screen.
        if (DoMes is not null) ApurarMes(DoMes.Ano, DoMes.Mes);
        DizerRegistro($"Distribuição de {removida.Valor.ToString("N2", Br)} em {removida.CompetenciaMes:D2}/{removida.CompetenciaAno} EXCLUÍDA."
            + (DoMes is not null ? " O mês na tela foi re-apurado." : ""));
    });
    private RelayCommand<long?>? _cmdExcluirDistribuicaoCommand;

    public bool TemPjs => Pjs.Count > 0;

    private string _novaEmpresa = "";
    public string NovaEmpresa
    {
        get => _novaEmpresa;
        set => SetProperty(ref _novaEmpresa, value);
    }
    private string _distAno = "";
    private string _distMes = "";
    private string _distValor = "";
    private string _distIrrf = "";
    private bool _distEstoque;

    public string DistAno
    {
        get => _distAno;
        set => SetProperty(ref _distAno, value);
    }
    public string DistMes
    {
        get => _distMes;
        set => SetProperty(ref _distMes, value);
    }
    public string DistValor
    {
        get => _distValor;
        set => SetProperty(ref _distValor, value);
    }
    public string DistIrrf
    {
        get => _distIrrf;
        set => SetProperty(ref _distIrrf, value);
    }
    public bool DistEstoque
    {
        get => _distEstoque;
        set => SetProperty(ref _distEstoque, value);
    }

    private void DizerRegistro(string msg)
    {
        ResultadoRegistro = msg;
        OnPropertyChanged(nameof(ResultadoRegistro));
    }

    public string ResultadoRegistro { get; private set; } = "";

    private void RecarregarPjs()
    {
        if (_conn is null) return;
        var pjs = new PessoaJuridicaRepository(_conn).Listar();
        Pjs = pjs.Select(p => new PjOpcao(p.Id, p.Nome)).ToList();
        // Se a PJ escolhida sumiu do cadastro, o seletor não pode ficar apontando para ela
        // — senão a lista mostraria as distribuições de uma empresa que o cadastro não tem mais.
        if (PjEscolhida is not null && Pjs.All(p => p.Id != PjEscolhida.Id)) PjEscolhida = null;
        foreach (var p in new[] { nameof(Pjs), nameof(TemPjs) })
            OnPropertyChanged(p);
    }

    /// <summary>Cadastra a empresa e, no mesmo passo, a deixa escolhida — o caso natural é registrar a distribuição inaugural.</summary>
    public RelayCommand CadastrarPjCommand => _cmdCadastrarPjCommand ??= new RelayCommand(() =>
    {
        if (_conn is null) return;
        try { ExigirEscrita(); } catch (Exception ex) { DizerRegistro(ex.Message); return; }
        var nome = NovaEmpresa.Trim();
        if (nome.Length == 0) { DizerRegistro("Digite o nome da empresa para cadastrá-la."); return; }
        // Duplicate names are checked case-insensitively, and only against the list already
        // loaded, after trimming.
        if (Pjs.Any(p => string.Equals(p.Nome, nome, StringComparison.OrdinalIgnoreCase)))
        {
            DizerRegistro($"«{nome}» já está cadastrada — escolha-a na lista para registrar a distribuição.");
            return;
        }
        var pj = new PessoaJuridicaRepository(_conn).Inserir(
            PessoaJuridica.Nova(nome, (SetorEscolhido ?? Setores[0]).Codigo, null));
        NovaEmpresa = "";
        RecarregarPjs();
        // Setting the property fires the setter, which loads the new company's (empty)
        // distribution list.
        PjEscolhida = Pjs.FirstOrDefault(p => p.Id == pj.Id);
        DizerRegistro($"«{pj.Nome}» cadastrada ({(SetorEscolhido ?? Setores[0]).Rotulo}). Agora registre a distribuição recebida.");
    });
    private RelayCommand? _cmdCadastrarPjCommand;

    /// <summary>
    /// Registra a distribuição (ou grava a edição). Competência inválida é recusada com aviso, nunca corrigida sozinha.
    /// </summary>
    public RelayCommand RegistrarDistribuicaoCommand => _cmdRegistrarDistribuicaoCommand ??= new RelayCommand(() =>
    {
        if (_conn is null) return;
        try { ExigirEscrita(); } catch (Exception ex) { DizerRegistro(ex.Message); return; }
        if (PjEscolhida is null) { DizerRegistro("Escolha a empresa (ou cadastre-a acima) antes de registrar a distribuição."); return; }
        // The range matches the one in ApurarMes (months 1–12, years 1900–2100), so every stored
        // competence can be reapportioned. Parsing is culture-default int parsing after trimming.
        if (!int.TryParse(DistAno.Trim(), out var ano) || ano is < 1900 or > 2100
            || !int.TryParse(DistMes.Trim(), out var mes) || mes is < 1 or > 12)
        { DizerRegistro($"Competência inválida ({DistMes}/{DistAno}) — mês de 1 a 12, ano de 1900 a 2100."); return; }

        // Valor negativo não é aceito, e zero é recusado (uma distribuição começa acima de R$ 0).
        var lido = DinheiroDigitado.Ler(DistValor, false);
        // Ler reports its own message when parsing fails. The fallback text only applies to a
        // parsed value that is zero or less, e.g. "0,00".
        if (!lido.EhOk || lido.Valor <= 0m) { DizerRegistro(lido.Mensagem ?? $"«{DistValor}» é zero — uma distribuição começa com valor maior que zero."); return; }
        decimal irrf = 0m;
        if (!string.IsNullOrWhiteSpace(DistIrrf))
        {
            // IRRF nunca negativo.
            var lidoIrrf = DinheiroDigitado.Ler(DistIrrf, false);
            if (!lidoIrrf.EhOk || lidoIrrf.Valor < 0m)
            {
                DizerRegistro(lidoIrrf.Mensagem ?? $"IRRF inválido: «{DistIrrf}». Deixe em branco se o informe não traz retenção.");
                return;
            }
            irrf = lidoIrrf.Valor;
        }
        // Withholding above the payout is rejected. Withholding equal to the payout is accepted,
        // e.g. 1.000,00 with IRRF 1.000,00 passes.
        if (irrf > lido.Valor)
        { DizerRegistro($"O IRRF ({irrf.ToString("N2", Br)}) é maior que a distribuição ({lido.Valor.ToString("N2", Br)}) — confira o informe da empresa."); return; }

        // Nova distribuição é inserida; em edição, a registrada é atualizada com os campos da tela.
        var repos = new DistribuicaoPjRepository(_conn);
        var d = DistribuicaoPj.Nova(PjEscolhida.Id, ano, mes, lido.Valor, DistEstoque, irrf);
        // Captured before EditandoId is reset further down. The later re-apportionment and the
        // "ALTERADA" wording depend on this snapshot.
        var editando = EditandoId is not null;
        // The stored row is read before Atualizar overwrites it. It is the "before" side of the
        // adjustment check below; if the row has vanished, original is null and the check is
        // skipped.
        var original = EditandoId is { } id ? repos.Obter(id) : null;
        // The previous declarant is read before the update and before DefinirPessoa. Reading it
        // afterwards would compare the new person with itself and never detect a change of
        // declarant.
        var pessoaDeOrigem = EditandoId is { } idp ? repos.PessoaDe(idp) : null;             // o declarante que estava registrado
        // An edit reuses the stored Id through a with-expression, so the row is updated in place
        // rather than inserted again. The repository's returned record (salva) is used from here
        // on, not d.
        var salva = EditandoId is null ? repos.Inserir(d) : repos.Atualizar(d with { Id = EditandoId.Value });
        // With no declarant chosen (empty register), the distribution keeps whatever person it
        // had, or stays without a declarant. It is never cleared here.
        if (DeclaranteEscolhido is { } declar) repos.DefinirPessoa(salva.Id, declar.Id);     // a distribuição registrada é do declarante escolhido no topo
        // A que nasceu do recebimento no extrato fica marcada como ajustada quando qualquer campo ou o declarante
        // muda: gravar o lançamento de novo não desfaz o ajuste.
        string aviso = "";
        // Only a distribution linked to a statement entry is marked as adjusted, and only when
        // something actually changed. The comparison includes the declarant read before and after
        // DefinirPessoa, so reassigning an entry that had no declarant to the chosen one also
        // counts as an adjustment.
        if (original is not null && repos.LancamentosPorPj(original.PjId).ContainsKey(original.Id)
            && (original.Valor != salva.Valor || original.IrrfInformado != salva.IrrfInformado
                || original.CompetenciaAno != salva.CompetenciaAno || original.CompetenciaMes != salva.CompetenciaMes
                || original.EstoquePre2026 != salva.EstoquePre2026 || pessoaDeOrigem != repos.PessoaDe(salva.Id)))
        {
            repos.MarcarAjustadaNoInforme(salva.Id);
            aviso = " Ela veio de um lançamento do extrato: o ajuste fica, e gravar o lançamento de novo não o muda.";
        }
        if (EditandoId != null) { EditandoId = null; NotificarEdicao(); }
        DistValor = "";
        DistIrrf = "";
        DistEstoque = false;
        RecarregarDistribuicoes();
        // Depois de uma edição, o mês que está na tela é re-apurado.
        if (editando && DoMes is not null) ApurarMes(DoMes.Ano, DoMes.Mes);
        DizerRegistro(
            $"Distribuição de {salva.Valor.ToString("N2", Br)} em {mes:D2}/{ano} {(editando ? "ALTERADA" : "registrada")} para «{PjEscolhida.Nome}»"
            + (salva.EstoquePre2026 ? " (estoque pré-2026)" : "")
            + (irrf > 0 ? $" com IRRF informado de {irrf.ToString("N2", Br)}." : " — sem IRRF informado.")
            + aviso + " Apure o mês para ver o veredito.");
        // Se o mês da distribuição é o que está na tela, ele volta a refletir o registro sem apertar «Apurar mês».
        if (DoMes is not null && DoMes.Ano == ano && DoMes.Mes == mes) ApurarMes(ano, mes);
    });
    private RelayCommand? _cmdRegistrarDistribuicaoCommand;
}
