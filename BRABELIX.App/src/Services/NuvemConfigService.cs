using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// O <c>nuvem.json</c> deste equipamento: a identidade da instalação, a licença guardada e tudo o
/// que a política de licença lembra entre uma abertura e outra (o primeiro uso, a marca d'água
/// do relógio, as conversas com o servidor, as horas em que o serviço esteve fora do ar), os
/// relatos enviados e os que esperam conexão, e as respostas da primeira abertura.
/// <para>
/// A licença guardada vem com o seu bloco protegido (<c>nuvem.json.bloco</c>), amarrado a este
/// equipamento: sem ele, ou com o bloco de outro equipamento, <see cref="BlocoIlegivel"/> fica
/// verdadeiro até o servidor confirmar a licença e o bloco ser refeito.
/// </para>
/// </summary>
public sealed class NuvemConfigService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _arquivo;
    private readonly IClockApp _relogio;
    private readonly object _tranca = new();

    public NuvemConfigService(string arquivo, IClockApp? relogio = null)
    {
        _arquivo = arquivo;
        _relogio = relogio ?? PerfilDoProcesso.Relogio();
        Atual = Ler() ?? new NuvemConfig(Guid.NewGuid().ToString("N"), false, false, null, new List<RelatoLocal>());
    }

    public NuvemConfig Atual { get; private set; }

    private string ArquivoDoBloco => _arquivo + ".bloco";

    private NuvemConfig? Ler()
    {
        try
        {
            if (!File.Exists(_arquivo)) return null;
            var lido = JsonSerializer.Deserialize<NuvemConfig>(File.ReadAllText(_arquivo), Json);
            // A file without an install id, or without the reports list, is completed here.
            return lido is null ? null : lido with
            {
                InstallId = string.IsNullOrWhiteSpace(lido.InstallId) ? Guid.NewGuid().ToString("N") : lido.InstallId,
                Relatos = lido.Relatos ?? new List<RelatoLocal>(),
            };
        }
        catch (Exception ex)
        {
            // An unreadable file starts over as a new installation: the trial clock then comes
            // back from the server (TrialInicioServidorUtc) at the first conversation.
            RegistroDeFalhas.Gravar(ex, "nuvem: ler a configuração");
            return null;
        }
    }

    private void Mudar(Func<NuvemConfig, NuvemConfig> mudanca)
    {
        lock (_tranca)
        {
            Atual = mudanca(Atual);
            var dir = Path.GetDirectoryName(_arquivo);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Atual, Json));
            File.Move(tmp, _arquivo, overwrite: true);
        }
    }

    private static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset? LerIso(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    // ----- O relógio da licença -----

    /// <summary>
    /// O primeiro uso deste equipamento — gravado na primeira pergunta. Quando o servidor informa
    /// um início de teste anterior, vale o mais antigo dos dois.
    /// </summary>
    public DateTimeOffset PrimeiroUso()
    {
        if (LerIso(Atual.PrimeiroUsoUtc) is not { } local)
        {
            local = _relogio.Agora;
            var gravado = Iso(local);
            Mudar(c => c with { PrimeiroUsoUtc = gravado });
        }
        return LerIso(Atual.TrialInicioServidorUtc) is { } servidor && servidor < local ? servidor : local;
    }

    /// <summary>A maior hora já vista por este equipamento (o relógio que não volta); sem marca, o primeiro uso.</summary>
    public DateTimeOffset MarcaDagua() => LerIso(Atual.MarcaDaguaUtc) ?? PrimeiroUso();

    /// <summary>Avança a marca d'água; nunca a recua.</summary>
    public void AvancarMarcaDagua(DateTimeOffset agora)
    {
        if (LerIso(Atual.MarcaDaguaUtc) is { } marca && marca >= agora) return;
        var iso = Iso(agora);
        Mudar(c => c with { MarcaDaguaUtc = iso });
    }

    /// <summary>O início do teste que o servidor conta para este equipamento.</summary>
    public void RegistrarTrialDoServidor(string inicioUtc) => Mudar(c => c with { TrialInicioServidorUtc = inicioUtc });

    // ----- A licença guardada -----

    /// <summary>O exp da última licença vista ativa (o que abre a carência quando ela vence).</summary>
    public long? UltimaAtivaExp => Atual.UltimaAtivaExp;

    public void MarcarVistaAtiva(long exp)
    {
        if (Atual.UltimaAtivaExp != exp) Mudar(c => c with { UltimaAtivaExp = exp });
    }

    /// <summary>Guarda a licença; uma licença nova desfaz a marca de recorrência cancelada.</summary>
    public void SalvarLicenca(string jwt)
    {
        Mudar(c => c with
        {
            LicencaJwt = jwt,
            LicencaDeOutroEquipamento = false,
            RecorrenciaCanceladaUtc = null,
            RecorrenciaCanceladaParaExp = null,
        });
        RefazerBloco();
    }

    /// <summary>Guarda a licença mantendo a marca de recorrência cancelada (a mesma licença cancelada).</summary>
    public void SalvarLicencaMantendoCancelamento(string jwt)
    {
        Mudar(c => c with { LicencaJwt = jwt, LicencaDeOutroEquipamento = false });
        RefazerBloco();
    }

    public void MarcarRecorrenciaCancelada(DateTimeOffset agora, long exp)
    {
        var iso = Iso(agora);
        Mudar(c => c with { RecorrenciaCanceladaUtc = iso, RecorrenciaCanceladaParaExp = exp });
    }

    /// <summary>O servidor disse que a licença deste exp foi revogada.</summary>
    public void MarcarRevogada(long exp) => Mudar(c => c with { RevogadaParaExp = exp });

    /// <summary>Uma licença de outro exp chegou: a revogação da anterior deixa de valer.</summary>
    public void LimparRevogadaSe(long expNovo)
    {
        if (Atual.RevogadaParaExp is long revogada && revogada != expNovo)
            Mudar(c => c with { RevogadaParaExp = null });
    }

    /// <summary>
    /// Há licença guardada e o bloco protegido dela falta, ou é de outro equipamento, ou de outra
    /// licença.
    /// </summary>
    public bool BlocoIlegivel
    {
        get
        {
            if (Atual.LicencaJwt is not { } jwt) return false;
            try
            {
                return !File.Exists(ArquivoDoBloco) || File.ReadAllText(ArquivoDoBloco).Trim() != Bloco(jwt);
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>Refaz o bloco protegido da licença guardada, neste equipamento.</summary>
    public void RefazerBloco()
    {
        lock (_tranca)
        {
            if (Atual.LicencaJwt is not { } jwt)
            {
                if (File.Exists(ArquivoDoBloco)) File.Delete(ArquivoDoBloco);
                return;
            }
            File.WriteAllText(ArquivoDoBloco, Bloco(jwt));
        }
    }

    // The block is the licence sealed with a key that only this equipment and installation derive.
    private string Bloco(string jwt)
    {
        var chave = SHA256.HashData(Encoding.UTF8.GetBytes(IdentidadeDaInstalacao.Derivar() + "|" + Atual.InstallId));
        return Convert.ToHexString(HMACSHA256.HashData(chave, Encoding.UTF8.GetBytes(jwt)));
    }

    /// <summary>
    /// A prova de que o pedido vem desta instalação (vai no cabeçalho quando não há licença):
    /// o id da instalação e o resumo dele com a identidade do equipamento.
    /// </summary>
    public string ProvaDaInstalacao()
    {
        var resumo = SHA256.HashData(Encoding.UTF8.GetBytes(Atual.InstallId + "|" + IdentidadeDaInstalacao.Derivar()));
        return Atual.InstallId + "." + Convert.ToHexString(resumo).ToLowerInvariant();
    }

    // ----- As conversas com o servidor -----

    /// <summary>O servidor respondeu: a contagem de falhas zera e a próxima tentativa fica livre.</summary>
    public void RegistrarConversaOk(DateTimeOffset agora)
    {
        var iso = Iso(agora);
        Mudar(c => c with { UltimaValidacaoUtc = iso, FalhasSeguidas = 0, ProximaTentativaUtc = null });
    }

    /// <summary>
    /// A conversa falhou: conta mais uma, e a próxima tentativa automática espera mais a cada falha
    /// seguida (5 minutos, dobrando, até 6 horas).
    /// </summary>
    public void RegistrarConversaFalhou(DateTimeOffset agora)
    {
        var falhas = Atual.FalhasSeguidas + 1;
        var espera = TimeSpan.FromMinutes(Math.Min(5 * Math.Pow(2, Math.Min(falhas - 1, 10)), 360));
        var proxima = Iso(agora + espera);
        Mudar(c => c with { FalhasSeguidas = falhas, ProximaTentativaUtc = proxima });
    }

    /// <summary>A próxima pergunta automática só depois deste instante.</summary>
    public void AgendarProximaTentativa(DateTimeOffset quando)
    {
        var iso = Iso(quando);
        Mudar(c => c with { ProximaTentativaUtc = iso });
    }

    /// <summary>O serviço de licenças está fora do ar (com a internet de pé): abre um período, se não houver um aberto.</summary>
    public void RegistrarServicoFora(DateTimeOffset agora)
    {
        if (Atual.ServicoFora?.LastOrDefault() is { Ate: null }) return;
        var periodo = new PeriodoForaDoAr(Iso(agora), null);
        Mudar(c => c with { ServicoFora = [.. c.ServicoFora ?? [], periodo] });
    }

    /// <summary>O serviço voltou: fecha o período aberto, se houver.</summary>
    public void RegistrarServicoVoltou()
    {
        if (Atual.ServicoFora?.LastOrDefault() is not { Ate: null } aberto) return;
        var fechado = aberto with { Ate = Iso(_relogio.Agora) };
        Mudar(c => c with { ServicoFora = [.. c.ServicoFora!.SkipLast(1), fechado] });
    }

    /// <summary>
    /// As horas em que o serviço esteve fora do ar depois do fim da licença de exp
    /// <paramref name="expUnix"/> (um período ainda aberto conta até agora).
    /// </summary>
    public double HorasDeServicoFora(long expUnix)
    {
        var exp = DateTimeOffset.FromUnixTimeSeconds(expUnix);
        var agora = _relogio.Agora;
        double horas = 0;
        foreach (var p in Atual.ServicoFora ?? [])
        {
            if (LerIso(p.De) is not { } de) continue;
            var ate = LerIso(p.Ate) ?? agora;
            if (de < exp) de = exp;
            if (ate > de) horas += (ate - de).TotalHours;
        }
        return horas;
    }

    // ----- Os relatos -----

    public void RegistrarRelato(RelatoLocal relato)
        => Mudar(c => c with { Relatos = [.. c.Relatos.Where(r => r.Protocolo != relato.Protocolo), relato] });

    public void MarcarRespostasVistas(string protocolo, int quantas)
        => Mudar(c => c with
        {
            Relatos = c.Relatos.Select(r => r.Protocolo == protocolo ? r with { RespostasVistas = quantas } : r).ToList(),
        });

    /// <summary>Os relatos que ainda não subiram, do mais antigo ao mais novo.</summary>
    public IReadOnlyList<RelatoPendente> RelatosPendentes => Atual.RelatosPendentes ?? [];

    public void GuardarRelatoPendente(RelatoPendente pendente)
        => Mudar(c => c with
        {
            RelatosPendentes = [.. (c.RelatosPendentes ?? []).Where(p => p.Chave != pendente.Chave), pendente],
        });

    public void RetirarRelatoPendente(string chave)
        => Mudar(c => c with { RelatosPendentes = (c.RelatosPendentes ?? []).Where(p => p.Chave != chave).ToList() });

    /// <summary>O relato pendente subiu: sai da caixa de saída e entra nos enviados.</summary>
    public void ConcluirRelatoPendente(string chave, RelatoLocal enviado)
        => Mudar(c => c with
        {
            RelatosPendentes = (c.RelatosPendentes ?? []).Where(p => p.Chave != chave).ToList(),
            Relatos = [.. c.Relatos.Where(r => r.Protocolo != enviado.Protocolo), enviado],
        });

    // ----- A primeira abertura -----

    /// <summary>The person's answer about telemetry: on or off, and from now on answered (the notice
    /// is not shown again).</summary>
    public void DefinirTelemetria(bool ligada) => Mudar(c => c with { TelemetriaLigada = ligada, TelemetriaAvisada = true });

    public void DeclararOrigem(string origem) => Mudar(c => c with { OrigemDeclarada = origem, OrigemEnviada = false });

    public void MarcarOrigemEnviada() => Mudar(c => c with { OrigemEnviada = true });

    public void DispensarPerguntas() => Mudar(c => c with { PerguntasDispensadas = true });

    /// <summary>The person accepted the Termo whose wording has this hash (what the opening's notice reads).</summary>
    public void RegistrarAceiteDoTermo(string hash) => Mudar(c => c with { TermoAceitoHash = hash });

    public void MarcarSequenciaPedida(DateTimeOffset quando)
    {
        var iso = Iso(quando);
        Mudar(c => c with { SequenciaPedidaEm = iso });
    }

    // ----- O Open Finance -----

    /// <summary>Guarda as conexões que o servidor mostrou e quando: a tela as mostra na próxima abertura, antes de perguntar de novo.</summary>
    public void LembrarConexoes(IEnumerable<ItemOf> conexoes, string quando)
    {
        var lista = conexoes.ToList();
        Mudar(c => c with { ConexoesConhecidas = lista, ConexoesConhecidasEm = quando });
    }
}
