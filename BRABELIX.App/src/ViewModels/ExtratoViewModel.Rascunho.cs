using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel
{
    private string _novoValor = "";
    private string _novasParcelas = "1";
    private string _novaParcelaAtual = "1";
    private string? _novaObservacao;
    private string? _novasTags;

    public string NovoValor
    {
        get => _novoValor;
        // Changing the value clears the previous gesture's message and refreshes how the category
        // fits the amount's direction.
        set { if (SetProperty(ref _novoValor, value)) { LimparVozDeGesto(); OnPropertyChanged(nameof(PertinenciaDoNovo)); } }
    }
    public string NovasParcelas { get => _novasParcelas; set => SetProperty(ref _novasParcelas, value); }
    public string NovaParcelaAtual { get => _novaParcelaAtual; set => SetProperty(ref _novaParcelaAtual, value ?? ""); }
    public string? NovaObservacao { get => _novaObservacao; set => SetProperty(ref _novaObservacao, value); }
    public string? NovasTags { get => _novasTags; set => SetProperty(ref _novasTags, value); }
    public string? ResultadoLancamento { get; private set; }

    /// <summary>
    /// Reconhece a descrição de abertura («Saldo inicial» ou «Saldo de
    /// abertura»), sem distinguir maiúsculas nem acentos.
    /// </summary>
    internal static bool EhDescricaoDeAbertura(string? descricao)
    {
        var d = (descricao ?? "").Trim();
        var cmp = System.Globalization.CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

        // IgnoreNonSpace drops accents, so «saldo inicial» and «SALDO INICIAL» both match;
        // surrounding spaces were already trimmed.
        return cmp.Compare(d, "Saldo inicial",
                   System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) == 0
               || cmp.Compare(d, "Saldo de abertura",
                   System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) == 0;
    }

    private long? CategoriaDoSaldoInicial()
    {
        try
        {
            // The opening-balance category is found by its code; an older schema that fails the
            // query returns null instead of an error.
            return _conn.ExecuteScalar<long?>(
                "SELECT id FROM categoria WHERE codigo=@c", new { c = "V2-11-05-02" });
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// A descrição não cabe no campo: passa de <see cref="LimiteDaDescricao"/>
    /// (o longo vai para a observação). Aparar em silêncio trocava a descrição
    /// que o usuário confirmou: recusa-se, sem gravar nada.
    /// </summary>
    private string? RecusaDaDescricao()
    {
        var d = (NovaDescricao ?? "").Trim();
        if (d.Length <= LimiteDaDescricao)
        {
            return null;
        }

        // A edição de um lançamento JÁ COM a descrição longa passa: quem abre e não
        // mexe nela não pode ser barrado de mexer no resto.
        if (EditandoLancamentoId is { } lid && string.Equals(_lanc.Obter(lid)?.Descricao?.Trim(), d, StringComparison.Ordinal))
        {
            return null;
        }

        return $"A descrição tem {d.Length.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} " +
               $"caracteres, e o limite é {LimiteDaDescricao}: encurte o texto. " +
               "A observação do lançamento guarda o resto. Nada foi gravado.";
    }

    // A mensagem da data recusada: fora do formato, cita o formato; no formato,
    // a data não existe no calendário.
    private static string? VozDaDataRecusada(string? digitada)
    {
        var t = (digitada ?? "").Trim();
        // Only the shape is checked here; a date that has that shape but still reached this
        // message is one the calendar does not have.
        if (!Regex.IsMatch(t, @"^\d{2}/\d{2}/\d{4}$"))
        {
            return "Informe a data no formato dd/mm/aaaa.";
        }

        return "A data «" + digitada + "» não existe no calendário (dd/mm/aaaa). Confira o dia e o mês.";
    }

    /// <summary>
    /// O saldo inicial da conta ativa, se já foi lançado: A PRIMEIRA linha de
    /// abertura (pela categoria de saldo inicial ou pela descrição), na ordem
    /// em que o extrato mostra (data e Id), fora as transferências.
    /// </summary>
    private (string Data, decimal Valor)? SaldoInicialJaLancado()
    {
        // Values are read as text and parsed with invariant culture, so the stored decimal point
        // is read the same in every locale.
        var linhas = _conn.Query<(string Data, string Valor, string? Descricao, string? CategoriaCodigo)>(
            @"SELECT l.data, l.valor, l.descricao, c.codigo
              FROM lancamento l LEFT JOIN categoria c ON c.id = l.categoria_id
             WHERE l.conta_id=@conta AND l.transferencia_id IS NULL ORDER BY l.data, l.id",
            new { conta = ContaId });

        foreach (var (data, bruto, descricao, categoria) in linhas)
        {
            if (categoria == "V2-11-05-02" || EhDescricaoDeAbertura(descricao))
            {
                // An opening row whose value does not parse is skipped, and the search moves on to
                // the next candidate.
                if (decimal.TryParse(bruto, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                {
                    return (data, v);
                }
            }
        }

        return null;
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand LancarCommand =>
        _cmdLancarCommand ??= new(Lancar);

    public Lancamento NovoLancamento(string data, string descricao, long? categoriaId, decimal valor,
        long? bemId = null, long? beneficiarioId = null, decimal? irRetido = null, decimal? inssRetido = null, string? fontePagadora = null)
    {
        ExigirEscrita();
        var criado = _lanc.Inserir(Lancamento.Novo(ContaId, data, valor, categoriaId, descricao, bemId: bemId)
            with { BeneficiarioId = beneficiarioId, IrRetido = irRetido, InssRetido = inssRetido, FontePagadora = fontePagadora });
        Recarregar();
        return criado;
    }

    /// <summary>
    /// Corrige data, descrição, categoria e valor de um lançamento existente.
    /// </summary>
    public void EditarLancamento(long id, string data, string? descricao, long? categoriaId, decimal valor)
    {
        ExigirEscrita();
        var atual = _lanc.Obter(id) ?? throw new InvalidOperationException("Lançamento inexistente.");
        _lanc.Atualizar(atual with { Data = data, Descricao = descricao, CategoriaId = categoriaId, Valor = valor });
        Recarregar();
    }

    /// <summary>Edição com o bloco de retenção (renda PJ): IR e INSS no lançamento.</summary>
    public void EditarLancamento(long id, string data, string? descricao, long? categoriaId, decimal valor,
        decimal? irRetido, decimal? inssRetido = null, string? fontePagadora = null)
    {
        ExigirEscrita();
        var atual = _lanc.Obter(id) ?? throw new InvalidOperationException("Lançamento inexistente.");
        _lanc.Atualizar(atual with { Data = data, Descricao = descricao, CategoriaId = categoriaId, Valor = valor,
                                     IrRetido = irRetido, InssRetido = inssRetido, FontePagadora = fontePagadora });
        Recarregar();
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand<long?> ExcluirCommand =>
        _cmdExcluirCommand ??= new(id => { if (id is { } v) { ExcluirPelaTela(v); } });

    /// <summary>
    /// O lançamento que mexe num mês com apuração gravada não a altera em
    /// silêncio: avisa e remete à reabertura, que recalcula.
    /// </summary>
    private string AlertaDeApuracaoGravada(string? dataIso)
    {
        string Nome(string d) => d switch
        {
            "rv" => "renda variável",
            "carne" => "carnê-leão",
            "cripto" => "cripto",
            "gcap" => "ganho de capital",
            "daa" => "ajuste anual",
            "exterior" => "exterior",
            "fundo" => "fundos",
            _ => d,
        };

        // Expects ISO text like "2024-03-15": year from characters 0-3, month from 5-6; shorter or
        // non-numeric input gives no warning.
        if (dataIso is null || dataIso.Length < 7
            || !int.TryParse(dataIso[..4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ano)
            || !int.TryParse(dataIso.Substring(5, 2), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var mes))
        {
            return "";
        }

        List<string> motores;
        try
        {
            // Rows with a null month are yearly calculations, so any change in that year also
            // warns about them.
            motores = _conn.Query<string>(
                "SELECT DISTINCT motor FROM apuracao WHERE competencia_ano=@ano AND (competencia_mes=@mes OR competencia_mes IS NULL) " +
                "ORDER BY motor", new { ano, mes }).ToList();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // Base antiga sem a tabela: nada a avisar.
            return "";
        }

        return motores.Count == 0
            ? ""
            : $" O mês {mes:D2}/{ano} já tem apuração gravada ({string.Join(", ", motores.Select(Nome))}) — " +
              "reabra a apuração para recalcular com esta mudança.";
    }

    /// <summary>
    /// Guarda o par (as suas linhas, o registro da transferência e os apelidos
    /// de id externo das linhas), para o «Desfazer» restaurar. Base antiga sem
    /// a tabela de apelidos guarda só as linhas e a transferência.
    /// </summary>
    private TransferenciaGuardada GuardarOPar(long transferenciaId, IReadOnlyList<Lancamento> linhas)
    {
        var apelidos = new List<(string Ide, long LancamentoId, string CriadoEm)>();
        try
        {
            foreach (var l in linhas)
            {
                apelidos.AddRange(_conn.Query<(string Ide, long LancamentoId, string CriadoEm)>(
                    "SELECT id_externo, lancamento_id, criado_em FROM lancamento_id_externo_apelido WHERE lancamento_id=@id",
                    new { id = l.Id }));
            }
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // Base antiga sem a tabela de apelidos.
        }

        return new TransferenciaGuardada(linhas, _transf.Obter(transferenciaId), apelidos);
    }

    /// <summary>
    /// Recria o par desfeito: novos ids, os apelidos, a transferência de volta
    /// e os lançamentos amarrados a ela.
    /// </summary>
    private void RestaurarOPar(TransferenciaGuardada guardada)
    {
        ExigirEscrita();
        // Everything runs in one atomic block, so a failure leaves neither orphan rows nor a
        // half-linked transfer.
        Atomico.Executar(_conn, "restaurar_transferencia", () =>
        {
            var mapa = new Dictionary<long, long>();
            foreach (var l in guardada.Linhas)
            {
                // Rows go in with new ids and no transfer link; the map takes old ids to new ones
                // so aliases and the link can be rebuilt.
                mapa[l.Id] = _lanc.Inserir(l with { Id = 0, TransferenciaId = null, AnexoId = null }).Id;
            }

            foreach (var (ide, lancId, criadoEm) in guardada.Apelidos)
            {
                // INSERT OR IGNORE skips an alias that already exists instead of failing the whole
                // restore.
                _conn.Execute("INSERT OR IGNORE INTO lancamento_id_externo_apelido(id_externo, lancamento_id, criado_em) " +
                              "VALUES(@ide, @lanc, @criado)", new { ide, lanc = mapa[lancId], criado = criadoEm });
            }

            // Assumes one negative row (outgoing) and one non-negative row (incoming); without
            // both, First throws and the atomic block fails.
            var saida = guardada.Linhas.First(l => l.Valor < 0m);
            var entrada = guardada.Linhas.First(l => l.Valor >= 0m);
            var par = guardada.Par;
            var transfId = _conn.ExecuteScalar<long>(
                "INSERT INTO transferencia(data,valor,conta_origem_id,conta_destino_id,descricao,criado_em) " +
                "VALUES(@data,@valor,@o,@d,@descricao,@criado); SELECT last_insert_rowid();",
                new { data = par?.Data ?? saida.Data, valor = par?.Valor ?? entrada.Valor,
                      o = par?.ContaOrigemId ?? saida.ContaId, d = par?.ContaDestinoId ?? entrada.ContaId,
                      descricao = par?.Descricao, criado = par?.CriadoEm ?? saida.CriadoEm });
            _conn.Execute("UPDATE lancamento SET transferencia_id=@tid WHERE id IN @ids",
                new { tid = transfId, ids = mapa.Values.ToArray() });
            return 0;
        });
    }
}
