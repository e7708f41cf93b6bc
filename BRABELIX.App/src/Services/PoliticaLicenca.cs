using System;
using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>Política local de licença: trial de 30 dias e estado expirado. Em expirado, a escrita fica
/// bloqueada; ver, exportar e backup seguem liberados. O relógio é resistente a volta
/// (usa o máx(agora, marcaD'água) e avança a marca).</summary>
public sealed class PoliticaLicenca
{
    public const int DiasDeTrial = 30;
    /// <summary>Janela pós-expiração permitida para o app sinalizar offline (deve casar com servidor-core: GRACE_HORAS=72).
    /// Enquanto offline dentro dessa janela, o app segue liberado por confiança estendida; além dela, bloqueia (escritas) até ter contato com o servidor.</summary>
    public const int HorasDeTolerancia = 72;

    /// <summary>Teto da tolerância, em dias após a expiração, mesmo com o serviço fora do ar.</summary>
    public const int TetoDaToleranciaDias = 15;

    private readonly LicencaAppService _validador;
    private readonly NuvemConfigService _cfg;
    private readonly IClockApp _relogio;

    /// <summary>Dias antes do fim do prazo contratado em que abre a janela de nova contratação.</summary>
    public const int JanelaDeNovaContratacaoDias = 7;

    public PoliticaLicenca(LicencaAppService validador, NuvemConfigService cfg, IClockApp? relogio = null)
    {
        _validador = validador;
        _cfg = cfg;
        _relogio = relogio ?? new RelogioDoSistema();
    }

    /// <summary>Agora resistente a volta: máx(relógio, marca d'água). A marca avança quando o relógio
    /// passa dela por pelo menos 1 hora.</summary>
    public DateTimeOffset Agora
    {
        get
        {
            DateTimeOffset agora = _relogio.Agora;
            DateTimeOffset marca = _cfg.MarcaDagua();
            // Only a forward clock moves the watermark; turning the wall clock back returns the
            // stored mark, so elapsed trial days and grace never shrink.
            if (agora > marca)
            {
                // The one-hour threshold limits writes of the mark; the returned time is still the
                // real clock, so the mark can lag it by up to an hour.
                if (agora - marca >= TimeSpan.FromHours(1))
                    _cfg.AvancarMarcaDagua(agora);
                return agora;
            }
            return marca;
        }
    }

    /// <summary>Fim efetivo da tolerância = min(expiração + 72h + horas com o serviço fora do ar, expiração + 15 dias).
    /// A cláusula 8 trata da indisponibilidade do nosso serviço, não da sua conexão: cada hora em que
    /// ele esteve fora do ar para esta instalação estende a carência. E o teto garante que essa
    /// extensão não vire tempo infinito para quem jamais renova.</summary>
    public DateTimeOffset LimiteDaTolerancia(DateTimeOffset exp, long expUnix)
    {
        // Example: exp at 10:00 on day 1 with 30 hours of service outage gives 72 + 30 = 102
        // hours, before the 15-day (360-hour) ceiling; with 400 outage hours the 360-hour ceiling
        // wins.
        double hForaDoAr = _cfg.HorasDeServicoFora(expUnix);
        DateTimeOffset porHoras = exp.AddHours(HorasDeTolerancia + hForaDoAr);
        DateTimeOffset teto = exp.AddDays(TetoDaToleranciaDias);
        return porHoras < teto ? porHoras : teto;
    }

    /// <summary>Conexões contratadas durante o teste. Padrão 3; ajustável em memória.</summary>
    public int OfNoTrial { get; set; } = 3;

    public const string TituloDoBlocoIlegivel =
        "A guarda da licença neste computador não está legível.";

    public const string TituloDaLicencaDeOutroEquipamento =
        "A licença guardada aqui veio de outro equipamento.";

    public static readonly int[] DiasDosAvisosDoFim = new[] { 7, 3, 1 };

    public const string Promessa =
        "Lançar, importar e editar ficam pausados até renovar. E NADA foi tirado de você: "
        + "continua dando para VER tudo, EXPORTAR para planilha, fazer BACKUP e RESTAURAR. "
        + "Os seus dados são seus, com licença ou sem ela.";

    /// <summary>Estado atual: usa a chave guardada (se houver) + relógio resistente a volta.</summary>
    public ResultadoLicenca Estado() =>
        _validador.Validar(_cfg.Atual.LicencaJwt, Agora);

