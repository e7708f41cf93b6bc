using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

// A empresa de uma linha, e a competência, e o gesto de baixar um compromisso: quando o
// pagamento talvez já esteja no extrato, a baixa pergunta antes de gravar.
public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    // A empresa de quem pagou, quando a categoria pergunta ISSO (dividendo, e o JCP mais).
    public DividendoDoLancamento.EmpresaOpcao? EmpresaDoDividendo
    {
        get => _empresaDoDividendo;
        // Null is ignored so a list reset by the view cannot clear the chosen company; the flag
        // for "register new" depends on it, so it is notified too.
        set { if (value != null && !Equals(_empresaDoDividendo, value)) { _empresaDoDividendo = value; OnPropertyChanged(nameof(EmpresaDoDividendo)); OnPropertyChanged(nameof(PedeEmpresaNovaDoDividendo)); } }
    }
    private DividendoDoLancamento.EmpresaOpcao? _empresaDoDividendo;

    public string CompetenciaDoDividendo { get => _competenciaDoDividendo; set => SetProperty(ref _competenciaDoDividendo, value ?? "", nameof(CompetenciaDoDividendo)); }

    public string NomeDaEmpresaNovaDoDividendo { get => _nomeDaEmpresaNovaDoDividendo; set => SetProperty(ref _nomeDaEmpresaNovaDoDividendo, value ?? "", nameof(NomeDaEmpresaNovaDoDividendo)); }

    // Setor: lista de opções, a primeira por padrão.
    public System.Collections.Generic.IReadOnlyList<DividendoPjViewModel.SetorOpcao> SetoresDaEmpresaDoDividendo => DividendoDoLancamento.Setores;
    /// <summary>
    /// Falls back to the first sector on first read; null from the view is ignored, so a sector is
    /// always set.
    /// </summary>
    public DividendoPjViewModel.SetorOpcao SetorDaEmpresaNovaDoDividendo { get => _setorDoDividendo ??= SetoresDaEmpresaDoDividendo[0]; set { if (value != null) SetProperty(ref _setorDoDividendo, value); } }

    public string? VozDaEmpresaDoDividendo { get => _vozDaEmpresaDoDividendo; private set { if (SetProperty(ref _vozDaEmpresaDoDividendo, value)) OnPropertyChanged(nameof(TemVozDaEmpresaDoDividendo)); } }
    public bool TemVozDaEmpresaDoDividendo => !string.IsNullOrWhiteSpace(VozDaEmpresaDoDividendo);

    // Mostra quando a categoria selecionada é de dividendos (ou JCP), ou uma parte pede a empresa, e a conta NÃO é do exterior.
    public bool MostraEmpresaDoDividendo =>
        (TipoDaDistribuicao(NovaCategoria) != null || _partesPedemEmpresa) && DividendoDisponivel && !ContaEhDoExterior;

    // Lê as PARTES já gravadas da linha: basta UMA pedir a empresa para o painel aparecer.
    private void LerPartesDoDividendo(long? id)
        => _partesPedemEmpresa = id is { } v && DividendoDisponivel && new DividendoDoLancamento(_conn).PartesDeDistribuicao(v).Count > 0;

    public bool PedeEmpresaNovaDoDividendo => MostraEmpresaDoDividendo && EmpresaDoDividendo is { EhCadastrar: true };

    // Avisa a tela; quando o painel aparece, recarrega a lista de empresas.
    private void NotificarDividendo()
    {
        bool mostra = MostraEmpresaDoDividendo;
        // The company list is reloaded when the panel appears, or when it shows with an empty
        // list, e.g. after LimparDividendo emptied it.
        if (mostra && (!_mostravaDividendo || EmpresasDoDividendo.Count == 0)) RecarregarEmpresasDoDividendo();
        _mostravaDividendo = mostra;
        OnPropertyChanged(nameof(MostraEmpresaDoDividendo));
        OnPropertyChanged(nameof(PedeEmpresaNovaDoDividendo));
        NotificarExterior();
    }

    private void RecarregarEmpresasDoDividendo()
    {
        var antes = _empresaDoDividendo;
        EmpresasDoDividendo = new DividendoDoLancamento(_conn).Opcoes();
        // Selection is matched by Id against the fresh list, since the old object is not in it; a
        // company that no longer exists becomes null.
        _empresaDoDividendo = antes == null ? null : EmpresasDoDividendo.FirstOrDefault(o => o.Id == antes.Id);
        OnPropertyChanged(nameof(EmpresasDoDividendo));
        OnPropertyChanged(nameof(EmpresaDoDividendo));
        OnPropertyChanged(nameof(PedeEmpresaNovaDoDividendo));
    }

    // Esvazia ISTO e o valor do exterior: um painel que leu outra linha dá uma competência falsa.
    private void CarregarDividendo(long? id)
    {
        VozDaEmpresaDoDividendo = null;
        NomeDaEmpresaNovaDoDividendo = "";
        LerPartesDoDividendo(id);
        // The link is read before the list reload so the selection can be matched by PjId in the
        // new list.
        var lig = id is { } v && DividendoDisponivel ? new DividendoDoLancamento(_conn).DaLinha(v) : null;
        if (DividendoDisponivel) RecarregarEmpresasDoDividendo();
        _empresaDoDividendo = lig == null ? null : EmpresasDoDividendo.FirstOrDefault(o => o.Id == lig.PjId);
        // A line with no link gets an empty competência, so a value from the previous line never
        // remains.
        CompetenciaDoDividendo = lig == null ? "" : DividendoDoLancamento.CompetenciaFmt(lig.CompetenciaAno, lig.CompetenciaMes);
        OnPropertyChanged(nameof(EmpresaDoDividendo));
        NotificarDividendo();
        CarregarExterior(id);
    }

    private void LimparDividendo()
    {
        _empresaDoDividendo = null;
        CompetenciaDoDividendo = "";
        NomeDaEmpresaNovaDoDividendo = "";
        _partesPedemEmpresa = false;
        EmpresasDoDividendo = Array.Empty<DividendoDoLancamento.EmpresaOpcao>();
        OnPropertyChanged(nameof(EmpresasDoDividendo));
        OnPropertyChanged(nameof(EmpresaDoDividendo));
        NotificarDividendo();
        LimparExterior();
    }

    // A recusa vem antes da escrita principal: sem empresa ou com competência inválida, nada se grava.
    private string? RecusaDoDividendo(decimal valor, string iso, out (long PjId, int Ano, int Mes, string Tipo)? alvo)
    {
        alvo = null;
        // The exterior refusal runs first; then zero or negative values and hidden panels need no
        // company and pass.
        var recusa = RecusaDoExterior(valor, iso, _dividendoEmEdicaoNoExterior);
        if (recusa != null) return recusa;
        if (!MostraEmpresaDoDividendo || valor <= 0m) return null;
        var tipo = TipoDaDistribuicao(NovaCategoria) ?? "dividendo";
        var pj = EmpresaDoDividendo;
        // Id 0 or less covers both no choice and the «Cadastrar a empresa…» option, which has no
        // company yet.
        if (pj is not { Id: > 0 }) return tipo == "jcp"
            ? "Na categoria de JCP, diga «De qual empresa» veio o JCP (ou escolha «Cadastrar a empresa…» na lista). Nada foi gravado."
            : "Na categoria de dividendos de empresa, diga «De qual empresa» veio a distribuição (ou escolha «Cadastrar a empresa…» na lista). Nada foi gravado.";
        var rec = DividendoDoLancamento.LerCompetencia(CompetenciaDoDividendo, iso, out var ano, out var mes);
        if (rec != null) return rec + " Nada foi gravado.";
        // alvo is set only when every check passed; any refusal leaves it null.
        alvo = (pj.Id, ano, mes, tipo);
        return null;
    }

    // A recusa antecipada já passou: a linha principal gravou. Ligar depois gravado custa o aviso.
    private string AplicarDividendo(long id, (long PjId, int Ano, int Mes, string Tipo)? alvo)
    {
        var aviso = AplicarExterior(id);
        // Sem o duto do IRPF instalado: grava o valor e não se fala em empresa nem aviso.
        if (!DividendoDisponivel) return aviso;
        try
        {
            var ded = new DividendoDoLancamento(_conn);
            // With no target the link is removed, so a line that stopped being a distribution
            // drops its old company.
            var msg = alvo is { } a ? ded.Ligar(id, a.PjId, a.Ano, a.Mes, a.Tipo).Voz : ded.Desligar(id);
            return msg + aviso;
        }
        catch (InvalidOperationException ex) { return " Atenção: a distribuição não foi ligada: " + ex.Message + aviso; }
    }

    // A linha recategorizada numa célula: em conta do exterior, a uma categoria que não é de
    // dividendo a ligação sai; em conta comum, uma categoria de dividendo pede a empresa na
    // edição da linha, salvo se a ligação já era desse tipo, e qualquer outra desliga.
    private string DividendoDaCelula(long id, CategoriaOpcao escolhida, decimal valor)
    {
        if (ContaEhDoExterior)
            return ExteriorDaCelula(id, escolhida, valor)
                + (DividendoDisponivel && TipoDaDistribuicao(escolhida) == null ? new DividendoDoLancamento(_conn).Desligar(id) : "");
        if (!DividendoDisponivel) return "";
        var tipo = TipoDaDistribuicao(escolhida);
        if (tipo != null && valor > 0m)
        {
            var lig = new DividendoDoLancamento(_conn).DaLinha(id);
            // An existing link of the same type is kept; one of another type is removed and the
            // user is sent to the edit screen for the company.
            return lig is not null && lig.Tipo == tipo ? ""
                : (lig is null ? "" : new DividendoDoLancamento(_conn).Desligar(id))
                  + (tipo == "jcp"
                      ? " Para dizer de qual empresa veio este JCP, edite a linha (Editar): a empresa, a competência e o IR retido ficam lá."
                      : " Para dizer de qual empresa veio esta distribuição, edite a linha (Editar): a empresa e a competência ficam lá.");
        }
        // Any non-distribution category, or a zero or negative value, removes the link.
        return new DividendoDoLancamento(_conn).Desligar(id);
    }

    // Depois da divisão: uma parte NÃO nomeia a empresa (vai nas PARTES, na edição da linha)
    // — e a linha principal não pode ficar ligada a uma empresa que já não distribuiu
    // nada (o IRPF mostraria um valor que a UI jura não ter).
    private string ReligarDividendoDaDivisao(long id)
    {
        if (!DividendoDisponivel || ContaEhDoExterior) return "";
        try
        {
            var dd = new DividendoDoLancamento(_conn);
            var lig = dd.DaLinha(id);
            // Lê as partes DEPOIS de a divisão ter gravado.
            LerPartesDoDividendo(id);
            NotificarDividendo();
            bool dividida = _partes.EstaDividido(id);
            string? tipoPorCategoria = dividida ? null : TipoDaDistribuicao(CategoriasDoLancamento.FirstOrDefault(o => o.Id == (_lanc.Obter(id)?.CategoriaId)));
            // A split line is linked through its parts; an unsplit one through its own category;
            // when neither asks for a company the link is dropped.
            if (!(dividida ? _partesPedemEmpresa : tipoPorCategoria != null))
                return lig == null ? "" : dd.Desligar(id);
            // An existing link keeps its company and month; only without one are the panel values
            // used.
            long? pj = lig?.PjId ?? (EmpresaDoDividendo is { Id: > 0 } p ? p.Id : null);
            if (pj == null) return " Uma parte é de dividendos ou de JCP: diga «De qual empresa» veio (nesta edição) e grave o lançamento para ligá-la a IRPF › Dividendo de PJ.";
            int ano, mes;
            if (lig != null) { ano = lig.CompetenciaAno; mes = lig.CompetenciaMes; }
            else
            {
                // Competência is read against the line's date (first 10 characters, yyyy-MM-dd); a
                // line not found gives an empty date.
                var rr = DividendoDoLancamento.LerCompetencia(CompetenciaDoDividendo, _lanc.Obter(id)?.Data.Substring(0, 10) ?? "", out ano, out mes);
                if (rr != null) return " " + rr;
            }
            return dividida ? dd.LigarAsPartes(id, pj.Value, ano, mes).Voz : dd.Ligar(id, pj.Value, ano, mes, tipoPorCategoria!).Voz;
        }
        catch (InvalidOperationException ex) { return " Atenção: a distribuição não foi ligada: " + ex.Message; }
    }

    public RelayCommand CriarEmpresaDoDividendoCommand => _cmdCriarEmpresaDoDividendo ??= new RelayCommand(() =>
    {
        // ExigirEscrita throws when writing is not allowed; the message shows next to the company
        // field and nothing is registered.
        try { ExigirEscrita(); } catch (Exception ex) { VozDaEmpresaDoDividendo = ex.Message; return; }
        (DividendoDoLancamento.EmpresaOpcao? empresa, string voz) = new DividendoDoLancamento(_conn).Cadastrar(NomeDaEmpresaNovaDoDividendo, SetorDaEmpresaNovaDoDividendo?.Codigo);
        VozDaEmpresaDoDividendo = voz;
        if (empresa == null) return;
        // Clearing the field first makes the reload select nothing, so the setter below sees a
        // change and notifies.
        _empresaDoDividendo = null;
        RecarregarEmpresasDoDividendo();
        // First is used because the registration just returned this id, so the new list must
        // contain it.
        EmpresaDoDividendo = EmpresasDoDividendo.First(o => o.Id == empresa.Id);
        NomeDaEmpresaNovaDoDividendo = "";
    });

    // === Marcar como pago ===

    /// <summary>O compromisso cuja baixa está aberta (<c>previsto.id</c>), ou nulo. Só um por
    /// vez: o painel aparece em cima da linha do compromisso na Agenda.</summary>
    public long? CompromissoEmBaixa => _compromissoEmBaixa;

    /// <summary>A data do pagamento, dd/mm/aaaa: começa no vencimento, ou hoje se o vencimento
    /// ainda não chegou, e pode ser outra.</summary>
    public string DataDaBaixa { get => _dataDaBaixa; set => SetProperty(ref _dataDaBaixa, value ?? "", nameof(DataDaBaixa)); }

    /// <summary>O valor do pagamento, em reais digitados: começa no previsto
    /// e PODE SER OUTRO — a conta que chega no dia (adicional de bandeira, juros, o dia que rolou)
    /// raramente bate com o compromisso. O módulo rejeita a letra e acha o número.</summary>
    public string ValorDaBaixa { get => _valorDaBaixa; set => SetProperty(ref _valorDaBaixa, value ?? "", nameof(ValorDaBaixa)); }

    /// <summary>O compromisso em baixa, escrito em prosa: a descrição, o sentido (a pagar/a receber)
    /// e o valor/vencimento da linha.</summary>
    private string? _descricaoDaBaixa;
    public string? DescricaoDaBaixa { get => _descricaoDaBaixa; private set => SetProperty(ref _descricaoDaBaixa, value, nameof(DescricaoDaBaixa)); }

    /// <summary>SE há linhas do extrato para ligar ao compromisso em baixa.</summary>
    public bool TemLinhasParaLigarNaBaixa => LinhasParaLigarNaBaixa.Count > 0;

    /// <summary>O negativo do anterior.</summary>
    public bool SemLinhasParaLigarNaBaixa => LinhasParaLigarNaBaixa.Count == 0;

    /// <summary>A linha do extrato escolhida por quem paga, entre <see cref="LinhasParaLigarNaBaixa"/>
    /// (a pré-selecionada é a primeira, a mais próxima).</summary>
    public CasamentoDeCompromisso.LinhaParaLigar LinhaParaLigarNaBaixa { get => _linhaParaLigar; set { if (value != null) SetProperty(ref _linhaParaLigar, value, nameof(LinhaParaLigarNaBaixa)); } }

    /// <summary>A frase que sobra na faixa: de erro de formato, de “já foi baixado” e de perguntas honestas.</summary>
    public string VozDaBaixa { get => _vozDaBaixa; private set { SetProperty(ref _vozDaBaixa, value, nameof(VozDaBaixa)); OnPropertyChanged(nameof(TemVozDaBaixa)); } }
    public bool TemVozDaBaixa => _vozDaBaixa.Length > 0;

    public RelayCommand<long?> AbrirBaixaDoCompromissoCommand => _cmdAbrirBaixaDoCompromisso ??= new RelayCommand<long?>(id =>
    {
        if (id is { } v) AbrirBaixaDoCompromisso(v);
    });

    public RelayCommand MarcarCompromissoPagoCommand => _cmdMarcarCompromissoPago ??= new RelayCommand(MarcarCompromissoPago);

    public RelayCommand LigarCompromissoCommand => _cmdLigarCompromisso ??= new RelayCommand(LigarCompromisso);

    public RelayCommand FecharBaixaDoCompromissoCommand => _cmdFecharBaixaDoCompromisso ??= new RelayCommand(() =>
    {
        FecharBaixa(); Recarregar();
    });

    /// <summary>Recarregar que NÃO rola para o topo: liga-se só aqui — o resto da tela rola
    /// para o começo de propósito.</summary>
    private void RecarregarSemRolar()
    {
        // The flag is always cleared in finally, so only this reload keeps the scroll position
        // even when Recarregar throws.
        Tronco.ManterARolagemNaProximaTroca = true;
        try { Recarregar(); }
        finally { Tronco.ManterARolagemNaProximaTroca = false; }
    }

    /// <summary>Abre a baixa de um compromisso (mesma tecla para abrir e fechar).
    /// O previsto é relido do repositório (pode já ter sido baixado).
    /// Data de partida: hoje-ou-vencimento, o que for menor.</summary>
    public void AbrirBaixaDoCompromisso(long previstoId)
    {
        // The same command opens and closes: clicking the compromisso already open closes its
        // panel.
        if (_compromissoEmBaixa == previstoId) { FecharBaixa(); Recarregar(); return; }
        var previsto = new PrevistoRepository(_conn).Obter(previstoId);
        if (previsto is null || previsto.Baixado) { FecharBaixa(); Recarregar(); return; }
        _compromissoEmBaixa = previstoId;
        _pagoPerguntado = null;
        VozDaBaixa = "";
        // "0001-01-01" means no fixed today was set, so the real clock date is used.
        var hoje = _hojeIso != "0001-01-01" ? _hojeIso : DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Both dates are yyyy-MM-dd, so ordinal comparison is date order; the start date is the
        // earlier of due date and today, e.g. due 2024-05-10 seen on 2024-05-03 starts at today.
        DataDaBaixa = DataDoDominio.ParaTela(String.CompareOrdinal(previsto.Data, hoje) <= 0 ? previsto.Data : hoje);
        ValorDaBaixa = Math.Abs(previsto.Valor).ToString("N2", BrBaixa);
        DescricaoDaBaixa = "Baixa de «" + (String.IsNullOrWhiteSpace(previsto.Descricao) ? "compromisso" : previsto.Descricao.Trim()) + "», "
            + (previsto.Valor < 0 ? "a pagar" : "a receber") + " " + Math.Abs(previsto.Valor).ToString("N2", BrBaixa) + ", vencimento " + DataDoDominio.ParaTela(previsto.Data) + ":";
        // A previsto with no account offers no lines to link, so only «Marcar como pago» is
        // possible.
        LinhasParaLigarNaBaixa = previsto.ContaId is { } conta ? LinhasPerto(conta, previsto.Data, previsto.Valor) : Array.Empty<CasamentoDeCompromisso.LinhaParaLigar>();
        // The first candidate is preselected; with an empty list it stays null and
        // LigarCompromisso asks the user to choose.
        _linhaParaLigar = LinhasParaLigarNaBaixa.FirstOrDefault();
        foreach (var p in new[] { nameof(LinhasParaLigarNaBaixa), nameof(TemLinhasParaLigarNaBaixa), nameof(SemLinhasParaLigarNaBaixa), nameof(LinhaParaLigarNaBaixa), nameof(CompromissoEmBaixa) }) OnPropertyChanged(p);
        Recarregar();
    }

    /// <summary>As linhas da conta perto do valor e da data do compromisso, a mais próxima primeiro.</summary>
    private IReadOnlyList<CasamentoDeCompromisso.LinhaParaLigar> LinhasPerto(long conta, string dataIso, decimal valor)
    {
        // An unparseable due date yields no candidates instead of throwing inside the filter.
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var venc))
            return Array.Empty<CasamentoDeCompromisso.LinhaParaLigar>();
        return new CasamentoDeCompromisso(_conn).CandidatosParaLigar(conta, dataIso, valor)
            .Where(l => Math.Abs((DateTime.ParseExact(l.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture) - venc).Days) <= CasamentoDeCompromisso.JanelaDaLigacaoDias
                     && Math.Abs(valor) == Math.Abs(l.Valor))
            .OrderBy(l => Math.Abs((DateTime.ParseExact(l.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture) - venc).Days)).ThenByDescending(l => l.Id)
            .ToList();
    }

    private void FecharBaixa()
    {
        _compromissoEmBaixa = null;
        _pagoPerguntado = null;
        LinhasParaLigarNaBaixa = Array.Empty<CasamentoDeCompromisso.LinhaParaLigar>();
        _linhaParaLigar = null;
        foreach (var p in new[] { nameof(LinhasParaLigarNaBaixa), nameof(TemLinhasParaLigarNaBaixa), nameof(SemLinhasParaLigarNaBaixa), nameof(LinhaParaLigarNaBaixa), nameof(CompromissoEmBaixa) }) OnPropertyChanged(p);
    }

    /// <summary>Marcar como pago: baixa o compromisso com o valor e a data digitados na hora do
    /// clique. Se o pagamento talvez já esteja no extrato, pergunta antes; um segundo clique confirma.</summary>
    public void MarcarCompromissoPago()
    {
        if (_compromissoEmBaixa is not { } id) return;
        if (Barrado(out var recusaBarrado)) { VozDaBaixa = recusaBarrado; return; }
        // The previsto is read again at click time because it may have been baixado elsewhere
        // since the panel opened; writing again would count the value twice.
        var previsto = new PrevistoRepository(_conn).Obter(id);
        if (previsto is null || previsto.Baixado) { VozDaBaixa = "Este compromisso já foi baixado: nada foi gravado de novo."; return; }
        var dataIso = DataDoDominio.LerParaIso(DataDaBaixa);
        if (dataIso is null) { VozDaBaixa = "A data «" + DataDaBaixa + "» não serve (dd/mm/aaaa). Nada foi gravado."; return; }
        var lido = DinheiroDigitado.Ler((ValorDaBaixa ?? "").Trim().TrimStart('-'));
        if (!lido.EhOk || lido.Valor <= 0m) { VozDaBaixa = (lido.Mensagem ?? "O valor «" + ValorDaBaixa + "» não serve.") + " Nada foi gravado."; return; }
        // The typed amount is taken as absolute (a leading minus is stripped before parsing) and
        // gets its sign from the previsto: negative means to pay, so 150,00 typed on a -150,00
        // bill is written as -150,00.
        decimal valor = previsto.Valor < 0 ? -lido.Valor : lido.Valor; // cheio ABSOLUTO assinado pelo sentido do previsto
        var svc = new BaixaDePrevistoService(_conn);
        try
        {
            // The third argument is true only when this same compromisso already got the "maybe
            // already on the statement" question, so the second click confirms and the service
            // writes instead of asking again; any other compromisso resets it on open.
            var lanc = svc.Baixar(id, dataIso, _pagoPerguntado == id, valor);
            string voz;
            if (svc.LigouAoExtrato is not null)
                voz = "Baixado com o lançamento que já estava no extrato (" + DataDoDominio.ParaTela(lanc.Data) + "): nada novo foi gravado, e o valor não conta duas vezes.";
            else
            {
                // Criou um lançamento sem parcela: grava na data digitada.
                if (previsto!.ParcelaId is null && lanc.Data != dataIso) Dapper.SqlMapper.Execute(_conn, "UPDATE lancamento SET data=@data WHERE id=@id", new { data = dataIso, id = lanc.Id });
                voz = "Pago: virou o lançamento de " + DataDoDominio.ParaTela(dataIso) + ", " + Math.Abs(valor).ToString("N2", BrBaixa) + ", nesta conta; o compromisso saiu da Agenda.";
            }
            FecharBaixa();
            ResultadoLancamento = voz;
            OnPropertyChanged(nameof(ResultadoLancamento));
            RecarregarSemRolar();
        }
        catch (PagamentoTalvezNoExtratoException pergunta)
        {
            _pagoPerguntado = id;
            // The service's own "Nada foi gravado." is stripped and added back at the end, so the
            // sentence appears once after the instructions.
            VozDaBaixa = pergunta.Message.Replace(" Nada foi gravado.", "") + " Para ligar, escolha a linha ao lado e clique «Ligar a este lançamento»; se o pagamento não está no extrato, clique «Marcar como pago» de novo. Nada foi gravado.";
        }
        catch (InvalidOperationException ex) { VozDaBaixa = ex.Message; }
    }

    /// <summary>Liga o compromisso em baixa a uma linha que JÁ ESTÁ no extrato. Nada novo
    /// entra: o valor não conta duas vezes.</summary>
    public void LigarCompromisso()
    {
        if (_compromissoEmBaixa is not { } id) return;
        if (Barrado(out var recusaBarrado)) { VozDaBaixa = recusaBarrado; return; }
        if (_linhaParaLigar is not { } linha) { VozDaBaixa = "Escolha a linha do extrato que pagou este compromisso."; return; }
        try
        {
            var lanc = new BaixaDePrevistoService(_conn).LigarAoExtrato(id, linha.Id);
            FecharBaixa();
            ResultadoLancamento = "Ligado: o compromisso foi pago pela linha de " + DataDoDominio.ParaTela(lanc.Data) + " ("
                + Math.Abs(lanc.Valor).ToString("N2", BrBaixa) + "); " + "nada novo foi gravado, e o valor não conta duas vezes.";
            OnPropertyChanged(nameof(ResultadoLancamento));
            RecarregarSemRolar();
        }
        catch (InvalidOperationException ex) { VozDaBaixa = ex.Message; }
    }

    // === Tipo de distribuição da categoria ===

    /// <summary>O id da categoria de JCP, lido uma vez.</summary>
    private long? IdDaCategoriaJcp
    {
        get
        {
            if (!_idDaCategoriaJcpLido)
            {
                // The flag separately records the read, so a null id (no JCP category) is also
                // read only once.
                _idDaCategoriaJcp = new DividendoDoLancamento(_conn).IdDaCategoriaJcp();
                _idDaCategoriaJcpLido = true;
            }
            return _idDaCategoriaJcp;
        }
    }

    private bool JcpDisponivel => _jcpDisponivel ??= new DividendoDoLancamento(_conn).JcpDisponivel;

    /// <summary>«dividendo», «jcp» ou nulo se a categoria escolhida é outra.</summary>
    private string? TipoDaDistribuicao(CategoriaOpcao? c)
    {
        if (c?.Tratamento == DividendoPj) return "dividendo";
        // JCP needs both the matching id and JcpDisponivel; the dividend treatment is checked
        // first.
        return c?.Id is { } id && id == IdDaCategoriaJcp && JcpDisponivel ? "jcp" : null;
    }

    /// <summary>A categoria escolhida é de JCP?</summary>
    public bool EhJcpNaLinha => TipoDaDistribuicao(NovaCategoria) == "jcp";
}
