using System;
using Serilog;
using Serilog.Core;

namespace BRABELIX.Data.Infra;

/// <summary>
/// O log sanitizado da camada de banco: operação e faixa por <b>mês</b>, falha por razão
/// nomeada, evento sem dado sensível. Quem registra por aqui nunca passa conteúdo de
/// <see cref="System.Exception"/> nem dado pessoal.
/// </summary>
public static class SanitizedLog
{
    /// <summary>
    /// Starts as Logger.None, so calls made before Use are dropped instead of failing. Use(null)
    /// falls back to the same silent logger.
    /// </summary>
    private static ILogger _logger = Logger.None;

    /// <summary>Define o logger usado; até lá, nada é registrado.</summary>
    public static void Use(ILogger logger) => _logger = logger ?? Logger.None;

    /// <summary>Operação e faixa por mês (<c>yyyyMM</c>) — nunca CPF, nome nem o texto de exceção.</summary>
    public static void Operacao(string operation, string faixa)
        => _logger.Information("data.op {Operation} faixa={Faixa}", operation, faixa);

    /// <summary>Falha por <b>razão nomeada</b>, sem a exceção que a causou.</summary>
    public static void Falha(string operation, string razao)
        => _logger.Warning("data.falha {Operation} razao={Razao}", operation, razao);

    /// <summary>Evento sem dado sensível — nunca nomes de clientes, de arquivos ou nomes completos.</summary>
    public static void Evento(string evento, string detalheNaoSensivel)
        => _logger.Information("data.evento {Evento} {Detalhe}", evento, detalheNaoSensivel);
}