    /// <summary>Dias do teste de 30 dias restantes, ou null se a licença atual já é a efetiva (Ativa).
    /// Conta a partir do primeiro uso com o relógio resistente a volta. Nunca fica negativo.</summary>
    public int? DiasDeTrialRestantes()
    {
        var doEstado = Estado();
        // Ativa returns null, so callers pattern-matching "is > 0" treat an active licence as no
        // trial left.
        if (doEstado.Estado == EstadoLicenca.Ativa) return null;

        DateTimeOffset t0 = _cfg.PrimeiroUso();   // primeira inicialização, não se mexe com wall pra trás
        // Truncates toward zero, so 29.9 elapsed days count as 29 and one trial day still remains;
        // Max keeps the result at 0 after day 30.
        int diasPassados = (int)(Agora - t0).TotalDays;
        return Math.Max(0, DiasDeTrial - diasPassados);
    }

    // ----- SM explícita (V6.5 §6.3) -----

    /// <summary>Fase operacional do app (V6.5 §6.3): teste | ativa | cancelada_em_curso | carencia | expirada | invalida.</summary>
    public FaseLicenca Fase()
    {
        var e = Estado();
        var now = Agora;

        // Ordem importa aqui: a licença revogada cai em teste/expirada antes de tudo;
        // depois, a espera até o 8º dia mantém a fase Expirada.
        long? revogadaEm = _cfg.Atual.RevogadaParaExp;
        // A revoked licence is recognised by its exp matching the recorded revocation, so it must
        // be tested before the switch; otherwise a still-valid revoked token would fall into Ativa
        // and keep writing allowed.
        if (e.ExpUnix.HasValue && revogadaEm == e.ExpUnix.Value) return FaseDePrazoVencido();
        // A waiting period still in the future forces Expirada even over an Ativa token, and it is
        // checked after revocation so a revoked licence goes to trial or expired rather than to
        // this wait.
        if (e.EsperaAteUnix is long espera
            && DateTimeOffset.FromUnixTimeSeconds(espera) > now) return FaseLicenca.Expirada;

        switch (e.Estado)
        {
            case EstadoLicenca.Ativa:
                // Recording the active exp here is what later lets the same exp qualify for
                // Carência once it expires; a phase never computed while Ativa leaves no mark.
                if (e.ExpUnix is long expUnixAtiva) _cfg.MarcarVistaAtiva(expUnixAtiva);
                return CanceladaParaEstaLicenca(e)
                    ? FaseLicenca.CanceladaEmCurso
                    : FaseLicenca.Ativa;

            case EstadoLicenca.Expirada:
                // A expirada que é a MESMA já vista ativa, ainda dentro da janela de tolerância,
                // fica em carência. Qualquer outra expirada segue para teste/expirada.
                var limiteExpTrava = ExpDe(e);
                // Carência needs the expired exp to equal the last exp seen while Ativa, so a
                // pasted or older expired token whose exp was never active cannot open a grace
                // window.
                if (e.ExpUnix is long expVetdo
                    && _cfg.UltimaAtivaExp == expVetdo
                    && limiteExpTrava is { } expTrava
                    && now < LimiteDaTolerancia(expTrava, expVetdo))
                {
                    return FaseLicenca.Carencia;
                }
                return FaseDePrazoVencido();

            case EstadoLicenca.Invalida:
                // An unreadable token does not end a running trial: with days left the phase is
                // Teste, and only after them Invalida.
                return DiasDeTrialRestantes() is > 0 ? FaseLicenca.Teste : FaseLicenca.Invalida;

            default:
                return FaseDePrazoVencido();
        }
    }

    /// <summary>Sem licença vigente: em teste, com dias, ou expirada, sem dias.</summary>
    private FaseLicenca FaseDePrazoVencido() =>
        DiasDeTrialRestantes() is > 0 ? FaseLicenca.Teste : FaseLicenca.Expirada;

