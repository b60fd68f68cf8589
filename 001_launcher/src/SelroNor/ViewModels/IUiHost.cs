using System.Threading.Tasks;

namespace SelroNor.ViewModels;

/// <summary>What the view model borrows from the window: its pages, its prompt, its folder picker, and closing it.</summary>
public interface IUiHost
{
    void ShowSettings();
    void CloseSettings();
    void ConfirmUninstall();

    /// <summary>The folder the player picked, or null when they backed out.</summary>
    Task<string?> PickFolderAsync(string title);

    /// <summary>
    /// The view model calls this after a hand-off, an uninstall, a successful launcher update, or a
    /// launch with CloseOnLaunch set.
    /// </summary>
    void Exit();
}
