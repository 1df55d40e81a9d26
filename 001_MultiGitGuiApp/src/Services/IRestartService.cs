namespace MultiGitGui.App.Services;

/// <summary>Relaunches the program.</summary>
public interface IRestartService
{
    void Restart();
}
