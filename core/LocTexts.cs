namespace GameTrainer.Core;

public static partial class Loc
{
    static readonly Dictionary<string, (string Fr, string En)> Texts = new()
    {
    };
}
