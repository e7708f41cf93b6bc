namespace BRABELIX.App.Services;

/// <summary>O que acontece com a licença e move a fase dela (a tabela de <see cref="PoliticaLicenca.Transicao"/>).</summary>
public enum EventoLicenca { LicencaValidaChega, LicencaInvalidaColada, LicencaExpiradaColada, DiaPassa, PrazoVence, UsuarioCancelaRecorrencia, ArquivoSome, ServidorDisseRevogada, ServidorMudo }