    /// <summary>Tabela pura (S9.B1): (fase, evento) -> próxima fase. Sem UI/IO, pra testar sem janela.
    /// Eventos/invariantes = V6.5 §6.3.</summary>
    public static FaseLicenca Transicao(FaseLicenca de, EventoLicenca evento) => (de, evento) switch
    {
        (_, EventoLicenca.LicencaValidaChega) => FaseLicenca.Ativa,
        // Licença inválida NUNCA vira Teste: a licença atual não é desativada
        // por licença inválida — a atual segue valendo.
        (_, EventoLicenca.LicencaInvalidaColada) => de,

        (FaseLicenca.Ativa, EventoLicenca.DiaPassa) => FaseLicenca.Ativa,
        (FaseLicenca.Ativa, EventoLicenca.PrazoVence) => FaseLicenca.Carencia,
        (FaseLicenca.Ativa, EventoLicenca.LicencaExpiradaColada) => de,
        // Cancelada mas o prazo não chegou: segue usando em tela (banner "cancelada"),
        // até o prazo vencer — aí sim Carência.
        (FaseLicenca.Ativa, EventoLicenca.UsuarioCancelaRecorrencia) => FaseLicenca.CanceladaEmCurso,
        // Observações do servidor.
        (FaseLicenca.Ativa, EventoLicenca.ArquivoSome) => FaseLicenca.Teste,
        (FaseLicenca.Ativa, EventoLicenca.ServidorDisseRevogada) => FaseLicenca.Expirada,
        (FaseLicenca.Ativa, EventoLicenca.ServidorMudo) => de,

        (FaseLicenca.CanceladaEmCurso, EventoLicenca.DiaPassa) => FaseLicenca.CanceladaEmCurso,
        (FaseLicenca.CanceladaEmCurso, EventoLicenca.PrazoVence) => FaseLicenca.Carencia,
        (FaseLicenca.CanceladaEmCurso, EventoLicenca.LicencaExpiradaColada) => de,

        (FaseLicenca.Carencia, EventoLicenca.DiaPassa) => FaseLicenca.Carencia,
        (FaseLicenca.Carencia, EventoLicenca.PrazoVence) => FaseLicenca.Expirada,
        (FaseLicenca.Carencia, EventoLicenca.LicencaExpiradaColada) => FaseLicenca.Expirada,
        (FaseLicenca.Carencia, EventoLicenca.UsuarioCancelaRecorrencia) => de,

        (FaseLicenca.Teste, EventoLicenca.DiaPassa) => FaseLicenca.Teste,
        (FaseLicenca.Teste, EventoLicenca.PrazoVence) => FaseLicenca.Expirada,
        (FaseLicenca.Teste, EventoLicenca.LicencaExpiradaColada) => FaseLicenca.Teste,
        (FaseLicenca.Teste, EventoLicenca.UsuarioCancelaRecorrencia) => de,
        (FaseLicenca.Teste, EventoLicenca.ArquivoSome) => FaseLicenca.Teste,
        (FaseLicenca.Teste, EventoLicenca.ServidorDisseRevogada) => de,

        (FaseLicenca.Expirada, EventoLicenca.DiaPassa) => FaseLicenca.Expirada,
        (FaseLicenca.Expirada, EventoLicenca.PrazoVence) => FaseLicenca.Expirada,
        (FaseLicenca.Expirada, EventoLicenca.LicencaExpiradaColada) => FaseLicenca.Expirada,
        (FaseLicenca.Expirada, EventoLicenca.UsuarioCancelaRecorrencia) => FaseLicenca.Expirada,

        (FaseLicenca.Invalida, EventoLicenca.DiaPassa) => FaseLicenca.Invalida,
        (FaseLicenca.Invalida, EventoLicenca.PrazoVence) => FaseLicenca.Invalida,
        (FaseLicenca.Invalida, EventoLicenca.LicencaExpiradaColada) => FaseLicenca.Expirada,
        (FaseLicenca.Invalida, EventoLicenca.UsuarioCancelaRecorrencia) => FaseLicenca.Invalida,

        (_, EventoLicenca.UsuarioCancelaRecorrencia) => de,
        (_, EventoLicenca.ArquivoSome) => FaseLicenca.Teste,
        (FaseLicenca.CanceladaEmCurso or FaseLicenca.Carencia, EventoLicenca.ServidorDisseRevogada) => FaseLicenca.Expirada,
        (_, EventoLicenca.ServidorDisseRevogada) => de,
        (_, EventoLicenca.ServidorMudo) => de,
    };

    /// <summary>Disparado quando a licença guardada ou a situação dela muda, para a faixa de licença
    /// repintar os banners na hora.</summary>
    public event Action? Mudou;

    /// <summary>Cola/ativa uma licença nova. Só a licença Ativa é guardada; se ela é a mesma licença
    /// em que a recorrência foi cancelada, a marca de cancelamento é mantida.</summary>
    public ResultadoLicenca RegistrarLicencaNova(string jwt)
    {
        // Valida ANTES de guardar.
        var resultado = _validador.Validar(jwt, Agora);
        if (resultado.Estado == EstadoLicenca.Ativa)
        {
            // Mesma licença (mesmo exp) em que a recorrência foi cancelada: a marca fica.
            // Licença com exp diferente grava limpa.
            long? canceladaPara = _cfg.Atual.RecorrenciaCanceladaParaExp;
            // The cancellation mark is kept only when the new token has exactly the exp that was
            // cancelled; any other exp is saved with the mark cleared.
            if (canceladaPara is long cp && resultado.ExpUnix is long expNova && cp == expNova)
                _cfg.SalvarLicencaMantendoCancelamento(jwt);
            else
                _cfg.SalvarLicenca(jwt);
            Mudou?.Invoke();
        }
        // Não ativa: nada é guardado.
        return resultado;
    }

