// Placeholder so the tree compiles while issue 5 is written; deleted when the real type lands.
namespace Lanrilia.Online { internal static class CatalogSources { public static System.Collections.Generic.List<ITrainerSource> Create(string appRoot) { throw new System.NotImplementedException(); } } }
