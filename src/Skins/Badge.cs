namespace PC2TV.Skins;

/// A status chip on the remote surfaces; `Lit` is its state.
public sealed record Badge(string Text, bool Lit);
