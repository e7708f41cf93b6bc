using System.Collections.Generic;

namespace BRABELIX.App.Services;

/// <summary>
/// Jeito de funcionar da Nuvem deste equipamento.
/// </summary>
public sealed record NuvemConfig(
    string InstallId,
    bool TelemetriaAvisada,
    bool TelemetriaLigada,
    string? LicencaJwt,
    List<RelatoLocal> Relatos,
    // Quando este equipamento começou a usar o app.
    string? PrimeiroUsoUtc = null,
    // Recorrência cancelada pelo degustador, e até quando vale (Exp, marca do servidor).
    string? RecorrenciaCanceladaUtc = null,
    long? RecorrenciaCanceladaParaExp = null,
    string? MarcaDaguaUtc = null,
    // Carimbo da última vez em que o servidor confirmou que a licença está ativa.
    long? UltimaAtivaExp = null,
    // O teto da licença que a assinatura original cobria, para o aviso de revogação dizer
    // exatamente o que acabou.
    long? RevogadaParaExp = null,
    // Quando o app conversou com o servidor pela última vez, e quando a próxima tentativa
    // automática pode acontecer. E quantas vezes em seguida ela já falhou.
    string? UltimaValidacaoUtc = null,
    string? ProximaTentativaUtc = null,
    int FalhasSeguidas = 0,
    // Quando o servidor começou a contar o trial DESTE aparelho.
    string? TrialInicioServidorUtc = null,
    // A compra que este equipamento acabou de fechar no site e ainda não chegou em
    // LicencaJwt.
    string? CompraPendenteEmail = null,
    string? CompraPendenteProva = null,

    // As conexões que este equipamento já conhece, e quando foram gravadas.
    List<ItemOf>? ConexoesConhecidas = null,
    string? ConexoesConhecidasEm = null,
    // Cópia dos Relatos que ainda não subiram para o servidor.
    List<RelatoPendente>? RelatosPendentes = null,
    // Licença presa em OUTRO aparelho.
    bool LicencaDeOutroEquipamento = false,
    // Origem declarada pelo aparelho, se já foi enviada ao servidor, e se as perguntas
    // foram dispensadas.
    string? OrigemDeclarada = null,
    bool OrigemEnviada = false,
    bool PerguntasDispensadas = false,
    string? SequenciaPedidaEm = null,
    // Hash do termo que o degustador aceitou.
    string? TermoAceitoHash = null,
    // Os períodos em que o serviço de licenças esteve fora do ar para este equipamento.
    List<PeriodoForaDoAr>? ServicoFora = null);

/// <summary>Um período com o serviço de licenças fora do ar: de quando, até quando (aberto: <c>null</c>).</summary>
public sealed record PeriodoForaDoAr(string De, string? Ate);

/// <summary>Uma manifestação pendente, pendurada na própria configuração.</summary>
public sealed record RelatoPendente(
    string Chave,
    string Categoria,
    string Descricao,
    string? Contexto,
    string Versao,
    string? Tela,
    string GuardadoEmUtc);
