using System.Diagnostics.CodeAnalysis;

namespace GameTrainer.Core;

public static class SingleInstanceProtocol
{
    public static string Name(string userSid, string home) => throw new NotImplementedException();
    public static string Encode(string importId) => throw new NotImplementedException();
    public static bool TryDecode(string payload, [NotNullWhen(true)] out string? importId) => throw new NotImplementedException();
}

public static class CatalogKeys
{
    public static bool IsCatalogId(string id) => throw new NotImplementedException();
}

public static class CatalogProtocol
{
    public static string? FindImportId(IEnumerable<string> args) => throw new NotImplementedException();
    public static string? ImportLink(string? importId) => throw new NotImplementedException();
}

public static class Num
{
    public static bool TryParse(string text, out double value) => throw new NotImplementedException();
}

public static class GameNaming
{
    public static string Prettify(string name) => throw new NotImplementedException();
}
