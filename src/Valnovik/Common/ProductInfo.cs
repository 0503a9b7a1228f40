namespace Valnovik.Common;

/// <summary>What a product is called, everywhere it needs a name.</summary>
/// <param name="Name">The name people read.</param>
/// <param name="AppUserModelId">The name Windows keys the app by: instance guard, install folder, sign-in entry.</param>
/// <param name="Slug">The name in addresses and file names.</param>
/// <param name="Version">The version shipped.</param>
/// <param name="Website">The product's page; empty when there is none.</param>
public sealed record ProductInfo(string Name, string AppUserModelId, string Slug, string Version, string Website);
