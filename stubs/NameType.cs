// Stand-in for the maker's Dravario.Base dataset description, which no registry serves.
namespace Dravario.Base.Types;

public record NameType(string Name, Type Type, int Width = 1);
