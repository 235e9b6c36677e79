// 009's menu provider imports this namespace without using a type of it; a using of a namespace that
// holds no type does not compile, so it is declared here with no public content.
namespace FoodPairings.Extensions { internal static class NamespaceMarker { } }
