/*
 * Backs the people screen: it shows everyone as a two-level tree of roots and their current
 * dependents. It creates natural or legal persons and edits, activates, hides and deletes them. It
 * keeps two side records in step with each person: the dependency link to a titular and the entry
 * in «Quem declara», which is a unidade_declaratoria row. All repositories and services here share
 * the one SqliteConnection given to the constructor, and almost every successful action ends in
 * Recarregar, which rebuilds Pessoas and re-announces the derived warnings. Creating and editing
 * share the same form fields, and _editandoId tells which mode is live. Every outcome is reported
 * through Resultado, and CPF/CNPJ errors are routed to sit under the document field.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using BRABELIX.App.Services;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed partial class PessoasViewModel : ViewModelBase
{
    /// <summary>
    /// All three wrap the same connection kept in _conn, which the direct Dapper queries below also
    /// use, so every read and write on this screen goes through one connection.
    /// </summary>
    private readonly PessoaRepository _pessoas;
    private readonly UnidadeDeclaratoriaRepository _unidades;
    private readonly PessoaService _servico;
    private string _nome = "", _cpf = "", _nascimento = "";
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Today as yyyy-MM-dd, fixed at construction or injected through hojeIso. The format is
    /// fixed-width and zero-padded, so ordinal string comparison against it orders dates correctly;
    /// RecusaDoNascimentoFuturo and AplicarEixosDaEdicao rely on that.
    /// </summary>
    private readonly string _hoje;
    private bool _ehJuridica;
    /// <summary>
    /// Starts checked because the default role, index 0 (titular), needs no titular, so
    /// DeclaraSugerido starts out true.
    /// </summary>
    private bool _declara = true;
    private string? _resultado;
    private PessoaLinha? _selecionada;
    /// <summary>
    /// Index into Papeis. PapelAtual clamps it, so even an out-of-range value resolves to a real
    /// key.
    /// </summary>
    private int _papelEscolhido;
    private bool _dependenteIrpf;
    /// <summary>
    /// Index into Pessoas; NomesDeTitular lists the same rows in the same order. -1 means no
    /// titular has been chosen.
    /// </summary>
    private int _titularEscolhido = -1;
    private string _vinculoDesde = "";

    /// <summary>Só REDESENHA a lista — guarda apenas os ids dos titulares cujos
    /// dependentes estão recolhidos. Nunca toca nos dados: recolher não é excluir
    /// nem desativar, é só olhar de outro jeito.</summary>
    private readonly HashSet<long> _recolhidos = new();

    /// <summary>
    /// Rebuilt wholesale by Recarregar. Roots sit at Nivel 0, and each root is followed by its
    /// dependents at Nivel 1 unless its id is in _recolhidos.
    /// </summary>
    public ObservableCollection<PessoaLinha> Pessoas { get; } = new();
    /// <summary>
    /// Built on first read with ??=, so the property hands out the same command instance every
    /// time.
    /// </summary>
    private CommunityToolkit.Mvvm.Input.RelayCommand<PessoaLinha>? _cmdAlternarDependentesCommand;
    /// <summary>Dobra/desdobra os dependentes de um titular. Só toca na VISTA
    /// (quais titulares estão recolhidos): não grava nada e não muda nada do
    /// cadastro.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand<PessoaLinha> AlternarDependentesCommand =>
        _cmdAlternarDependentesCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand<PessoaLinha>(linha =>
        {
            // A row without dependents has nothing to fold, so toggling it would only store an id
            // with no visible effect.
            if (linha is null || !linha.TemDependentes) return;
            // HashSet.Remove returns false when the id was absent, so this single line flips the
            // state: a present id is removed (unfold) and an absent one is added (fold).
            if (!_recolhidos.Remove(linha.P.Pessoa.Id)) _recolhidos.Add(linha.P.Pessoa.Id);
            // Folded dependents are simply not added by Recarregar, so a full reload is what makes
            // the toggle show.
            Recarregar();
        });

    public PessoasViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _pessoas = new PessoaRepository(conn);
        _unidades = new UnidadeDeclaratoriaRepository(conn);
        _servico = new PessoaService(conn);
        // Without an injected date, the system date is formatted as yyyy-MM-dd so it compares
        // directly with the ISO strings stored in the database.
        _hoje = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd");
        _vinculoDesde = DataDoDominio.ParaTela(_hoje);
        // _vinculoAte is declared further down with an empty initializer. Field initializers run
        // before the constructor body, so this assignment is the value the screen sees.
        _vinculoAte = DataDoDominio.ParaTela(_hoje);
        CriarCommand = new RelayCommand(Criar);
        CriarUnidadeCommand = new RelayCommand(CriarUnidade);
        EncerrarDependenciaCommand = new RelayCommand(EncerrarDependencia);
        // Must run here so Pessoas is filled before the count check below and before the view
        // first binds.
        Recarregar();
        // Read once: TemCadastroDoBanco has no setter, so data that arrives later only shows with
        // a new instance. PreencherDoBanco re-reads the data on each click regardless.
        TemCadastroDoBanco = CadastrosDoBanco.Ler(conn).Count > 0;
        // With an import waiting and nobody registered, the user is told to create the owner
        // first. Criar later calls VoltarParaAImportacaoEmEspera to resume the import.
        if (Pessoas.Count == 0 && ArquivoParaImportar.RotaEmEspera is not null)
            Resultado = "Para criar a conta do arquivo, cadastre primeiro a pessoa dona dela. " +
                        "Depois disso, a importação volta com o arquivo.";
    }

    /// <summary>Data de nascimento depois de hoje é recusada. DataDoDominio.RecusaDigitada
    /// olha só o FORMATO — aqui olhamos o valor, com o mesmo `_hoje` da tela.</summary>
    private string? RecusaDoNascimentoFuturo(string? iso)
    {
        // Both sides are yyyy-MM-dd, so ordinal order equals calendar order. A date equal to _hoje
        // passes and any later one is refused. A null date is left to the format check and yields
        // no refusal here.
        if (iso is null || string.CompareOrdinal(iso, _hoje) <= 0) return null;
        return "A data de nascimento " + DataDoDominio.ParaTela(iso) +
               " é depois de hoje: confira o dia e o ano. Nada foi gravado.";
    }

    /// <summary>
    /// Supplied by whoever opens the screen. It receives a route and returns null when navigation
    /// happened, or a refusal text otherwise.
    /// </summary>
    public Func<string, string?>? Navegar { get; init; }

    /// <summary>Leva de volta ao arquivo que abriu o cadastro, se havia um em espera — o
    /// mesmo padrão das contas. O devido é da PESSOA: cadastrada a pessoa-mãe, importar a
    /// filha.</summary>
    private void VoltarParaAImportacaoEmEspera()
    {
        var destino = ArquivoParaImportar.RotaEmEspera;
        // With no navigator or no pending route there is nothing to resume, and the current
        // Resultado is left as it is.
        if (Navegar is null || destino is null) return;
        var recusa = Navegar(destino);
        // The refusal is appended rather than assigned, so the confirmation of the registration
        // just made stays visible.
        if (recusa is not null) Resultado += " A importação não abriu: " + recusa;
    }

    public bool Vazio => Pessoas.Count == 0;
    public string QuantosFmt => Plural.De(Pessoas.Count, "pessoa", "pessoas");
    /// <summary>Quantas delas são dependentes.</summary>
    public string DependentesFmt => Plural.De(Pessoas.Count(p => p.Nivel > 0), "dependente", "dependentes");
    public string MensagemVazio =>
        "Nenhuma pessoa cadastrada. A primeira costuma ser você — e é ela que o cabeçalho mostra como titular.";

    /// <summary>
    /// Plain bound fields holding the text as typed. They are only trimmed, validated and converted
    /// when Criar or SalvarEdicao runs.
    /// </summary>
    public string Nome { get => _nome; set => SetProperty(ref _nome, value); }
    public string Cpf { get => _cpf; set => SetProperty(ref _cpf, value); }
    public string Nascimento { get => _nascimento; set => SetProperty(ref _nascimento, value); }

    public bool EhJuridica
    {
        get => _ehJuridica;
        set
        {
            // SetProperty returns false when the value is unchanged. Returning early then keeps a
            // repeated assignment of the same nature from wiping the fields.
            if (!SetProperty(ref _ehJuridica, value)) return;
            // Campos do outro tipo não podem continuar preenchidos: o CPF de uma pessoa
            // virando empresa vira o CNPJ dela sem ninguém perceber.
            Cpf = "";
            Nascimento = "";
            // Criar never creates a «Quem declara» entry for a legal person, so the box is cleared
            // to match. Switching back to a natural person does not re-check it.
            if (value) Declara = false;
            // These three are computed from EhJuridica and have no backing field, so their change
            // has to be raised by hand.
            OnPropertyChanged(nameof(RotuloDoDocumento));
            OnPropertyChanged(nameof(EhFisica));
            OnPropertyChanged(nameof(AvisoDeDesvio));
        }
    }

    public bool EhFisica => !EhJuridica;
    public string RotuloDoDocumento => EhJuridica ? "CNPJ" : "CPF";

    public bool Declara
    {
        get => _declara;
        // AvisoDeDesvio compares Declara with DeclaraSugerido, so it is raised in addition to the
        // notification SetProperty already sent for Declara.
        set { SetProperty(ref _declara, value); OnPropertyChanged(nameof(AvisoDeDesvio)); }
    }

    /// <summary>Quem NÃO é dependente declara; quem é dependente não, por padrão. O usuário
    /// pode escolher o caminho inverso — o aviso abaixo explica as consequências.</summary>
    public bool DeclaraSugerido => !PrecisaDeTitular;

    /// <summary>
    /// Empty when the box matches the suggestion, and always empty for a legal person. Example:
    /// with role dependente_filho and the IRPF box unchecked, PrecisaDeTitular is true and the
    /// suggestion is false; checking Declara then yields the first message. For a titular the
    /// suggestion is true, so unchecking the box yields the second message.
    /// </summary>
    public string AvisoDeDesvio =>
        Declara == DeclaraSugerido || EhJuridica ? "" : Declara
            ? "Esta pessoa é DEPENDENTE e vai entrar em «Quem declara», com declaração PRÓPRIA: " +
              "confira que o mesmo dedutível não entre na declaração do titular E na dela."
            : "Esta pessoa NÃO é dependente e vai ficar FORA de «Quem declara» — ela não terá " +
              "declaração própria. Se ela declara, marque a caixa.";

    public string Resultado
    {
        // The field is null until the first action. The null-forgiving read only silences the
        // compiler; the two derived properties below handle null themselves.
        get => _resultado!;
        private set
        {
            if (!SetProperty(ref _resultado, value)) return;
            // CPF/CNPJ inválido sai como erro LOGO ABAIXO do campo do documento.
            // ResultadoForaDoDocumento é a outra metade: o rodapé guarda só o que NÃO é
            // daquele campo, para não dizer a mesma frase duas vezes.
            OnPropertyChanged(nameof(ErroDoDocumento));
            OnPropertyChanged(nameof(ResultadoForaDoDocumento));
        }
    }

    /// <summary>
    /// The split is purely by prefix. Criar and SalvarEdicao build document errors as "CPF: " or
    /// "CNPJ: " followed by the validator's message; any other text stays in the footer.
    /// </summary>
    private bool ResultadoEhDoDocumento =>
        _resultado is not null &&
        (_resultado.StartsWith("CPF: ", StringComparison.Ordinal) ||
         _resultado.StartsWith("CNPJ: ", StringComparison.Ordinal));

    /// <summary>Erro de CPF/CNPJ, abaixo do campo do documento.</summary>
    public string ErroDoDocumento => ResultadoEhDoDocumento ? _resultado! : "";

    /// <summary>O resultado SEM a frase do documento: o rodapé mostra o resto (confirmações,
    /// recusas de outra origem) sem repetir o que já apareceu ao lado do campo.</summary>
    public string ResultadoForaDoDocumento => ResultadoEhDoDocumento ? "" : _resultado ?? "";

    public PessoaLinha? Selecionada
    {
        get => _selecionada;
        set
        {
            if (!SetProperty(ref _selecionada, value)) return;
            // Trocar de pessoa desiste de uma exclusão que esperava confirmação.
            _exclusaoPendente = null;
            OnPropertyChanged("SelecionadaTemDependenciaAberta");
            // Ao trocar de pessoa: o histórico e a data sugerida da passagem
            // recalculam JUNTOS, uma vez só.
            AoMudarASelecao();
        }
    }

    /// <summary>
    /// Kept in the same order as Papeis, so the picker's selected index can be stored directly in
    /// PapelEscolhido.
    /// </summary>
    public IReadOnlyList<string> RotulosDePapel => Papeis.Select(p => p.Rotulo).ToList();
    public int PapelEscolhido
    {
        get => _papelEscolhido;
        set
        {
            // The SetProperty result is ignored, so the side effects below run even when the same
            // role is picked again. Declara is overwritten with the suggestion on every
            // assignment, which is why EditarCommand sets Declara only after setting the role and
            // the flag.
            SetProperty(ref _papelEscolhido, value);
            // Titular e sócio não podem ser dependentes DE OUTROS: se o usuário muda o
            // papel depois de ter marcado a caixa, desmarca a caixa — uma escolha
            // impossível não fica guardada em segundo plano com as caixas escurecidas.
            if (!PodeSerDependenteIrpf) DependenteIrpf = false;
            // Trocar de papel muda a sugestão do «Declara».
            Declara = DeclaraSugerido;
            // Each of these is computed from the role, either directly or through DependenteIrpf
            // and Declara, so each one is re-announced after the role changes.
            foreach (var p in new[] { nameof(EhDependente), nameof(ExplicacaoDoPapel),
                                      nameof(PodeSerDependenteIrpf), nameof(PrecisaDeTitular),
                                      nameof(DeclaraSugerido), nameof(AvisoDeDesvio) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>A marca de dependente do imposto de renda não vale para quem não pode depender
    /// de ninguém: titular e sócio ficam sem a opção.</summary>
    public bool PodeSerDependenteIrpf => PapelAtual is not ("titular" or "socio");

    /// <summary>Depende DE ALGUÉM — pelo papel OU pela marca do imposto de renda.
    /// A data e o titular aparecem se qualquer dos dois for verdade: escolher o papel e
    /// marcar a caixa não podem divergir em silêncio.</summary>
    public bool PrecisaDeTitular => EhDependente || DependenteIrpf;
    /// <summary>
    /// Clamped so any stored index maps to a real entry: -1 gives index 0 (titular), and 15 gives
    /// index 9 (socio), the last of the ten roles.
    /// </summary>
    private string PapelAtual => Papeis[Math.Clamp(_papelEscolhido, 0, Papeis.Count - 1)].Chave;
    /// <summary>
    /// Seven of the ten keys start with dependente_. Titular, conjuge and socio do not, so a spouse
    /// counts as depending on someone only through DependenteIrpf.
    /// </summary>
    public bool EhDependente => PapelAtual.StartsWith("dependente_", StringComparison.Ordinal);

    /// <summary>Marca fiscal INDEPENDENTE do papel: parentesco não é marca fiscal, e uma
    /// pessoa pode ser dependente na declaração de outra sem que o campo de papel precise
    /// mentir.</summary>
    public bool DependenteIrpf
    {
        get => _dependenteIrpf;
        set
        {
            // As in PapelEscolhido, the result is not checked, and Declara is reset to the
            // suggestion on every assignment.
            SetProperty(ref _dependenteIrpf, value);
            Declara = DeclaraSugerido;
            foreach (var p in new[] { nameof(PrecisaDeTitular), nameof(DeclaraSugerido),
                                      nameof(AvisoDeDesvio), nameof(ExplicacaoDoPapel) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// The cases are checked in order. Roles that cannot depend on anyone (titular, socio) decide
    /// first; otherwise the text follows the IRPF box.
    /// </summary>
    public string ExplicacaoDoPapel => !PodeSerDependenteIrpf
        ? "Titular e sócio não dependem de ninguém: esta pessoa entrega declaração própria."
        : !DependenteIrpf
            ? "Parentesco não é marca fiscal: marque a caixa só se esta pessoa é dependente " +
              "na declaração. Detalhes na Ajuda (F1)."
            : "Dependente na declaração de outra pessoa: diga de quem, e desde quando. Detalhes na Ajuda (F1).";
    /// <summary>
    /// One name per row of Pessoas, in the same order, so GravarVinculo and AplicarEixosDaEdicao
    /// use the chosen index directly on Pessoas. Dependents hidden under a folded titular are
    /// absent from this list and cannot be chosen.
    /// </summary>
    public IReadOnlyList<string> NomesDeTitular => Pessoas.Select(p => p.Nome).ToList();
    public int TitularEscolhido { get => _titularEscolhido; set => SetProperty(ref _titularEscolhido, value); }
    public string VinculoDesde { get => _vinculoDesde; set => SetProperty(ref _vinculoDesde, value); }

    public RelayCommand CriarCommand { get; }

    public RelayCommand CriarUnidadeCommand { get; }
    /// <summary>
    /// True exactly when AvisoUnidade produced text, so the flag and the message cannot disagree.
    /// </summary>
    public bool TemPessoaSemUnidade => AvisoUnidade.Length > 0;

    public string AvisoUnidade
    {
        get
        {
            // Quem é DEPENDENTE hoje fica FORA do aviso.
            var dependentesHoje = QuemEhDependenteHoje();
            // A person is listed when she has no unit, is a natural person and is not a dependent
            // today. A dependent whose links are all closed does not count as a dependent here, so
            // she is listed.
            var semUnidade = Pessoas
                .Where(p => p.SemUnidade && !p.EhJuridica && !dependentesHoje.Contains(p.P.Pessoa.Id))
                .Select(p => p.Nome).ToList();
            if (semUnidade.Count == 0) return "";
            return "Fora de «Quem declara»: " + string.Join(", ", semUnidade) +
                   ". A DECLARAÇÃO pende de uma unidade — sem ela não há eixo ano-a-ano " +
                   "para essa pessoa. Se ela for dependente, cadastre-a como dependente; " +
                   "se for declarante, use «Pôr a pessoa selecionada em Quem declara».";
        }
    }

    private HashSet<long> QuemEhDependenteHoje()
    {
        // The underscore is escaped because a bare _ in LIKE matches any single character; with
        // ESCAPE '\' the pattern requires the literal prefix "dependente_". A person counts only
        // while she has an open link or has never had one. On SqliteException the set is empty, so
        // the warnings treat nobody as a dependent.
        try { return _conn.Query<long>(
            // Dependente hoje = marca fiscal OU papel começando por «dependente_», com
            // vínculo aberto ou sem vínculo nenhum.
            "SELECT p.id FROM pessoa p WHERE (p.dependente_irpf = 1 OR p.papel LIKE 'dependente\\_%' ESCAPE '\\') " +
            "AND (EXISTS (SELECT 1 FROM vinculo_dependencia v WHERE v.dependente_id = p.id AND v.vigente_ate IS NULL) " +
            "     OR NOT EXISTS (SELECT 1 FROM vinculo_dependencia v WHERE v.dependente_id = p.id))").ToHashSet(); }
        catch (SqliteException) { return new HashSet<long>(); }
    }

    /// <summary>Dependente EM «Quem declara»: o papel ou a marca dizem «depende de alguém»,
    /// e mesmo assim a pessoa tem declaração própria. Isto precisa aparecer enquanto a
    /// pessoa está sendo cadastrada.</summary>
    public string AvisoUnidadeDeDependente
    {
        get
        {
            try
            {
                // Active units owned by anyone whose flag or role says dependent. The names are
                // sorted so the message stays stable between reloads.
                var declara = _conn.Query<string>(
                    "SELECT p.nome FROM unidade_declaratoria u JOIN pessoa p ON p.id = u.pessoa_id " +
                    "WHERE u.ativa = 1 AND u.pessoa_id IN " +
                    "(SELECT id FROM pessoa WHERE dependente_irpf = 1 OR papel LIKE 'dependente\\_%' ESCAPE '\\')" +
                    " ORDER BY p.nome").ToList();
                // Active cases take precedence: the inactive count below is reported only when
                // there are none.
                if (declara.Count > 0)
                    return "Dependente em «Quem declara», com declaração PRÓPRIA: " +
                           string.Join(", ", declara) + ". É legítimo se essa pessoa entrega " +
                           "declaração dela — mas confira que o mesmo dedutível não está sendo " +
                           "contado duas vezes.";

                // Counts inactive units held by the same set of people. Plural.De then chooses the
                // singular or plural text from that count.
                var inativos = _conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM unidade_declaratoria u WHERE u.ativa = 0 AND u.pessoa_id IN " +
                    "(SELECT id FROM pessoa WHERE dependente_irpf = 1 OR papel LIKE 'dependente\\_%' ESCAPE '\\')");
                return inativos == 0 ? ""
                    : Plural.De(inativos, "registro de dependente em «Quem declara» está INATIVO", "registros de dependentes em «Quem declara» estão INATIVOS") +
                      " — dependente entra na ficha «Dependentes» do titular, não como declarante. Nada foi apagado.";
            }
            catch (SqliteException) { return ""; }
        }
    }

    /// <summary>
    /// Evaluates the getter, so every read of this flag runs both queries again.
    /// </summary>
    public bool TemAvisoDeDependente => AvisoUnidadeDeDependente.Length > 0;

    /// <summary>
    /// Computed on every read from the service. Recarregar raises it so the header refreshes after
    /// changes.
    /// </summary>
    public ContextoTitular Titular => _servico.Titular();

    /// <summary>Grava o titular do vínculo de uma pessoa, ou falha — não há meio-vínculo.</summary>
    private void GravarVinculo(long idDaPessoaSalva)
    {
        // Dependente sem titular fica fora de toda declaração: avisa em vez de calar.
        if (PrecisaDeTitular && (TitularEscolhido < 0 || TitularEscolhido >= Pessoas.Count))
            throw new InvalidOperationException(
                "ela foi cadastrada SEM o titular de quem depende, e fica fora de toda " +
                "declaração até ter um: edite-a e escolha «De quem depende».");
        // After the guard above, this return only catches a person who needs no titular. The
        // repeated index check keeps the Pessoas access below in range.
        if (!PrecisaDeTitular || TitularEscolhido < 0 || TitularEscolhido >= Pessoas.Count)
            return;
        // The index refers to Pessoas as it stood when Criar ran. Criar calls this method before
        // Recarregar, so the new row cannot shift the indices first.
        var titularId = Pessoas[TitularEscolhido].P.Pessoa.Id;
        // The screen date is converted to ISO. If it cannot be read, the raw text is passed to
        // Abrir unchanged and that service decides. The new link has no end date and carries the
        // current role key.
        if (titularId == idDaPessoaSalva) return; // não se marca dependente de si mesmo.
        // Vínculo desde a data informada: nos anos anteriores ela aparece como do próprio grupo.
        new VinculoDependenciaService(_conn)
            .Abrir(idDaPessoaSalva, titularId, DataDoDominio.LerParaIso(VinculoDesde) ?? VinculoDesde, null,
                   PapelAtual);
    }

    /// <summary>
    /// Rebuilds the list from the database and restores the selection by id. Each lookup is
    /// wrapped, so a failing query degrades the screen (no links, no nesting) instead of throwing
    /// out of a command.
    /// </summary>
    public void Recarregar()
    {
        // Captured as an id before Clear. The rows are replaced by new PessoaLinha objects, and
        // only the id survives the rebuild.
        var selecionadaAntes = Selecionada?.P.Pessoa.Id;
        Pessoas.Clear();
        Dictionary<long, long> abertos;
        Dictionary<long, string> papeis;
        try
        {
            // Maps each dependent to the id of its open link (vigente_ate null). ToDictionary
            // throws on a dependent with two open links; the catch then empties both maps
            // together.
            abertos = _conn.Query<(long DependenteId, long Id)>(
                    "SELECT dependente_id AS DependenteId, id AS Id FROM vinculo_dependencia WHERE vigente_ate IS NULL")
                .ToDictionary(x => x.DependenteId, x => x.Id);
            papeis = _conn.Query<(long Id, string Papel)>("SELECT id AS Id, papel AS Papel FROM pessoa")
                .ToDictionary(x => x.Id, x => x.Papel);
        }
        catch
        {
            abertos = new Dictionary<long, long>();
            papeis = new Dictionary<long, string>();
        }

        // Listar(true) supplies the people this list can show; titularDe and the roots are both
        // computed from this set.
        var todas = _servico.Listar(true).ToList();
        var titularDe = new Dictionary<long, long>();
        try
        {
            var svc = new VinculoDependenciaService(_conn);
            // titularDe maps each dependent to her titular as of _hoje. An entry is kept only when
            // that titular is also in the list, so nobody is nested under a missing row. Any
            // failure leaves the map empty, and everyone becomes a root.
            foreach (var p in todas)
                if (svc.TitularEm(p.Pessoa.Id, _hoje) is { } tit && todas.Any(x => x.Pessoa.Id == tit))
                    titularDe[p.Pessoa.Id] = tit;
        }
        catch { titularDe = new Dictionary<long, long>(); }

        var dependentesHoje = QuemEhDependenteHoje();

        // Builds one row. The age alert is computed only for a person with an open link, from her
        // birth date, _hoje and her stored role, so a closed or absent link never shows an age
        // warning.
        PessoaLinha Linha(PessoaNaCasa p, int nivel, string dependeDe, int dependentes)
        {
            long? aberto = abertos.TryGetValue(p.Pessoa.Id, out var vinculoId) ? vinculoId : null;
            var alerta = aberto is null
                ? null
                : DependenciaLegal.Alerta(p.Pessoa.DataNascimento, _hoje, papeis.GetValueOrDefault(p.Pessoa.Id));
            return new PessoaLinha(p, aberto, alerta)
            {
                Nivel = nivel,
                DependeDe = dependeDe,
                Dependentes = dependentes,
                Recolhido = _recolhidos.Contains(p.Pessoa.Id),
                EhDependenteSemDeclarar = dependentesHoje.Contains(p.Pessoa.Id),
                HistoricoDaDependencia = HistoricoNaLinha(p.Pessoa.Id)
            };
        }

        // Raiz: quem não depende de ninguém da lista, ou cujo titular também depende de alguém.
        var raizes = todas
            .Where(p => !titularDe.ContainsKey(p.Pessoa.Id) || titularDe.ContainsKey(titularDe[p.Pessoa.Id]))
            .ToList();
        // Roots are people with no titular in the list, plus people whose titular is also a
        // dependent. With A, B dependent on A and C dependent on B: A and C are roots, B nests
        // under A, and C appears at top level instead of a third level. The tree is therefore
        // never deeper than two.
        foreach (var raiz in raizes)
        {
            // !raizes.Contains(p) keeps someone who is already a root from also being printed as a
            // dependent.
            var deps = todas
                .Where(p => titularDe.TryGetValue(p.Pessoa.Id, out var t) && t == raiz.Pessoa.Id && !raizes.Contains(p))
                .ToList();
            // The dependent count is passed even while the root is folded, so the row can still
            // show that it has dependents and be unfolded.
            Pessoas.Add(Linha(raiz, 0, "", deps.Count));
            if (_recolhidos.Contains(raiz.Pessoa.Id)) continue;
            foreach (var dep in deps)
                Pessoas.Add(Linha(dep, 1, "dependente de " + raiz.Pessoa.Nome, 0));
        }

        // All of these are computed from Pessoas or the database without a backing field, so they
        // are re-announced by hand.
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(QuantosFmt));
        OnPropertyChanged(nameof(DependentesFmt));
        OnPropertyChanged(nameof(TemPessoaSemUnidade));
        OnPropertyChanged(nameof(AvisoUnidade));
        OnPropertyChanged(nameof(AvisoUnidadeDeDependente));
        OnPropertyChanged(nameof(TemAvisoDeDependente));
        OnPropertyChanged(nameof(Titular));
        OnPropertyChanged(nameof(NomesDeTitular));
        OnPropertyChanged(nameof(AvisoIdadeDependente));
        OnPropertyChanged(nameof(TemAlertaDeIdade));
        // Looks for the new row with the same id. If that person is gone, or is now hidden under a
        // folded titular, the selection becomes null.
        if (selecionadaAntes is { } sel)
            Selecionada = Pessoas.FirstOrDefault(p => p.P.Pessoa.Id == sel);
        OnPropertyChanged(nameof(NomesDeNovoTitular));
        // Called unconditionally. If the selection setter saw no change it would not refresh the
        // history, and after a write the history itself may have changed.
        AoMudarASelecao();
    }

    private string _vinculoAte = "";

    private RelayCommand? _cmdPassarDependenciaCommand;
    /// <summary>Data em que a dependência em aberto TERMINA. Vazio = hoje.</summary>
    public string VinculoAte { get => _vinculoAte; set => SetProperty(ref _vinculoAte, value); }

    public bool TemAlertaDeIdade => Pessoas.Any(p => p.TemAlerta);

    public string AvisoIdadeDependente
    {
        get
        {
            // Uses the TemAlerta computed per row in Recarregar, so only people with an open link
            // and an age alert are named.
            var comAlerta = Pessoas.Where(p => p.TemAlerta).Select(p => p.Nome).ToList();
            if (comAlerta.Count == 0) return "";
            return "Confira a idade de: " + string.Join(", ", comAlerta) + ". Pela Lei 9.250/1995, art. 35, " +
                "a dependência vale até " + 21 + " anos — ou " +
                24 + " se estiver cursando ensino superior/escola " +
                "técnica, e sem limite se for incapacitado para o trabalho. O BRABELIX NÃO remove ninguém: " +
                "se for o caso, encerre a dependência na data certa.";
        }
    }

    public RelayCommand EncerrarDependenciaCommand { get; }

    public void EncerrarDependencia()
    {
        try
        {
            // Called inside the try, so anything it throws becomes the "Não deu para encerrar"
            // message instead of escaping.
            ExigirEscrita();
            if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
            // Only an open link can be ended. Its id comes from the row, which Recarregar filled
            // from vinculo_dependencia.
            if (Selecionada.VinculoAbertoId is not { } id)
            {
                Resultado = "«" + Selecionada.Nome + "» não tem dependência ABERTA — não há o que " +
                            "encerrar (quem já saiu continua no passado, e o passado não se mexe).";
                return;
            }
            // Blank means today. Otherwise the screen date is converted to ISO, or the trimmed
            // text is kept as typed when it cannot be converted, and Encerrar decides whether to
            // accept it.
            var ate = string.IsNullOrWhiteSpace(VinculoAte)
                ? _hoje : DataDoDominio.LerParaIso(VinculoAte) ?? VinculoAte.Trim();
            new VinculoDependenciaService(_conn).Encerrar(id, ate, "encerrada na tela");
            Resultado = "Dependência de «" + Selecionada.Nome + "» encerrada em " +
                        DataDoDominio.ParaTela(ate) + ". Os anos em que " +
                        "ela FOI dependente continuam como estavam — o encerramento vale daí para frente.";
            // Reloads after the message is set, so the row loses its open link and any age alert
            // goes with it.
            Recarregar();
        }
        catch (Exception ex) { Resultado = "Não deu para encerrar: " + ex.Message; }
        // Raises Resultado even when the text is unchanged, so repeating the same message still
        // reaches the view.
        OnPropertyChanged(nameof(Resultado));
    }

    // ---- Passar a dependência para outro titular ---------------------------
    private int _novoTitularEscolhido = -1;
    /// <summary>
    /// Same order as Pessoas, so NovoTitularEscolhido indexes Pessoas directly.
    /// </summary>
    public IReadOnlyList<string> NomesDeNovoTitular => Pessoas.Select(p => p.Nome).ToList();
    public int NovoTitularEscolhido { get => _novoTitularEscolhido; set => SetProperty(ref _novoTitularEscolhido, value); }
    private string _passagemDesde = "";
    public string PassagemDesde { get => _passagemDesde; set => SetProperty(ref _passagemDesde, value); }

    public RelayCommand PassarDependenciaCommand =>
        _cmdPassarDependenciaCommand ??= new RelayCommand(PassarDependencia);

    /// <summary>
    /// Replaced wholesale by AoMudarASelecao. The setter does not notify, so that method raises the
    /// change itself.
    /// </summary>
    public IReadOnlyList<string> HistoricoDaSelecionada { get; private set; } = Array.Empty<string>();
    public bool TemHistoricoDaSelecionada => HistoricoDaSelecionada.Count > 0;
    public string TituloDoHistorico => Selecionada is null ? "" :
        "De quem «" + Selecionada.Nome + "» é dependente, ano a ano";
    /// <summary>
    /// Id of the person the transfer form was last prepared for. Comparing against it lets reloads
    /// refresh the history without wiping what the user typed in the form.
    /// </summary>
    private long? _idDaPassagem;

    private void AoMudarASelecao()
    {
        try
        {
            var svc = new VinculoDependenciaService(_conn);
            // One phrase per year from HistoricoPorAno for the selected person, or an empty list
            // when nothing is selected.
            IReadOnlyList<string> hist = Selecionada is null
                ? Array.Empty<string>()
                : svc.HistoricoPorAno(Selecionada.P.Pessoa.Id).Select(t => t.Frase).ToList();
            HistoricoDaSelecionada = hist;
            // Only a different person resets the new-titular choice and the suggested start. The
            // same person after a reload keeps the form as typed.
            if (Selecionada?.P.Pessoa.Id != _idDaPassagem)
            {
                _idDaPassagem = Selecionada?.P.Pessoa.Id;
                NovoTitularEscolhido = -1;
                // A start date is suggested only when there is an open link to pass; otherwise the
                // date is cleared.
                PassagemDesde = Selecionada?.VinculoAbertoId is null
                    ? ""
                    : DataDoDominio.ParaTela(svc.InicioSugeridoDaPassagem(Selecionada.P.Pessoa.Id, _hoje));
            }
        }
        catch (SqliteException) { HistoricoDaSelecionada = Array.Empty<string>(); }
        OnPropertyChanged(nameof(HistoricoDaSelecionada));
        OnPropertyChanged(nameof(TemHistoricoDaSelecionada));
        OnPropertyChanged(nameof(TituloDoHistorico));
    }

    /// <summary>Histórico resumido na linha, OU "" quando o titular nunca trocou.</summary>
    private string HistoricoNaLinha(long id)
    {
        try
        {
            var h = new VinculoDependenciaService(_conn).HistoricoPorAno(id);
            // Fewer than two entries means the titular never changed, so the row shows nothing.
            // With two or more, the phrases are joined with a middle dot.
            if (h.Count < 2) return "";
            return string.Join(" · ", h.Select(t => t.Frase));
        }
        catch (SqliteException) { return ""; }
    }

    /// <summary>Encerra o vínculo ATUAL e abre um novo, com outro titular, a partir
    /// de uma data — sem mexer nos anos anteriores. O antigo não é apagado: o histórico
    /// «de quem dependeu, ano a ano» continua inteiro.</summary>
    public void PassarDependencia()
    {
        try
        {
            // Inside the try, so anything it throws becomes the "Não deu para passar" message.
            ExigirEscrita();
            if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
            var nome = Selecionada.Nome;
            if (Selecionada.VinculoAbertoId is null)
            { Resultado = "«" + nome + "» não tem dependência aberta: não há o que passar."; return; }
            // An index outside Pessoas, including the initial -1, means no new titular was picked.
            if (NovoTitularEscolhido < 0 || NovoTitularEscolhido >= Pessoas.Count)
            { Resultado = "Escolha o novo titular: a pessoa em cuja declaração ela passa a ser dependente."; return; }
            var novo = Pessoas[NovoTitularEscolhido];
            // Converted to ISO when it can be read; otherwise the trimmed raw text goes to the
            // service, which may refuse it.
            var desde = DataDoDominio.LerParaIso(PassagemDesde) ?? (PassagemDesde ?? "").Trim();

            // Que titular ela tem HOJE — antes de mexer em qualquer coisa, para a frase
            // de retorno ser exata.
            var svc = new VinculoDependenciaService(_conn);
            // The old titular is looked up before PassarParaOutroTitular runs, because afterwards
            // the open link is the new one.
            var abertoAntes = svc.DoDependente(Selecionada.P.Pessoa.Id)
                .FirstOrDefault(v => v.VigenteAte is null);
            // Null when the old titular is not a visible row. The message then omits the part
            // saying until when she stays with the previous titular.
            var nomeAntigo = abertoAntes is null
                ? null
                : Pessoas.FirstOrDefault(x => x.P.Pessoa.Id == abertoAntes.TitularId)?.Nome;

            var pas = svc.PassarParaOutroTitular(Selecionada.P.Pessoa.Id, novo.P.Pessoa.Id, desde);
            // On refusal, the service's reason is shown and nothing is reloaded.
            if (!pas.Passou)
            {
                Resultado = "A dependência de «" + nome + "» não foi passada: " + pas.Recusa + ". Nada foi gravado.";
                return;
            }
            // The day before the new start is the last day under the old titular. A start on the
            // first of a month gives the last day of the previous month.
            var iso = DateTime.Parse(desde, System.Globalization.CultureInfo.InvariantCulture).AddDays(-1).ToString("yyyy-MM-dd");
            Resultado = "«" + nome + "» passa a ser dependente de «" + novo.Nome + "» a partir de " +
                DataDoDominio.ParaTela(desde) + (nomeAntigo is null ? "" : "; até " +
                DataDoDominio.ParaTela(iso) + " segue dependente de «" + nomeAntigo + "»") +
                ". Os anos anteriores ficam como estavam.";
            // Cleared so AoMudarASelecao treats the selection as new and recomputes the suggested
            // start from the changed links.
            _idDaPassagem = null;
            Recarregar();
        }
        catch (Exception ex) { Resultado = "Não deu para passar a dependência: " + ex.Message; }
    }

    /// <summary>Abre esta tela JÁ no registro em que o usuário estava. Sem o registro na
    /// lista, fica como está.</summary>
    public PessoasViewModel AbrirSobre(Services.ItemSelecionado? sobre)
    {
        // Only an item whose Tipo is "pessoa" applies. An id not found in Pessoas, for example one
        // hidden under a folded titular, leaves the selection as it was.
        if (sobre is { Tipo: "pessoa" })
        {
            var achada = Pessoas.FirstOrDefault(p => p.P.Pessoa.Id == sobre.Id);
            if (achada is not null) Selecionada = achada;
        }
        // Returns the same instance so the call can be chained right after construction.
        return this;
    }

    /// <summary>Há cadastro enviado por uma instituição (Open Finance) para preencher a ficha.</summary>
    public bool TemCadastroDoBanco { get; }

    public RelayCommand PreencherDoBancoCommand =>
        _cmdPreencherDoBancoCommand ??= new RelayCommand(PreencherDoBanco);

    private void PreencherDoBanco()
    {
        // Re-read on every click, so data that arrived after construction is used even though
        // TemCadastroDoBanco was fixed at that point.
        var cadastros = CadastrosDoBanco.Ler(_conn);
        if (cadastros.Count == 0)
        {
            Resultado = "Nenhum cadastro chegou pelo Open Finance. Ele vem quando a instituição envia " +
                        "a identidade do titular, ao atualizar as conexões.";
            return;
        }
        var digitado = SoDigitos(Cpf ?? "");
        // Picks the entry whose Documento equals the digits typed in the document field. With
        // nothing typed or no match, the first entry is used.
        var cadastro = cadastros.FirstOrDefault(x => digitado.Length > 0 && x.Documento == digitado) ?? cadastros[0];
        // While editing, the nature of the person cannot change, so a mismatched entry is refused.
        // Outside editing, the form simply adopts the entry's nature.
        if (EmEdicao && cadastro.EhCnpj != EhJuridica)
        {
            Resultado = cadastro.EhCnpj
                ? "O cadastro da instituição é de uma empresa, e esta pessoa é física: nada foi preenchido."
                : "O cadastro da instituição é de uma pessoa física, e esta pessoa é uma empresa: nada foi preenchido.";
            return;
        }
        // Set first because the EhJuridica setter clears Cpf and Nascimento; assigning it after
        // them would erase the values just filled in.
        EhJuridica = cadastro.EhCnpj;
        Nome = cadastro.Nome;
        Cpf = cadastro.Documento ?? "";
        if (!cadastro.EhCnpj && cadastro.NascimentoIso is { } nascimento)
            Nascimento = DataDoDominio.ParaTela(nascimento);
        Resultado = "Preenchido com o cadastro que a instituição enviou pelo Open Finance: confira e clique em " +
                    (EmEdicao ? "«Gravar a edição»." : "«Criar a pessoa».");
    }

    private void Criar()
    {
        // Any exception from ExigirEscrita ends the creation, with its message shown as the
        // result.
        try { ExigirEscrita(); }
        catch (Exception ex) { Resultado = ex.Message; return; }
        var nome = (Nome ?? "").Trim();
        if (nome.Length == 0) { Resultado = "Informe o nome."; return; }
        if (LimiteDeNome.Recusa(nome, "nome") is { } recusaNome) { Resultado = recusaNome; return; }
        // Trimmed but otherwise kept as typed for validation; digits are extracted only when the
        // value is stored.
        var doc = (Cpf ?? "").Trim();

        // Legal-person path: only the CNPJ is checked. No birth date, role, link or «Quem declara»
        // entry is recorded.
        if (EhJuridica)
        {
            if (doc.Length > 0)
            {
                var validado = DocumentoFiscal.Validar(doc);
                // The document must be both valid and of the expected type, so a valid CPF typed
                // here is refused as well.
                if (!validado.Valido || validado.Tipo != TipoDeDocumento.Cnpj)
                {
                    // The "CNPJ: " prefix routes this text to ErroDoDocumento under the field
                    // instead of the footer.
                    Resultado = "CNPJ: " + (validado.Mensagem ?? "não é válido — confira os números.");
                    return;
                }
            }
            try
            {
                // An empty CNPJ is stored as null, otherwise only its digits. The role is null and
                // the IRPF flag false.
                _pessoas.Inserir(Pessoa.NovaJuridica(nome, doc.Length == 0 ? null : SoDigitos(doc)), null, false);
                // CategoriasDaEmpresaReabertas is read after Inserir. When it is positive, the
                // message adds how many company categories became visible again.
                Resultado = "«" + nome + "» cadastrada como PESSOA JURÍDICA. Cadastre as contas dela em " +
                            "Cadastros › Contas, escolhendo esta pessoa como dona — e o dinheiro entre ela e você " +
                            "(dividendo, pró-labore, aporte) anda pela transferência, em Lançamentos › Extrato e lançamentos." +
                            (_pessoas.CategoriasDaEmpresaReabertas > 0
                                ? " " + Plural.De(_pessoas.CategoriasDaEmpresaReabertas, "categoria da empresa voltou", "categorias da empresa voltaram") +
                                  " à vista (PJ — receitas, PJ — despesas, PJ — sócios e capital): a lista curta as " +
                                  "escondia enquanto não havia empresa."
                                : "");
                // The form is cleared only after a successful insert, so a failed attempt keeps
                // what was typed.
                Nome = "";
                Cpf = "";
                Nascimento = "";
                Recarregar();
                // Runs after Recarregar, so the new person is already in the list when the pending
                // import resumes.
                VoltarParaAImportacaoEmEspera();
            }
            catch (SqliteException ex)
            {
                // Duplicates are told apart by the text pessoa.cnpj or pessoa.nome in the SQLite
                // error message; any other failure is shown raw.
                Resultado = ex.Message.Contains("pessoa.cnpj") ? "Já existe uma empresa com esse CNPJ."
                    : ex.Message.Contains("pessoa.nome") ? "Já existe uma pessoa com esse nome."
                    : "Não foi possível cadastrar: " + ex.Message;
            }
            return;
        }

        if (doc.Length > 0)
        {
            var validado = DocumentoFiscal.Validar(doc);
            if (!validado.Valido || validado.Tipo != TipoDeDocumento.Cpf)
            {
                Resultado = "CPF: " + (validado.Mensagem ?? "não é válido — confira os números.");
                return;
            }
        }
        // Blank becomes null, meaning no birth date; RecusaDigitada then checks only the format of
        // whatever was typed.
        var nascimento = string.IsNullOrWhiteSpace(Nascimento) ? null : Nascimento.Trim();
        if (DataDoDominio.RecusaDigitada(nascimento, "data de nascimento") is { } recusaData) { Resultado = recusaData; return; }
        var nascimentoIso = nascimento is null ? null : DataDoDominio.LerParaIso(nascimento);
        // The ISO form is used both by the future-date check and by the insert below.
        if (RecusaDoNascimentoFuturo(nascimentoIso) is { } recusaFutura) { Resultado = recusaFutura; return; }

        try
        {
            // NormalizarCpf prepares the typed CPF for storage. The role key and IRPF flag come
            // from the current form.
            var pessoa = _pessoas.Inserir(Pessoa.Nova(nome, PessoaService.NormalizarCpf(doc), nascimentoIso),
                                          PapelAtual, DependenteIrpf);
            // The unit starts on January 1 of _hoje's year, so the person is in «Quem declara» for
            // the whole current year.
            if (Declara)
                _unidades.Inserir(UnidadeDeclaratoria.DePessoa(pessoa.Id, nome, PrimeiroDiaDoAno()));
            Resultado = Declara
                ? "«" + nome + "» cadastrada em «Quem declara»."
                : "«" + nome + "» cadastrada fora de «Quem declara» — ela não declara.";
            Nome = "";
            Cpf = "";
            Nascimento = "";
            // Written after the person exists and before Recarregar, because TitularEscolhido
            // indexes the list as it stood. A failure is appended to the success text, since the
            // person is already saved.
            try { GravarVinculo(pessoa.Id); }
            catch (Exception ex) { Resultado += " Atenção: " + ex.Message; }
            Recarregar();
            VoltarParaAImportacaoEmEspera();
        }
        catch (SqliteException ex)
        {
            // Same text matching as the legal-person path, but checking pessoa.cpf instead of
            // pessoa.cnpj.
            Resultado = ex.Message.Contains("pessoa.cpf") ? "Já existe uma pessoa com esse CPF."
                : ex.Message.Contains("pessoa.nome") ? "Já existe uma pessoa com esse nome."
                : "Não foi possível cadastrar: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps only the characters for which char.IsDigit is true, dropping punctuation and spaces:
    /// "123.456-7" becomes "1234567".
    /// </summary>
    private string SoDigitos(string s) => new(s.Where(char.IsDigit).ToArray());

    public bool EmEdicao
    {
        get => _emEdicao;
        // NaoEmEdicao is derived, so it is raised on every assignment.
        private set { SetProperty(ref _emEdicao, value); OnPropertyChanged(nameof(NaoEmEdicao)); }
    }

    public bool NaoEmEdicao => !EmEdicao;

    public RelayCommand EditarCommand =>
        _cmdEditarCommand ??= new RelayCommand(() =>
        {
            if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
            var pessoa = Selecionada.P.Pessoa;
            // Stored so SalvarEdicao knows which row to update, and so ExcluirCommand can clear
            // the form if this person is deleted.
            _editandoId = pessoa.Id;
            // Set before the other fields because its setter clears Cpf and Nascimento when the
            // nature flips.
            EhJuridica = pessoa.EhJuridica;
            Nome = pessoa.Nome;
            Cpf = pessoa.Documento ?? "";
            Nascimento = string.IsNullOrWhiteSpace(pessoa.DataNascimento) ? "" : DataDoDominio.ParaTela(pessoa.DataNascimento!);
            // Role, flag, titular and Declara apply only to natural persons; for a legal person
            // they are left as they were.
            if (!pessoa.EhJuridica)
            {
                var (papel, marca) = _pessoas.PapelEMarca(pessoa.Id);
                // A stored role key that is not in Papeis falls back to index 0, titular.
                var indice = Papeis.ToList().FindIndex(x => x.Chave == papel);
                PapelEscolhido = indice >= 0 ? indice : 0;
                // Applied after the role, because the role may forbid the flag. For titular or
                // socio the stored mark is dropped from the form.
                DependenteIrpf = marca && PodeSerDependenteIrpf;
                var vigente = new VinculoDependenciaService(_conn).DoDependente(pessoa.Id)
                    .FirstOrDefault(v => v.VigenteAte is null);
                if (vigente is not null)
                {
                    // Finds the open link's titular in Pessoas. If that titular is not a visible
                    // row, the titular choice is left unchanged.
                    var titular = Pessoas.ToList().FindIndex(x => x.P.Pessoa.Id == vigente.TitularId);
                    if (titular >= 0) TitularEscolhido = titular;
                    VinculoDesde = DataDoDominio.ParaTela(vigente.VigenteDe);
                }
                // Assigned last: setting PapelEscolhido and DependenteIrpf above reset Declara to
                // the suggestion, and this restores whether a unit actually exists.
                Declara = _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM unidade_declaratoria WHERE pessoa_id=@id", new { id = pessoa.Id }) > 0;
            }
            EmEdicao = true;
            Resultado = "Editando «" + pessoa.Nome + "». A natureza (física/jurídica) não muda aqui — trocar de " +
                        "PF para PJ não é corrigir digitação, é outro cadastro, com outras contas atrás.";
        });

    public RelayCommand CancelarEdicaoCommand =>
        _cmdCancelarEdicaoCommand ??= new RelayCommand(() =>
        {
            // Clears the edit id and the text fields. Role, flag and titular choices stay as they
            // were.
            _editandoId = null;
            EmEdicao = false;
            Nome = "";
            Cpf = "";
            Nascimento = "";
            Resultado = "Edição cancelada — nada foi alterado.";
        });

    public RelayCommand SalvarEdicaoCommand =>
        _cmdSalvarEdicaoCommand ??= new RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                if (_editandoId is not { } id) { Resultado = "Nada em edição."; return; }
                var nome = (Nome ?? "").Trim();
                if (nome.Length == 0) { Resultado = "Informe o nome."; return; }
                if (LimiteDeNome.Recusa(nome, "nome") is { } recusaNome) { Resultado = recusaNome; return; }
                var doc = (Cpf ?? "").Trim();
                if (doc.Length > 0)
                {
                    var validado = DocumentoFiscal.Validar(doc);
                    // The expected type follows the nature loaded at edit start. RotuloDoDocumento
                    // supplies the matching "CPF" or "CNPJ" prefix, which routes the error under
                    // the field.
                    var esperado = EhJuridica ? TipoDeDocumento.Cnpj : TipoDeDocumento.Cpf;
                    if (!validado.Valido || validado.Tipo != esperado)
                    {
                        Resultado = RotuloDoDocumento + ": " + (validado.Mensagem ?? "não é válido — confira os números.");
                        return;
                    }
                }
                string? nascimentoIso = null;
                // The birth date applies only to natural persons; for a legal person it is sent as
                // null.
                if (!EhJuridica)
                {
                    var nascimento = string.IsNullOrWhiteSpace(Nascimento) ? null : Nascimento.Trim();
                    if (DataDoDominio.RecusaDigitada(nascimento, "data de nascimento") is { } recusaData) { Resultado = recusaData; return; }
                    nascimentoIso = nascimento is null ? null : DataDoDominio.LerParaIso(nascimento);
                    if (RecusaDoNascimentoFuturo(nascimentoIso) is { } recusaFutura) { Resultado = recusaFutura; return; }
                }
                // Alterar returns the number of rows changed, so zero means the id no longer
                // exists. Role and flag are passed as null for a legal person.
                if (_pessoas.Alterar(id, nome, doc.Length == 0 ? null : SoDigitos(doc), nascimentoIso,
                                     EhJuridica ? null : PapelAtual,
                                     EhJuridica ? null : (bool?)DependenteIrpf) == 0)
                {
                    Resultado = "Esta pessoa não existe mais — a lista já estava desatualizada.";
                    Recarregar();
                    return;
                }
                // Runs before the form and edit state are cleared and before the reload. It reads
                // Nome, Declara, the role, the flag and TitularEscolhido as an index into the
                // current Pessoas.
                var eixos = EhJuridica ? "" : AplicarEixosDaEdicao(id);
                _editandoId = null;
                EmEdicao = false;
                Nome = "";
                Cpf = "";
                Nascimento = "";
                // Resultado is set after Recarregar, so the text that includes the link changes is
                // the final message.
                Recarregar();
                Resultado = "«" + nome + "» alterada." + eixos;
            }
            catch (SqliteException ex)
            {
                // Checked in the order CPF, CNPJ, name against the text of the SQLite error
                // message.
                Resultado = ex.Message.Contains("pessoa.cpf") ? "Já existe uma pessoa com esse CPF."
                    : ex.Message.Contains("pessoa.cnpj") ? "Já existe uma empresa com esse CNPJ."
                    : ex.Message.Contains("pessoa.nome") ? "Já existe uma pessoa com esse nome."
                    : "Não foi possível alterar: " + ex.Message;
            }
            catch (Exception ex) { Resultado = ex.Message; }
        });

    public RelayCommand AlternarAtivaCommand =>
        _cmdAlternarAtivaCommand ??= new RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
                // The name and the target state are captured before Recarregar, which replaces the
                // rows and may clear Selecionada.
                var ativar = !Selecionada.Ativa;
                var nome = Selecionada.Nome;
                // Zero affected rows means the person is gone; the list is reloaded to drop the
                // stale row.
                if (_pessoas.DefinirEstado(Selecionada.P.Pessoa.Id, ativar) == 0)
                {
                    Resultado = "Esta pessoa não existe mais.";
                    Recarregar();
                    return;
                }
                Recarregar();
                Resultado = ativar
                    ? "«" + nome + "» reativada."
                    : "«" + nome + "» desativada — o histórico dela CONTINUA, ela é que sai das listagens.";
            }
            catch (Exception ex) { Resultado = ex.Message; }
        });

    public RelayCommand AlternarVisivelCommand =>
        _cmdAlternarVisivelCommand ??= new RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
                // Visibility is toggled independently of Ativa, through DefinirVisibilidade, with
                // the same capture-then-reload order.
                var mostrar = !Selecionada.Visivel;
                var nome = Selecionada.Nome;
                if (_pessoas.DefinirVisibilidade(Selecionada.P.Pessoa.Id, mostrar) == 0)
                {
                    Resultado = "Esta pessoa não existe mais.";
                    Recarregar();
                    return;
                }
                Recarregar();
                Resultado = mostrar ? "«" + nome + "» volta a aparecer." : "«" + nome + "» ocultada.";
            }
            catch (Exception ex) { Resultado = ex.Message; }
        });

    /// <summary>Leva para o vínculo e para «Quem declara» o que a edição mudou, sem
    /// mexer nos anos anteriores. Devolve a frase do que foi feito.</summary>
    private string AplicarEixosDaEdicao(long id)
    {
        // When Barrado reports true, its text becomes the whole result, and neither the link nor
        // «Quem declara» is touched.
        if (Barrado(out var barrado)) return barrado;
        var feitos = new List<string>();
        var svc = new VinculoDependenciaService(_conn);
        // Only the first open link (vigente_ate null) is considered.
        var aberto = svc.DoDependente(id).FirstOrDefault(v => v.VigenteAte is null);
        // Needs a titular and has a valid index. The branches run in order: self, flag change on
        // the same titular, same titular unchanged, start date not after the current link's start
        // (refused), then replacement.
        if (PrecisaDeTitular && TitularEscolhido >= 0 && TitularEscolhido < Pessoas.Count)
        {
            var titularId = Pessoas[TitularEscolhido].P.Pessoa.Id;
            var titularNome = Pessoas[TitularEscolhido].Nome;
            // An empty or unreadable Desde falls back to _hoje here.
            var desde = DataDoDominio.LerParaIso(VinculoDesde) ?? _hoje;
            if (titularId == id)
                feitos.Add("ninguém depende de si mesmo — o vínculo não foi tocado");
            else if (aberto is not null && aberto.TitularId == titularId && aberto.EhFiscal != DependenteIrpf)
            {
                // The flag change starts at Desde only if that date is after the link began;
                // otherwise it starts today, so the years already under the link keep their old
                // flag.
                var aPartir = string.CompareOrdinal(desde, aberto.VigenteDe) > 0 ? desde : _hoje;
                svc.MudarMarcaFiscal(aberto.Id, DependenteIrpf, aPartir, "marca do IR alterada na edição");
                feitos.Add((DependenteIrpf ? "passa a ser" : "deixa de ser") + " dependente de " + titularNome +
                           " no imposto de renda a partir de " + DataDoDominio.ParaTela(aPartir) +
                           " — os anos anteriores ficam como estavam");
            }
            else if (aberto is not null && aberto.TitularId == titularId)
                feitos.Add("vínculo mantido (dependente de " + titularNome + ")");
            else if (aberto is not null && string.CompareOrdinal(desde, aberto.VigenteDe) <= 0)
                feitos.Add("o titular NÃO foi trocado: em «Desde», digite a data em que ela passou a depender de " +
                           titularNome + " — depois de " + DataDoDominio.ParaTela(aberto.VigenteDe) +
                           ", quando começou o vínculo atual (os anos de antes continuam com o titular de antes)");
            else
            {
                if (aberto is not null)
                {
                    // The old link ends the day before the new one starts. This branch is reached
                    // only when Desde is after the old start, or when there is no open link at
                    // all.
                    var vespera = DateTime.Parse(desde, System.Globalization.CultureInfo.InvariantCulture)
                        .AddDays(-1).ToString("yyyy-MM-dd");
                    // Clamped so the end date is never before the old link's start.
                    var fim = string.CompareOrdinal(vespera, aberto.VigenteDe) < 0 ? aberto.VigenteDe : vespera;
                    svc.Encerrar(aberto.Id, fim, "trocado na edição");
                }
                // The new link has no end date and carries the current role key.
                svc.Abrir(id, titularId, desde, null, PapelAtual);
                feitos.Add(aberto is null
                    ? "virou dependente de " + titularNome + " desde " + DataDoDominio.ParaTela(desde)
                    : "vínculo TROCADO: dependente de " + titularNome + " desde " + DataDoDominio.ParaTela(desde));
            }
        }
        else if (!PrecisaDeTitular && aberto is not null)
        {
            // Neither the role nor the flag says dependent any more, so the open link is ended
            // today rather than deleted.
            svc.Encerrar(aberto.Id, _hoje, "papel deixou de depender (edição)");
            feitos.Add("vínculo de dependência ENCERRADO em " + DataDoDominio.ParaTela(_hoje));
        }

        var temUnidade = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM unidade_declaratoria WHERE pessoa_id=@id", new { id }) > 0;
        if (Declara && !temUnidade)
        {
            // Uses "pessoa" as the unit name when the name field is empty. The unit starts on
            // January 1 of the current year.
            _unidades.Inserir(UnidadeDeclaratoria.DePessoa(id, Nome is { Length: > 0 } nome ? nome : "pessoa", PrimeiroDiaDoAno()));
            feitos.Add("entrou em «Quem declara»");
        }
        else if (!Declara && temUnidade)
        {
            // Registro com declaração gravada não sai: o histórico não se apaga.
            var apagados = _conn.Execute(
                "DELETE FROM unidade_declaratoria WHERE pessoa_id=@id AND NOT EXISTS " +
                "(SELECT 1 FROM declaracao d WHERE d.unidade_declaratoria_id = unidade_declaratoria.id)", new { id });
            // The DELETE skips any unit referenced by a declaracao row, so zero deleted rows means
            // the person keeps her unit.
            feitos.Add(apagados > 0
                ? "saiu de «Quem declara» (não tinha declaração gravada)"
                : "ficou em «Quem declara»: ela tem declaração gravada (o histórico não se apaga)");
        }
        // Each change becomes a phrase, joined with " · " and preceded by a space so it can follow
        // "alterada.". No change yields an empty string.
        return feitos.Count == 0 ? "" : " " + string.Join(" · ", feitos) + ".";
    }

    public RelayCommand ExcluirCommand =>
        _cmdExcluirCommand ??= new RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
                var id = Selecionada.P.Pessoa.Id;
                var nome = Selecionada.Nome;
                // Amarras lists what still references the person. Each pair is printed as its
                // second item followed by its first.
                var amarras = _pessoas.Amarras(id);
                if (amarras.Count > 0)
                {
                    var lista = string.Join(", ", amarras.Select(a => $"{a.Item2} {a.Item1}"));
                    Resultado = "«" + nome + "» não pode ser excluída: existe movimentação ligada a ela (" + lista + "). " +
                                "Use DESATIVAR — o histórico continua inteiro e ela sai das listagens.";
                    return;
                }
                // The first click only arms the confirmation; a second click with the same person
                // selected goes ahead. Changing the selection clears the armed id.
                if (_exclusaoPendente != id)
                {
                    _exclusaoPendente = id;
                    Resultado = "Excluir «" + nome + "»? A pessoa sai do cadastro, e com ela os vínculos de " +
                                "dependência dela. Clique em «Excluir a pessoa» de novo para confirmar, ou escolha " +
                                "outra pessoa para desistir.";
                    return;
                }
                _exclusaoPendente = null;
                // Returns how many persons, dependency links and units were removed together.
                var (excluidas, vinculos, unidades) = _pessoas.ExcluirComCascataSegura(id);
                if (excluidas == 0)
                {
                    Resultado = "Esta pessoa não existe mais — a lista já estava desatualizada.";
                    Recarregar();
                    return;
                }
                // If the deleted person was being edited, the edit is abandoned so SalvarEdicao
                // cannot target an id that no longer exists.
                if (_editandoId == id)
                {
                    _editandoId = null;
                    EmEdicao = false;
                    Nome = "";
                    Cpf = "";
                    Nascimento = "";
                }
                Recarregar();
                var junto = new List<string>();
                if (vinculos > 0) junto.Add(Plural.De(vinculos, "vínculo", "vínculos") + " de dependência dela");
                // Units are counted separately from links, and each part gets its own singular or
                // plural wording.
                if (unidades > 0)
                    junto.Add(Plural.De(unidades, "registro vazio em «Quem declara»", "registros vazios em «Quem declara»") ?? "");
                Resultado = "«" + nome + "» excluída." +
                            (junto.Count > 0 ? " Saíram junto: " + string.Join(" e ", junto) + "." : "");
            }
            catch (SqliteException ex) { Resultado = "Não foi possível excluir: " + ex.Message; }
            catch (Exception ex) { Resultado = ex.Message; }
        });

    private void CriarUnidade()
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { Resultado = ex.Message; return; }
        if (Selecionada is null) { Resultado = "Escolha uma pessoa na lista."; return; }
        // SemUnidade comes from the row built in Recarregar, so it reflects the state at the last
        // reload.
        if (!Selecionada.SemUnidade)
        {
            Resultado = "«" + Selecionada.Nome + "» já está em «Quem declara».";
            return;
        }
        // Uses the row's name as the unit name and January 1 of the current year as its start.
        try { _unidades.Inserir(UnidadeDeclaratoria.DePessoa(Selecionada.P.Pessoa.Id, Selecionada.Nome, PrimeiroDiaDoAno())); }
        catch (SqliteException ex) { Resultado = "Não foi possível pôr em «Quem declara»: " + ex.Message; return; }
        Resultado = "«" + Selecionada.Nome + "» passa a declarar.";
        Recarregar();
    }

    /// <summary>
    /// The year of _hoje, or the system year if _hoje does not parse, padded to four digits and
    /// followed by -01-01.
    /// </summary>
    private string PrimeiroDiaDoAno() =>
        $"{(DateTime.TryParse(_hoje, out var hoje) ? hoje.Year : DateTime.Today.Year):0000}-01-01";

    /// <summary>
    /// Chave is what is stored in pessoa.papel and on the links; Rotulo is what the role picker
    /// shows. Order matters, because PapelEscolhido and the picker index into this list.
    /// </summary>
    public static IReadOnlyList<(string Chave, string Rotulo)> Papeis { get; } = new (string Chave, string Rotulo)[]
    {
        ("titular", "Titular"),
        ("conjuge", "Cônjuge"),
        ("dependente_filho", "Dependente — filho(a)"),
        ("dependente_enteado", "Dependente — enteado(a)"),
        ("dependente_pais_avos", "Dependente — pais/avós"),
        ("dependente_irmao", "Dependente — irmão(ã)"),
        ("dependente_menor_tutela", "Dependente — menor sob tutela"),
        ("dependente_incapaz", "Dependente — incapaz"),
        ("dependente_outro", "Dependente — outro"),
        ("socio", "Sócio"),
    };

    /// <summary>
    /// Backing fields for commands created on first read with ??=, so each command property returns
    /// one instance for the life of the view model.
    /// </summary>
    private RelayCommand? _cmdPreencherDoBancoCommand;
    private RelayCommand? _cmdEditarCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdCancelarEdicaoCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdSalvarEdicaoCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdAlternarAtivaCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdAlternarVisivelCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdExcluirCommand;
    /// <summary>Id da pessoa que o PRIMEIRO clique pôs em confirmação.</summary>
    private long? _exclusaoPendente;
    private bool _emEdicao;
    /// <summary>
    /// Non-null only while an edit started by EditarCommand is in progress. CancelarEdicaoCommand,
    /// a successful save, or deleting that same person clears it.
    /// </summary>
    private long? _editandoId;
}