    /// <summary>Chegou uma licença pelo SERVIDOR (scheduler, janela, Verificar agora).</summary>
    public ResultadoLicenca RegistrarLicencaDoServidor(string jwt)
    {
        var resultado = _validador.Validar(jwt, Agora);
        switch (resultado.Estado)
        {
            case EstadoLicenca.Ativa:
                // Com a recorrência cancelada, uma licença com exp além da cancelada não é
                // guardada: a resposta volta como SemLicenca, sem prazo nem espera.
                if (_cfg.Atual.RecorrenciaCanceladaParaExp is long canceladaAntes
                    && resultado.ExpUnix is long expNova
                    && expNova > canceladaAntes)
                {
                    // A server token extending beyond the cancelled exp is discarded and reported
                    // as SemLicenca with all period and wait fields cleared, so callers cannot
                    // show dates from a licence that was not stored.
                    return resultado with
                    {
                        Estado = EstadoLicenca.SemLicenca,
                        FimDoPrazoUnix = null,
                        InicioDoPrazoUnix = null,
                        EsperaAteUnix = null,
                    };
                }
                // Revalidates the same token inside RegistrarLicencaNova, which also applies the
                // cancellation-mark rule and raises Mudou.
                return RegistrarLicencaNova(jwt);
            case EstadoLicenca.Expirada:
                // A expirada que o servidor manda é guardada, e a faixa de licença repinta.
                _cfg.SalvarLicenca(jwt);
                Mudou?.Invoke();
                return resultado;
            default:
                return resultado;
        }
    }

    /// <summary>Só avisa que a situação da licença mudou (aviso do blob, verificação agora, agendamento).
    /// Não grava nada: o guardado não muda, e a faixa de licença se repinta.</summary>
    public void Notificar() => Mudou?.Invoke();

    public ResultadoLicenca RegistrarLicencaColada(string jwt)
    {
        var resultado = _validador.Validar(jwt, Agora);
        switch (resultado.Estado)
        {
            case EstadoLicenca.Ativa:
                return RegistrarLicencaNova(jwt);

            case EstadoLicenca.Expirada:
                // Uma chave expirada colada nunca substitui uma licença guardada que ainda abre ativa;
                // sem nada vigente guardado, ela é guardada.
                if (Estado().Estado == EstadoLicenca.Ativa) return resultado;
                _cfg.SalvarLicenca(jwt);
                Mudou?.Invoke();
                return resultado;

            default:
                return resultado;
        }
    }

    /// <summary>Marca que o técnico cancelou a recorrência. Vale só nesta licença; uma nova licença
    /// a desmarca sozinha. Avisa a faixa de licença (Mudou). True quando houve efeito.</summary>
    public bool CancelarRecorrencia()
    {
        var ultima = Estado();
        // Only a stored licence with an exp can be cancelled, because the mark is keyed by that
        // exp.
        if (ultima.Estado is not (EstadoLicenca.Ativa or EstadoLicenca.Expirada)
            || ExpDe(ultima) is not { } expUltima)
            return false;
        var fase = Fase();
        // Cancelling again in CanceladaEmCurso, or in trial, expired or invalid phases, returns
        // false and writes nothing.
        if (fase != FaseLicenca.Ativa && fase != FaseLicenca.Carencia) return false;
        _cfg.MarcarRecorrenciaCancelada(Agora, expUltima.ToUnixTimeSeconds());
        Mudou?.Invoke();
        return true;
    }

    /// <summary>
    /// Compares by exp seconds, so the cancelled mark applies to one paid month only; a renewed
    /// token with a new exp is no longer CanceladaEmCurso.
    /// </summary>
    private bool CanceladaParaEstaLicenca(ResultadoLicenca e)
        => _cfg.Atual.RecorrenciaCanceladaParaExp is long cancelada
           && ExpDe(e) is DateTimeOffset fim
           && fim.ToUnixTimeSeconds() == cancelada;

