namespace EltaTro.GameLauncher;

/// <summary>The launcher's icon next to the clock while it hides.</summary>
public sealed class Tray : IDisposable
{
    public Tray(string openText, string quitText, Action open, Action quit) => throw new NotImplementedException();
    public bool Visible { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public void Balloon(string title, string text) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
