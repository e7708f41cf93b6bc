namespace BRABELIX.App.Services;

/// <summary>Onde um código da declaração é lançado: em Bens, por código, ou em outra tela.</summary>
public enum OndeMoraOCodigo { Bens, PorCodigo, OutraTela }
