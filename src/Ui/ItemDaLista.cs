using ValetasCsv.Core;

namespace ValetasCsv.Ui;

/// <summary>Uma linha da lista: a Valeta e a sua chave.</summary>
internal sealed record ItemDaLista(Valeta Valeta, string Chave);
