using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SelroNor.Views;

/// <summary>Removes the installed game and the launcher. Keeping the game is the focused
/// button; "Uninstall" is the destructive path and says so (HIG: destructive
/// actions are named for what they do).</summary>
public partial class ConfirmUninstallView : UserControl
{
    public ConfirmUninstallView()
    {
        // Named buttons are only assigned here, so this must run before the Click handlers below
        // are attached.
        InitializeComponent();
        // With no subscriber, a click does nothing.
        KeepButton.Click += (_, _) => Answered?.Invoke(false);
        RemoveButton.Click += (_, _) => Answered?.Invoke(true);
    }

    /// <summary>True = remove the game and the launcher; false = close this and keep it all.</summary>
    public event Action<bool>? Answered;

    /// <summary>The button to focus first: the one that keeps everything.</summary>
    public Control SafeButton => KeepButton;
}