    /// <summary>Data de fim da licença vigente (o mês pago), ou null sem licença.</summary>
    private static DateTimeOffset? ExpDe(ResultadoLicenca e) =>
        e.ExpUnix is long unix ? DateTimeOffset.FromUnixTimeSeconds(unix) : null;

    /// <summary>Fim do prazo de uso contratado, quando a licença trouxe um (V6.5 §6.2.2).</summary>
    public DateTimeOffset? FimDoPrazo =>
        Estado().FimDoPrazoUnix is long unix ? DateTimeOffset.FromUnixTimeSeconds(unix) : null;

    /// <summary>Início do prazo: o fim do prazo anterior, ou a emissão na primeira compra.</summary>
    public DateTimeOffset? InicioDoPrazo =>
        Estado().InicioDoPrazoUnix is long unix ? DateTimeOffset.FromUnixTimeSeconds(unix) : null;

    /// <summary>Dias até o fim do prazo contratado (pode ser 0: último dia do prazo).</summary>
    public int? DiasAteOFimDoPrazo => FimDoPrazo is { } fim
        ? (int)Math.Ceiling((fim - Agora).TotalDays) : null;

    /// <summary>Se o fim do prazo contratado ainda não passou e está a até 7 dias: a janela de nova contratação.</summary>
    public bool NaJanelaDeNovaContratacao
        => FimDoPrazo is { } fim && fim > Agora && (fim - Agora) <= TimeSpan.FromDays(JanelaDeNovaContratacaoDias);

    /// <summary>Se o mês pago desta licença é o último do prazo contratado. Corte de 3 dias: mês e fim do
    /// prazo podem diferir por instantes, e um "==" esconderia o aviso.</summary>
    private bool EhAUltimaDoPrazo(ResultadoLicenca e) =>
        FimDoPrazo is { } fim && ExpDe(e) is { } mes
        && (mes - fim).Duration() <= TimeSpan.FromDays(3);

    private static string Dia(DateTimeOffset d) =>
        d.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>O aviso de FIM do prazo contratado: antes do fim (a partir de 7 dias), na tolerância do último
    /// mês, ou depois do fim, com o app somente leitura. Null quando não há aviso.</summary>
    public string? AvisoDoFimDoPrazo()
    {
        if (FimDoPrazo is not { } fim)
            return null;

        var e = Estado();
        var fase = Fase();
        // Safe to dereference because FimDoPrazo was just checked non-null and DiasAteOFimDoPrazo
        // uses the same value.
        int dias = DiasAteOFimDoPrazo!.Value;

        // Ainda ativa e perto do fim do prazo.
        if (fase == FaseLicenca.Ativa && fim > Agora && dias <= DiasDosAvisosDoFim[0])
            return $"Seu prazo contratado termina em {Dia(fim)} (faltam "
                + $"{Plural.De(Math.Max(1, dias), "dia", "dias")}). Para continuar depois, contrate de novo em "
                + "Ajuda › Licença e assinatura › Assinar ou estender — os ciclos novos somam-se ao fim dos atuais, "
                + "pelo preço vigente. Quando o prazo acaba, acaba: nada é cobrado sem você pedir.";

        if (fase == FaseLicenca.Carencia && EhAUltimaDoPrazo(e))
            return $"O prazo contratado terminou em {Dia(fim)} — você está nos 3 dias de tolerância, com tudo "
                + "liberado. Para seguir gravando depois, contrate de novo em Ajuda › Licença e assinatura › "
                + "Assinar ou estender (preço vigente).";

        // Prazo acabado e licença expirada (não revogada): somente leitura.
        if (fase == FaseLicenca.Expirada
            && e.Estado == EstadoLicenca.Expirada && fim <= Agora
            && _cfg.Atual.RevogadaParaExp != e.ExpUnix)
            return "O prazo contratado terminou em " + Dia(fim) + ": o BRABELIX está somente leitura. Para voltar a "
                + "gravar, contrate de novo em Ajuda › Licença e assinatura › Assinar ou estender. Nada foi "
                + "apagado — ver, exportar, backup e restaurar continuam.";

        return null;
    }

