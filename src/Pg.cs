namespace GameTrainer.App;

/// <summary>Page indices for <see cref="MainWindow.GoTo"/>.</summary>
public static class Pg
{
    public const int Process = 0;
    public const int Scan = 1;
    public const int Overlay = 2;
}
