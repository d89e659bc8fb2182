/*
 * Declares a record holding a local star catalog's name, format and directory.
 */
namespace FindOrbGui;

internal sealed record LocalStarCatalog(string Name, string Format, string Directory);
