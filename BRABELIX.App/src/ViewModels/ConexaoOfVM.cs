using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>A instituição como a aba traz: o que veio do fio, o que está por trazer e os botões. Uma
/// linha no quadro dobrado e a face de um cartão no quadro cheio — os mesmos dados dos dois lados.</summary>
public sealed class ConexaoOfVM : ObservableObject
{
    private ItemOf _item;
    private string _codigoDoBanco;
    private bool _mostrarIgnoradas;
    private RelayCommand? _cmdAlternar;
    private RelayCommand? _cmdAlternarIgnoradas;
    public const string AvisoConexaoDireta =
        "conexão DIRETA (não Open Finance): os dados vêm no formato da instituição e o sinal das compras do cartão pode vir trocado — confira a prévia antes de importar";

    /// <summary>As seções e as linhas de cada uma.</summary>
    public ObservableCollection<SecaoDoPainelVM> Secoes { get; } = new();
    public ObservableCollection<ContaEncontradaVM> ContasEncontradas { get; } = new();
    public ObservableCollection<InvestimentoEncontradoVM> InvestimentosEncontrados { get; } = new();
    private string _vozDasEncontradas = "";

    public ConexaoOfVM(ItemOf item)
    {
        _item = item;
        // Item handlers are attached only for rows that arrive in NewItems. Removed rows keep
        // their handlers, and a Reset (Clear) brings no NewItems, so rows added back after a Clear
        // are hooked again only when they come through Add.
        ContasEncontradas.CollectionChanged += (_, e) =>
        {
            // A row's change matters to the summary only when its destination (Escolha) or its
            // hidden flag (Oculta) changes; other row properties leave the table text untouched.
            if (e.NewItems != null) foreach (ContaEncontradaVM v in e.NewItems)
                v.PropertyChanged += (_, p) => { if (p.PropertyName is nameof(ContaEncontradaVM.Escolha) or nameof(ContaEncontradaVM.Oculta)) NotificarDaTabela(); };
            // Only the summary is raised here. Counts such as TemContasEncontradas or
            // TituloDasEncontradas wait for NotificarEncontradas, so whoever fills the lists must
            // call it afterwards.
            OnPropertyChanged(nameof(ResumoDaTabela));
        };
        InvestimentosEncontrados.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (InvestimentoEncontradoVM v in e.NewItems)
                v.PropertyChanged += (_, p) => { if (p.PropertyName is nameof(InvestimentoEncontradoVM.Escolha) or nameof(InvestimentoEncontradoVM.Oculta)) NotificarDaTabela(); };
            OnPropertyChanged(nameof(ResumoDaTabela));
        };
    }

    /// <summary>O título do bloco: de onde vêm os dados.</summary>
    public string TituloVeioDe => "Veio de " + Conector;

    /// <summary>O que esta leitura trouxe das contas e dos investimentos, em uma frase só — para a
    /// pessoa e para o leitor de tela. Itens ocultos ficam de fora da contagem e aparecem à parte.</summary>
    public string ResumoDaTabela
    {
        get
        {
            // Hidden rows are left out of every count below and are reported only through Ocultas.
            var visiveis = ContasEncontradas.Where(e => !e.Oculta).ToList();
            var invVisiveis = InvestimentosEncontrados.Where(e => !e.Oculta).ToList();
            int ocultas = Ocultas;
            int total = visiveis.Count + invVisiveis.Count;
            // With nothing visible, the text is empty when nothing is hidden either, and otherwise
            // it only points to the button that brings hidden rows back.
            if (total == 0)
                return ocultas == 0 ? "" : Plural.De(ocultas, "linha oculta", "linhas ocultas") + ": «Mostrar as ocultas» as traz de volta.";
            // An account already going to an existing account needs a ContaId, no Criar and no
            // NaoTrazer. A visible account with a null Escolha falls into none of the account
            // buckets.
            int existem = visiveis.Count(e => e.Escolha is { Criar: false, NaoTrazer: false, ContaId: { } });
            int novas = visiveis.Count(e => e.Escolha is { Criar: true });
            int fora = visiveis.Count(e => e.Escolha is { NaoTrazer: true })
                     + invVisiveis.Count(e => e.Escolha is { NaoTrazer: true });
            // Variable-income investments enter through their operations whenever they are not
            // left out, including when Escolha is null, since a null Escolha fails the property
            // pattern only for NaoTrazer: false. Check this against semResposta, which also counts
            // null.
            int pelasOperacoes = invVisiveis.Count(e => e.EhRendaVariavel && e.Escolha is { NaoTrazer: false });
            int emAplicacao = invVisiveis.Count(e => !e.EhRendaVariavel && e.Escolha?.AplicacaoId is { });
            int aRegistrar = invVisiveis.Count(e => e.Escolha is { Registrar: true });
            // Abroad counts only fixed income that is not left out, so one row can be counted both
            // here and in emAplicacao or aRegistrar. The parts need not add up to the total.
            int noExterior = invVisiveis.Count(e => !e.EhRendaVariavel && e.NoExterior && e.Escolha is { NaoTrazer: false });
            int semResposta = invVisiveis.Count(e => e.Escolha == null);
            var partes = new List<string>();
            if (existem > 0) partes.Add(existem == 1 ? "1 entra em conta que já existe" : $"{existem} entram em contas que já existem");
            if (novas > 0) partes.Add(novas == 1 ? "1 conta nova é criada" : $"{novas} contas novas são criadas");
            if (emAplicacao > 0) partes.Add(emAplicacao == 1 ? "1 entra em aplicação que já existe" : $"{emAplicacao} entram em aplicações que já existem");
            if (aRegistrar > 0) partes.Add(aRegistrar == 1 ? "1 aplicação nova é registrada" : $"{aRegistrar} aplicações novas são registradas");
            if (pelasOperacoes > 0) partes.Add(pelasOperacoes == 1 ? "1 entra pelas operações" : $"{pelasOperacoes} entram pelas operações");
            if (noExterior > 0) partes.Add(noExterior == 1 ? "1 entra no exterior" : $"{noExterior} entram no exterior");
            if (fora > 0) partes.Add(fora == 1 ? "1 fica de fora" : $"{fora} ficam de fora");
            if (semResposta > 0) partes.Add(semResposta == 1 ? "1 espera a sua resposta" : $"{semResposta} esperam a sua resposta");
            // The parts are joined Portuguese style. For example, 3 parts give "a, b e c"; 1 part
            // gives "a"; 0 parts give "5 itens: ." with nothing after the colon.
            return $"{Plural.De(total, "item", "itens")}: {(partes.Count <= 1 ? string.Concat(partes) : string.Join(", ", partes.Take(partes.Count - 1)) + " e " + partes[^1])}."
                 + (ocultas > 0 ? " " + Plural.De(ocultas, "linha oculta fica", "linhas ocultas ficam") + " para depois." : "");
        }
    }

    /// <summary>
    /// Ocultas walks both lists on every read, and ResumoDaTabela, TemOcultas and the label each
    /// read it again.
    /// </summary>
    public int Ocultas => ContasEncontradas.Count(e => e.Oculta) + InvestimentosEncontrados.Count(e => e.Oculta);
    public bool TemOcultas => Ocultas > 0;
    public string RotuloMostrarOcultas => $"Mostrar as ocultas ({Ocultas})";

    /// <summary>O que o servidor mandou desta instituição. A tela só o recebe pronto.</summary>
    public ItemOf Item => _item;

    /// <summary>Recebe o que o servidor diz agora sobre esta instituição; todas as propriedades são
    /// avisadas de novo.</summary>
    public void ReceberDoServidor(ItemOf item)
    {
        _item = item;
        // An empty property name tells Avalonia bindings that every property changed, which is why
        // the ItemOf-derived getters need no separate notifications. Frase, ProximoPasso and the
        // gesture are fields, so they keep their values until MostrarEstado runs again.
        OnPropertyChanged(string.Empty);
    }

    private bool _noFoco = true;
    public bool NoFoco { get => _noFoco; set => SetProperty(ref _noFoco, value); }
    /// <summary>O resumo curto da leitura, abaixo do estado (por exemplo: «3 produtos lidos»).</summary>
    private string _avisoDaLeitura = "";
    public string AvisoDaLeitura { get => _avisoDaLeitura; set { if (SetProperty(ref _avisoDaLeitura, value)) OnPropertyChanged(nameof(TemAvisoDaLeitura)); } }
    public bool TemAvisoDaLeitura => AvisoDaLeitura.Length > 0;
    private bool _expandida = true;
    /// <summary>O banco da instituição (código COMPE).</summary>
    public string CodigoDoBanco { get => _codigoDoBanco; set { if (SetProperty(ref _codigoDoBanco, value)) OnPropertyChanged(nameof(Titulo)); } }
    /// <summary>O cabeçalho quando a instituição vem recolhida: o nome com o código do banco.</summary>
    public string Titulo
    {
        // With no bank code the title is just the connector name, with no leading separator.
        get { string b = CodigoDoBanco; return (b is { Length: > 0 } ? b + " · " : "") + Conector; }
    }
    /// <summary>Até quando a instituição ficou autorizada a entregar os dados.</summary>
    public string AutorizadoAteTexto
    {
        // A timestamp with no offset is read as UTC before being turned into local time. When the
        // value is null or does not parse, the text is empty and TemAutorizadoAte is false.
        get { return DateTimeOffset.TryParse(Item.ConsentimentoAte, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a) ? "autorizado até " + a.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : ""; }
    }
    public bool TemAutorizadoAte => AutorizadoAteTexto.Length > 0;

    /// <summary>A autorização vence em até 30 dias (ou já venceu).</summary>
    public bool AutorizacaoVencendo(DateTimeOffset agora) =>
        DateTimeOffset.TryParse(Item.ConsentimentoAte, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a)
        && a - agora <= TimeSpan.FromDays(30);

    /// <summary>Pode pedir nova autorização: precisa de atenção ou a autorização está a vencer. A
    /// instituição suspensa nem entra nas contas.</summary>
    public bool PodeReautorizar => !Suspensa
        && (PedeAtencao || AutorizacaoVencendo(PerfilDoProcesso.Relogio().Agora));
    /// <summary>Precisa de atenção: a autorização venceu ou está sem sinal
    /// (LOGIN_ERROR, WAITING_USER_INPUT, INVALID_CREDENTIALS, OUTDATED ou ERROR).
    /// A instituição suspensa não entra.</summary>
    public bool PedeAtencao { get { string s = (Item.Status ?? "").ToUpperInvariant(); return !Suspensa && (s == "LOGIN_ERROR" || s == "WAITING_USER_INPUT" || s == "INVALID_CREDENTIALS" || s == "OUTDATED" || s == "ERROR"); } }
    public string ItemId => Item.ItemId;
    public string Conector => string.IsNullOrWhiteSpace(Item.Conector) ? "Instituição" : Item.Conector;
    public bool Suspensa => !string.IsNullOrWhiteSpace(Item.SuspensoEm);
    /// <summary>
    /// Only LOGIN_ERROR and OUTDATED block reading. The other attention statuses do not.
    /// </summary>
    public bool NaoDeveSerLida { get { string s = (Item.Status ?? "").ToUpperInvariant(); return s == "LOGIN_ERROR" || s == "OUTDATED"; } }

    /// <summary>A instituição avisou que o produto com este prefixo veio incompleto.</summary>
    public bool ProdutoIncompleto(string prefixo)
    {
        var av = Item.Avisos;
        // Warnings are matched as prefix + "_INCOMPLETO" with case ignored. For example, prefixo
        // "CARTAO" matches "cartao_incompleto".
        return av != null && av.Any(a => string.Equals(a, prefixo + "_INCOMPLETO", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A instituição atualizou algumas contas e outras não.</summary>
    public bool AtualizadaEmParte => string.Equals(Item.ExecutionStatus, "PARTIAL_SUCCESS", StringComparison.OrdinalIgnoreCase);
    public string StatusTexto
    {
        get
        {
            // Suspension is checked before the status, so a suspended connection never shows its
            // status text.
            if (Suspensa) return "suspenso: contrate para religar";
            string dt = "";
            if (DateTimeOffset.TryParse(Item.AtualizadoEm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a))
                dt = " " + a.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
            // Only the success branch gets the date and time. An unknown status is treated as up
            // to date.
            return (Item.Status ?? "").ToUpperInvariant() switch
            {
                "LOGIN_ERROR" or "WAITING_USER_INPUT" or "INVALID_CREDENTIALS" => "pede nova autenticação",
                "OUTDATED" or "ERROR" => "desatualizado",
                "UPDATING" => "atualizando…",
                _ => (AtualizadaEmParte ? "atualizado em parte" : "atualizado") + dt,
            };
        }
    }
    /// <summary>O que o leitor de tela diz de uma instituição ligada: o nome e o estado.</summary>
    public string NomeAcessivel => Conector + ": " + StatusTexto;
    /// <summary>Quando esta instituição foi conectada.</summary>
    public string ConectadaEmTexto =>
        DateTimeOffset.TryParse(Item.CriadoEm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a)
            ? "conectada " + a.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : "";
    /// <summary>Conexão direta (fio de dados, não Open Finance): o aviso fica no cabeçalho.</summary>
    public bool ConexaoDireta => Item.OpenFinance == false;
    public bool Expandida { get => _expandida; set { if (SetProperty(ref _expandida, value)) OnPropertyChanged(nameof(RotuloDoExpandir)); } }
    public string RotuloDoExpandir => Expandida ? "Recolher" : "Expandir";
    public RelayCommand AlternarCommand => _cmdAlternar ??= new RelayCommand(() => Expandida = !Expandida);

    /// <summary>Todas as linhas, das seções (para contar e para o que liga a instituição inteira).</summary>
    public IEnumerable<LinhaDoPainelVM> Linhas => Secoes.SelectMany(s => s.Linhas);

    /// <summary>As linhas ignoradas (não são desta pessoa) ficam escondidas até a pessoa pedir.</summary>
    public bool MostrarIgnoradas
    {
        get => _mostrarIgnoradas;
        // Rows decide their own visibility from this flag, so each one is told to recompute. Rows
        // are not rebuilt.
        set { if (SetProperty(ref _mostrarIgnoradas, value)) { OnPropertyChanged(nameof(RotuloDasIgnoradas)); foreach (var l in Linhas) l.NotificarVisivel(); } }
    }
    public int Ignoradas => Linhas.Count(l => l.Ignorada);
    public bool TemIgnoradas => Ignoradas > 0;
    /// <summary>
    /// With zero ignored rows the plural form is used ("0 linhas ignoradas"). TemIgnoradas is what
    /// hides the label in that case.
    /// </summary>
    public string RotuloDasIgnoradas => (Ignoradas == 1 ? "1 linha ignorada (não é desta pessoa)" : $"{Ignoradas} linhas ignoradas (não são desta pessoa)") + (MostrarIgnoradas ? " · esconder" : " · mostrar");
    public RelayCommand AlternarIgnoradasCommand => _cmdAlternarIgnoradas ??= new RelayCommand(() => MostrarIgnoradas = !MostrarIgnoradas);
    /// <summary>Depois da colheita as linhas são as mesmas instâncias, então a lista da tela não recria
    /// nada: avisa-se o contador.</summary>
    public void NotificarIgnoradas()
    {
        OnPropertyChanged(nameof(Ignoradas));
        OnPropertyChanged(nameof(TemIgnoradas));
        OnPropertyChanged(nameof(RotuloDasIgnoradas));
    }

    /// <summary>Há contas desta instituição ainda sem destino.</summary>
    public bool TemContasEncontradas => ContasEncontradas.Count > 0;
    public string TituloDasEncontradas
    {
        get
        {
            var partes = new List<string>();
            if (ContasEncontradas.Count > 0) partes.Add(Plural.De(ContasEncontradas.Count, "conta", "contas"));
            if (InvestimentosEncontrados.Count > 0) partes.Add(Plural.De(InvestimentosEncontrados.Count, "investimento", "investimentos"));
            // With both lists empty this reads "Encontramos  desta instituição…". It is meant to
            // be shown only when TemTabela is true.
            return "Encontramos " + string.Join(" e ", partes) + " desta instituição ainda sem destino no BRABELIX. Confira e confirme.";
        }
    }
    public bool TemInvestimentosEncontrados => InvestimentosEncontrados.Count > 0;
    public bool TemTabela => TemContasEncontradas || TemInvestimentosEncontrados;
    /// <summary>O rótulo do botão de confirmar: com contas visíveis na tabela, diz que os lançamentos vêm junto.</summary>
    public string RotuloDoConfirmar => ContasEncontradas.Any(e => !e.Oculta) ? "Confirmar e trazer os lançamentos" : "Confirmar e trazer";
    /// <summary>Uma escolha ou o ocultar de uma linha mudou: o texto da tabela recalcula.</summary>
    private void NotificarDaTabela()
    {
        foreach (var n in new[] { nameof(ResumoDaTabela), nameof(Ocultas), nameof(TemOcultas), nameof(RotuloMostrarOcultas), nameof(RotuloDoConfirmar) })
            OnPropertyChanged(n);
    }
    public string VozDasEncontradas { get => _vozDasEncontradas; set { if (SetProperty(ref _vozDasEncontradas, value)) OnPropertyChanged(nameof(TemVozDasEncontradas)); } }
    public bool TemVozDasEncontradas => VozDasEncontradas.Length > 0;
    public void NotificarEncontradas()
    {
        foreach (var n in new[] { nameof(TemContasEncontradas), nameof(TituloDasEncontradas), nameof(TemInvestimentosEncontrados), nameof(TemTabela), nameof(RotuloDoConfirmar), nameof(ResumoDaTabela), nameof(Ocultas), nameof(TemOcultas), nameof(RotuloMostrarOcultas) })
            OnPropertyChanged(n);
    }
    /// <summary>A conexão direta é a que não passa pela rede do Open Finance: os dados vêm no formato da
    /// instituição e o sinal das compras do cartão pode vir trocado. O aviso entra só para a conexão
    /// direta.</summary>
    public string AvisoDaConexao => ConexaoDireta ? AvisoConexaoDireta : "";

    /// <summary>Os avisos da instituição resumidos em uma fala de quem lê.</summary>
    public string AvisoDaInstituicao => AvisosDaInstituicao.Resumo(Item.Avisos, Item.PendentesDeAutorizacao, Item.Indisponiveis) ?? "";
    public bool TemAvisoDaInstituicao => AvisoDaInstituicao.Length > 0;

    /// <summary>O alerta da Pluggy sobre os incidentes da conexão, traduzido.</summary>
    public string AvisoDaPluggy => Services.AvisoDaPluggy.Frase(Item.Incidentes);
    public bool TemAvisoDaPluggy => AvisoDaPluggy.Length > 0;

    /// <summary>A situação em uma frase de quem lê e o próximo passo, no bloco de cima da aba. O gesto diz
    /// o que o botão da aba faz.</summary>
    private string _frase = "";
    public string Frase { get => _frase; private set => SetProperty(ref _frase, value); }
    private string _proximoPasso = "";
    public string ProximoPasso { get => _proximoPasso; private set { if (SetProperty(ref _proximoPasso, value)) OnPropertyChanged(nameof(TemGestoNoProximoPasso)); } }
    private string _gesto = GestoNada;
    /// <summary>O que o botão do próximo passo faz: um dos gestos abaixo, para a tela e o VM
    /// falarem a mesma língua.</summary>
    public string GestoDoProximoPasso { get => _gesto; private set { if (SetProperty(ref _gesto, value)) OnPropertyChanged(nameof(TemGestoNoProximoPasso)); } }
    /// <summary>
    /// This compares the field, not the property, and gives the same result. Any gesture string
    /// other than GestoNada shows the button.
    /// </summary>
    public bool TemGestoNoProximoPasso => _gesto != GestoNada;
    public const string GestoNada = "nada";
    public const string GestoRenovar = "renovar";
    public const string GestoAtualizar = "atualizar";
    public const string GestoConfirmar = "confirmar";
    public const string GestoLicenca = "licenca";
    public const string GestoTrazer = "trazer";

    /// <summary>O aviso guardado antes de atualizar, pronto para mostrar. Vazio quando não há.</summary>
    private string _avisoAntesDeAtualizar = "";
    public string AvisoAntesDeAtualizar { get => _avisoAntesDeAtualizar; internal set => SetProperty(ref _avisoAntesDeAtualizar, value); }

    /// <summary>O desenho do estado e do próximo passo: o estado na Frase e o passo no ProximoPasso.</summary>
    internal void MostrarEstado(string frase, string passo, string gesto)
    {
        Frase = frase;
        ProximoPasso = passo;
        GestoDoProximoPasso = gesto;
        // Setting the three fields raises their own notifications. The combined accessible name
        // depends on Frase and ProximoPasso, so it is raised once after both are set.
        OnPropertyChanged(nameof(NomeAcessivelDoEstado));
    }
    /// <summary>O leitor de tela anuncia o estado e o próximo passo como um só.</summary>
    public string NomeAcessivelDoEstado => $"{Conector}: {Frase} Próximo passo: {ProximoPasso}";

    /// <summary>A instituição avisou que chegou ao limite. A regra mora em
    /// <see cref="AvisosDaInstituicao"/>.</summary>
    public bool LimiteDoMes => AvisosDaInstituicao.TemLimiteDoMes(Item.Avisos);

    /// <summary>Vencimento da autorização Open Finance, na data local. Sem vencimento informado, null.</summary>
    public DateTime? VenceEm =>
        DateTimeOffset.TryParse(Item.ConsentimentoAte, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a)
            ? a.ToLocalTime().Date : null;

    /// <summary>Quando a instituição foi atualizada pela última vez.</summary>
    public DateTime? AtualizadaEm =>
        DateTimeOffset.TryParse(Item.AtualizadoEm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var a)
            ? a.ToLocalTime().DateTime : null;

    /// <summary>Ligadas sozinhas, em uma frase de quem lê.</summary>
    public string VozDasLigadasSozinhas =>
        LigadasSozinhas.Count == 0 ? "" : "Ligadas sem perguntar: " + string.Join("; ", LigadasSozinhas) + ".";

    /// <summary>Os nomes do que foi ligado sem perguntar.</summary>
    public ObservableCollection<string> LigadasSozinhas { get; } = new();

    /// <summary>Avisa a tela da lista das ligadas sozinhas e da frase correspondente.</summary>
    public void NotificarLigadasSozinhas()
    {
        // The collection raises no notification for these derived properties, so whoever changes
        // LigadasSozinhas must call this afterwards.
        OnPropertyChanged(nameof(VozDasLigadasSozinhas));
        OnPropertyChanged(nameof(TemLigadasSozinhas));
    }
    public bool TemLigadasSozinhas => LigadasSozinhas.Count > 0;

    /// <summary>Se a instituição foi conectada agora.</summary>
    public bool TemLigacaoNova { get; set; }
}