    /// <summary>Se o termo vigente ainda não foi aceito: só nas fases com escrita (ativa, cancelada em
    /// curso, carência). Nada pendente quando a própria licença já traz o hash vigente, ou quando o
    /// aceite guardado é o do hash vigente.</summary>
    public bool TermoVigentePendente(string hashVigente)
    {
        var fase = Fase();
        // Trial has writing but is listed as not pending, so a pending term never blocks the
        // trial.
        if (fase is not (FaseLicenca.Ativa or FaseLicenca.CanceladaEmCurso or FaseLicenca.Carencia))
            return false; // sem escrita (expirada/inválida/teste)
        // A licença já traz o termo vigente.
        if (string.Equals(Estado().TermoHash, hashVigente, StringComparison.OrdinalIgnoreCase))
            return false;
        // Both comparisons ignore case, so a hash stored in different case still counts as
        // accepted.
        return !string.Equals(_cfg.Atual.TermoAceitoHash, hashVigente, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Texto do aviso do termo na abertura, ou null quando não há pendência. O texto
    /// usa <paramref name="versao"/> e <paramref name="data"/>, e a versão do termo que a licença trouxer.</summary>
    public string? AvisoDoTermoVigente(string versao, string data, string hashVigente)
    {
        if (!TermoVigentePendente(hashVigente))
            return null;
        return AceiteDoTermoVigente.AvisoDaAbertura(versao, data, Estado().TermoVersao);
    }

    /// <summary>Caixa única que a tela inicial lê: fase, se pode gravar, dias, validade, título e ação.
    /// Os vereditos do bloco ilegível e da licença de outro equipamento entram ANTES das fases.</summary>
    public SituacaoLicenca Situacao()
    {
        var fase = Fase();
        var e = Estado();
        var now = Agora;

        // The unreadable-block verdict overrides every phase, including Ativa and Carência, and
        // turns writing off.
        if (_cfg.BlocoIlegivel
            && e.Estado is EstadoLicenca.Ativa or EstadoLicenca.Expirada)
        {
            return new SituacaoLicenca(fase, false, 0, e.ValidadeIso,
                TituloDoBlocoIlegivel,
                "O bloco protegido da licença (cláusula 11.5.1) está ausente ou veio de outro equipamento. Com "
                + "internet, clique em «Verificar agora» em Ajuda › Licença e assinatura: o BRABELIX refaz o bloco "
                + "e libera a gravação. " + Promessa);
        }

        // A licença GUARDADA veio de outro equipamento e não dá pra ler aqui: a saída é ativar de novo
        // com o e-mail da compra.
        if (_cfg.Atual.LicencaDeOutroEquipamento
            && _cfg.Atual.LicencaJwt == null
            && fase == FaseLicenca.Expirada)
        {
            return new SituacaoLicenca(fase, false, 0, null,
                TituloDaLicencaDeOutroEquipamento,
                "Ela fica protegida pelo computador onde foi ativada e não abre aqui. Ative o BRABELIX de novo "
                + "em Ajuda › Licença e assinatura, com o e-mail da compra: o código chega por e-mail. " + Promessa);
        }

        return fase switch
        {
            FaseLicenca.Teste
                => Teste(),
            FaseLicenca.Ativa
                => Ativa(),
            FaseLicenca.CanceladaEmCurso
                => new SituacaoLicenca(fase, true,
                        DiasAte(ExpDe(e), now), e.ValidadeIso,
                        "Licença paga até " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(e.ValidadeIso) + " — assinatura cancelada",
                        "Você cancelou a assinatura: usa normalmente até o fim do ciclo pago e ainda tem 72 horas de "
                        + "tolerância depois dele; então o BRABELIX fica somente-leitura. Para voltar, assine de novo."),
            FaseLicenca.Carencia
                => Carencia(e, now),
            FaseLicenca.Invalida
                => new SituacaoLicenca(fase, false, 0, null,
                        "A chave de licença não confere.",
                        "Cole a chave exatamente como veio (Ajuda › Licença e assinatura) ou peça outra. " + Promessa),
            _ when e.ExpUnix is long vetdo && _cfg.Atual.RevogadaParaExp == vetdo
                => new SituacaoLicenca(FaseLicenca.Expirada, false, 0, e.ValidadeIso,
                        "A licença foi revogada.",
                        "Se você cancelou, pediu estorno ou trocou o e-mail da licença, está tudo certo — no caso "
                        + "da troca, ative de novo abaixo com o e-mail NOVO. Se não foi você, fale com o suporte "
                        + "(Ajuda › Reportar problema). " + Promessa),
            _ => Expirada(e, now),
        };

        // Teste gratuito: tudo liberado, com os dias restantes.
        SituacaoLicenca Teste()
        {
            // Null from DiasDeTrialRestantes only comes from Ativa, which cannot reach here, so 0
            // is a fallback.
            int dias = DiasDeTrialRestantes() ?? 0;
            string tituloTeste = "Avaliação — "
                + (dias == 1 ? "resta 1 dia" : "restam " + Plural.De(dias, "dia", "dias")) + ". Tudo liberado.";
            return new SituacaoLicenca(fase, true, dias, null, tituloTeste,
                dias <= 7
                    ? "Para continuar lançando depois, assine em Ajuda › Licença e assinatura › Assinar ou estender "
                      + "(quem já comprou ativa em Ajuda › Licença e assinatura)."
                    : "Nenhuma ação necessária por enquanto.");
        }

        // Licença vigente: texto + data; com prazo contratado, mostra o prazo e, na janela, o aviso de nova contratação.
        SituacaoLicenca Ativa()
        {
            int? dias = DiasAte(ExpDe(e), now);
            var fim = FimDoPrazo;
            string acao = fim is null
                ? "Nenhuma ação necessária. Quando o prazo acaba, acaba. Não cobramos de novo sem você pedir."
                : NaJanelaDeNovaContratacao
                    ? "Prazo contratado até " + Dia(fim.Value) + " — faltam "
                      + Plural.De(Math.Max(1, DiasAteOFimDoPrazo ?? 1), "dia", "dias") + ". Para continuar depois, "
                      + "contrate de novo em Ajuda › Licença e assinatura › Assinar ou estender: "
                      + "os ciclos novos somam-se ao fim dos atuais, pelo preço vigente. "
                      + "Quando o prazo acaba, acaba. Não cobramos de novo sem você pedir."
                    : "Prazo contratado até " + Dia(fim.Value)
                      + ". Nenhuma ação necessária. Quando o prazo acaba, acaba. "
                      + "Não cobramos de novo sem você pedir.";
            string titulo = ExpDe(e) is { } mes
                ? (fim is null
                    ? "Licença ativa até " + Dia(mes)
                    : EhAUltimaDoPrazo(e)
                        ? "Licença ativa até " + Dia(mes) + " — o fim do prazo contratado."
                        : "Licença ativa — mês pago até " + Dia(mes) + ". Cada cobrança mensal "
                          + "libera o mês seguinte, até o fim do prazo contratado.")
                // Sem exp: usa a validade em texto, quando houver.
                : e.ValidadeIso is null
                    ? "Licença ativa"
                    : "Licença ativa até " + Vocabulario.DataDoDominio.ParaTela(e.ValidadeIso);
            return new SituacaoLicenca(fase, true, dias, e.ValidadeIso, titulo, acao);
        }

        // Carência (72h, estendida pelas horas com o serviço fora do ar): tudo segue liberado durante a tolerância.
        SituacaoLicenca Carencia(ResultadoLicenca e, DateTimeOffset now)
        {
            // Carência is only returned when ExpUnix has a value, so both dereferences hold in
            // this branch.
            DateTimeOffset exp = ExpDe(e)!.Value;
            DateTimeOffset ate = LimiteDaTolerancia(exp, e.ExpUnix!.Value);
            TimeSpan restante = ate - now;
            // Example: 30.2 hours left shows 31 hours but over 24 hours switches to days:
            // ceiling(30.2/24) = 2 days.
            int horas = (int)Math.Ceiling(restante.TotalHours);
            // At least 1 so a grace period with minutes left never reports 0 days.
            int dias = Math.Max(1, (int)Math.Ceiling(restante.TotalHours / 24.0));
            double hForaDoAr = _cfg.HorasDeServicoFora(e.ExpUnix!.Value);
            string quanto = ((horas > 24 ? Plural.De(dias, "dia", "dias") : Plural.De(horas, "hora", "horas")) ?? "")
                + (hForaDoAr > 0
                    ? $" (estendida em {Math.Ceiling(hForaDoAr)} h porque o serviço de licenciamento "
                      + $"esteve indisponível — limite de {TetoDaToleranciaDias} dias)"
                    : "");
            // Último mês do prazo contratado: a saída é contratar de novo, não esperar a renovação.
            if (EhAUltimaDoPrazo(e) && FimDoPrazo is { } fimDoPrazo)
            {
                // The validity field carries the end of grace, not the licence exp, formatted as
                // UTC-style text from an offset that may not be UTC.
                return new SituacaoLicenca(fase, true, dias, ate.ToString("yyyy-MM-ddTHH:mm'Z'"),
                    $"O prazo contratado terminou em {Dia(fimDoPrazo)} — {quanto} de tolerância",
                    "Tudo segue liberado durante a tolerância. Para continuar gravando depois, contrate de novo em "
                    + "Ajuda › Licença e assinatura › Assinar ou estender, pelo preço vigente. "
                    + "Nada é apagado: ver, exportar, backup e restaurar continuam sempre.");
            }
            return new SituacaoLicenca(fase, true, dias, ate.ToString("yyyy-MM-ddTHH:mm'Z'"),
                $"Não consegui renovar a licença — {quanto} de tolerância",
                "Enquanto isso tudo segue funcionando. A licença é verificada sozinha quando a conexão com o servidor "
                + "voltar — use «Verificar agora» em Ajuda › Licença e assinatura, para saber se é a sua rede ou o nosso servidor.");
        }

        // Expirada (prazo passou, fora da tolerância), ou fim do teste.
        SituacaoLicenca Expirada(ResultadoLicenca e, DateTimeOffset now)
        {
            // Prazo contratado acabado no último mês pago.
            if (e.Estado == EstadoLicenca.Expirada
                && FimDoPrazo is { } fimDoPrazo && fimDoPrazo <= now
                && EhAUltimaDoPrazo(e))
            {
                return new SituacaoLicenca(FaseLicenca.Expirada, false, 0, e.ValidadeIso,
                    "O prazo contratado terminou em " + Dia(fimDoPrazo) + ".",
                    "Para voltar a gravar, faça uma nova contratação em "
                    + "Ajuda › Licença e assinatura › Assinar ou estender, pelo preço vigente. " + Promessa);
            }
            // Espera até o 8º dia da nova contratação.
            if (e.EsperaAteUnix is long esperaVetada
                && DateTimeOffset.FromUnixTimeSeconds(esperaVetada) is var ate
                && ate > now)
            {
                return new SituacaoLicenca(FaseLicenca.Expirada, false, DiasAte(ate, now),
                    ate.ToString("yyyy-MM-ddTHH:mm'Z'"),
                    "Funções liberadas em " + Dia(ate) + " — o 8º dia da nova contratação.",
                    "Você desfez uma compra há menos de 30 dias: nesta contratação o BRABELIX fica "
                    + "somente-leitura até o 8º dia (cláusula 6.5), quando a licença cheia chega sozinha — mantenha o BRABELIX "
                    + "conectado nesse dia, ou use «Verificar agora» em Ajuda › Licença e assinatura. " + Promessa);
            }
            // Any non-Expirada token state here is treated as end of trial.
            string titulo = e.Estado == EstadoLicenca.Expirada
                ? "A licença expirou em " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(e.ValidadeIso) + "."
                : $"O período de avaliação de {DiasDeTrial} dias terminou.";
            return new SituacaoLicenca(FaseLicenca.Expirada, false, 0, e.ValidadeIso, titulo, Promessa);
        }

        static int? DiasAte(DateTimeOffset? limite, DateTimeOffset agora)
            => limite is null ? null : Math.Max(0, (int)Math.Ceiling((limite.Value - agora).TotalDays));
    }

    /// <summary>True se a situação permite gravar agora (teste, ativa, cancelada em curso ou carência).
    /// Derivado de Situacao() pra política e banner nunca divergirem. Ver/exportar/backup
    /// não dependem disto.</summary>
    public bool PodeEscrever => Situacao().PodeEscrever;

    /// <summary>Conexões contratadas no prazo atual: OfNoTrial no teste; as da licença nas fases com
    /// escrita (ativa, cancelada em curso, carência); 0 nas demais.</summary>
    public int ConexoesOfContratadas => Fase() switch
    {
        FaseLicenca.Teste => Math.Max(0, OfNoTrial),
        FaseLicenca.Ativa or FaseLicenca.CanceladaEmCurso or FaseLicenca.Carencia
            => Math.Max(0, Estado().Of),
        _ => 0, // expirada/inválida
    };

    /// <summary>Permissão de conectar: o mesmo critério da escrita + alguma conexão contratada.</summary>
    public bool PodeConectarOf => PodeEscrever && ConexoesOfContratadas > 0;

    /// <summary>Descrição humana do bloqueio de escrita; null quando não há bloqueio.
    /// Usada pela caixa única do topo e por listas/formulários, para explicar o
    /// somente leitura.</summary>
    public string? MotivoDoBloqueio
    {
        get
        {
            var s = Situacao();
            return s.PodeEscrever ? null : s.Titulo + " " + s.Acao;
        }
    }

    /// <summary>Rótulo curto do estado para a barra de status / cabeçalho.</summary>
    public string Rotulo
    {
        get
        {
            var s = Situacao();
            // When writing is blocked the specific title is replaced by one generic read-only
            // label.
            if (!s.PodeEscrever)
                return "Somente leitura — ver, exportar e backup continuam liberados.";
            return s.Titulo;
        }
    }
}
