// Plural stands in BRABELIX.Vocabulario and, as the screens' facade over it, in BRABELIX.App.Services;
// a screen file that imports both namespaces means the facade.
global using Plural = BRABELIX.App.Services.Plural;
