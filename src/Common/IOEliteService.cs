namespace TorroZo.Services;

/// <summary>A service the program initializes once at start, before it serves.</summary>
public interface IOEliteService
{
    Task InitializeAsync();
}
