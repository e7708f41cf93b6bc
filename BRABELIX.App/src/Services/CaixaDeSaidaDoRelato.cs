namespace BRABELIX.App.Services;

/// <summary>
/// A <b>caixa de saída</b> dos relatos que não puderam sair: aqui fica o reenvio, que precisa de rede e de um
/// <see cref="IRelatoEnvio"/>.
/// </summary>
public static class CaixaDeSaidaDoRelato
{
	/// <summary>Monta, com a instalação <b>de agora</b>, o pedido de um relato guardado.</summary>
	public static RelatoPedido Pedido(NuvemConfigService cfg, RelatoPendente p)
		=> new RelatoPedido(cfg.Atual.InstallId, p.Categoria, p.Descricao, null, null, p.Contexto, p.Versao, p.Tela, p.Chave);

	/// <summary>
	/// Tenta mandar cada um ao servidor, na ordem da caixa. <b>Sai da caixa o que obtém o protocolo</b> — uma resposta
	/// sem protocolo fica na caixa. Falha de rede para no primeiro e fica para a próxima vez.
	/// </summary>
	public static async Task<int> ReenviarAsync(NuvemConfigService cfg, IRelatoEnvio envio)
	{
		var enviados = 0;
		try
		{
			foreach (var p in cfg.RelatosPendentes.ToList()) // cópia: a caixa muda enquanto rodamos
			{
				string protocolo;
				try
				{
					protocolo = await Task.Run(() => envio.Enviar(Pedido(cfg, p))); // o envio tem os seus timeouts
					// A blank protocol counts as a failure, so the report stays in the box and is
					// retried later.
					if (string.IsNullOrWhiteSpace(protocolo))
						throw new InvalidOperationException("o servidor respondeu sem protocolo");
				}
				catch (Exception ex)
				{
					RegistroDeFalhas.Anotar($"o relato guardado ({p.Categoria}, de {p.GuardadoEmUtc}) ainda não saiu: {ex.GetType().Name}: {ex.Message}", "relato");
					// Stops at the first failure, so later reports are not tried this round and
					// the box keeps its order.
					break;
				}

				// A report leaves the box only after a protocol was obtained for it.
				cfg.ConcluirRelatoPendente(p.Chave, new RelatoLocal(protocolo, null, p.Categoria, 0));
				enviados++;
			}
		}
		catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "relato"); }
		// Counts only the reports removed before any failure, even when the outer catch was
		// reached.
		return enviados;
	}
}
