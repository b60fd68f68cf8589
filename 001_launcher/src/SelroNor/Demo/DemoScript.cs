/*
 * Drives the UI into the moment a frozen demo state names, right after startup, by invoking the
 * same view-model commands and window methods a user's clicks would. Unhandled states, Live among
 * them, leave the window untouched.
 */
using Avalonia.Threading;
using SelroNor.ViewModels;
using SelroNor.Views;

namespace SelroNor.Demo;

public static class DemoScript
{
    /// <summary>The frozen states open at the moment they name, so
    /// screenshots need no clicking. Live runs no script.</summary>
    public static void Apply(DemoState state, MainViewModel vm, MainWindow window)
    {
        switch (state)
        {
            case DemoState.Downloading:
            case DemoState.Running:
            case DemoState.Error:
                vm.GoCommand.Execute(null);
                break;
            case DemoState.Paused:
                vm.GoCommand.Execute(null);
                // Posted at Background priority, so the pause runs only after queued
                // higher-priority work, once Go has begun.
                Dispatcher.UIThread.Post(() => vm.PauseCommand.Execute(null), DispatcherPriority.Background);
                break;
            case DemoState.Settings:
                window.ShowSettings();
                break;
            case DemoState.Uninstall:
                window.ShowSettings();
                // Settings open first, the same route a user takes to reach uninstall.
                window.ConfirmUninstall();
                break;
            case DemoState.OtherGames:
                vm.IsOtherGamesTab = true;
                break;
            case DemoState.OtherGamesSwitching:
                vm.IsOtherGamesTab = true;
                // Prefers a game that isn't installed, falls back to the first one listed, and
                // does nothing when the list is empty.
                var inFlight = vm.OtherGames.FirstOrDefault(g => !g.Installed);
                if (inFlight is not null) vm.SwitchToGame(inFlight);
                else { var first = vm.OtherGames.FirstOrDefault(); if (first is not null) vm.SwitchToGame(first); }
                break;
        }
    }
}
