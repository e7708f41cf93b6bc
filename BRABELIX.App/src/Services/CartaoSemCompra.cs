namespace BRABELIX.App.Services;

/// <summary>Um cartão com lançamentos e sem compra dentro da janela informada.</summary>
public sealed record CartaoSemCompra(long ContaId, string Conta, int Meses, decimal Pagamentos, string Texto);
