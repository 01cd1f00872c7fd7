using System.ComponentModel;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using SqlCompare.App.Services;
using SqlCompare.App.ViewModels;
using Wpf.Ui.Controls;

namespace SqlCompare.App.Views;

/// <summary>
/// Deployment window. The script is shown in AvalonEdit with syntax
/// highlighting and is read-only while the view model is view-only
/// (<see cref="DeployViewModel.IsViewOnly"/>).
/// </summary>
public partial class DeployWindow : FluentWindow
{
    private readonly DeployViewModel _vm;
    private bool _deployed;

    private DeployWindow(DeployViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        Editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL");
        Editor.Text = vm.Script;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        vm.CloseRequested += Close;
        // IsAllowed can flip while the window is open; re-apply the
        // view-only state when it does.
        PropertyChangedEventManager.AddHandler(vm.License, OnLicenseChanged, nameof(LicenseViewModel.IsAllowed));
        // Unhooks from the view model so that its events no longer reach a closed window.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.CloseRequested -= Close;
            PropertyChangedEventManager.RemoveHandler(vm.License, OnLicenseChanged, nameof(LicenseViewModel.IsAllowed));
        };
        DeployButton.Content = vm.IsSchema ? "Deploy to target" : "Run on target";
        // Copying is allowed while License.IsAllowed is true; otherwise the license prompt is
        // started without being awaited.
        CopyGuard.Attach(this, () => vm.License.IsAllowed, () => _ = vm.RequireLicenseAsync("Copying scripts"));

        ApplyViewOnly();
    }

    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e) => ApplyViewOnly();

    private void ApplyViewOnly()
    {
        Editor.IsReadOnly = _vm.IsViewOnly;
        // Belt and braces: turn off text drag-drop entirely while view-only.
        Editor.Options.EnableTextDragDrop = !_vm.IsViewOnly;
    }

    public static Task<bool> ShowAsync(Window owner, DeployViewModel vm)
    {
        var dlg = new DeployWindow(vm)
        {
            Owner = owner
        };
        dlg.ShowDialog();
        // ShowDialog blocks until the window closes, so the task is already complete; the result
        // is true only if Succeeded became true while the dialog was open.
        return Task.FromResult(dlg._deployed);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The inequality check skips rewriting the editor when the change came from
        // SyncScriptFromEditor itself.
        if (e.PropertyName == nameof(DeployViewModel.Script) && Editor.Text != _vm.Script)
            Editor.Text = _vm.Script;
        if (e.PropertyName == nameof(DeployViewModel.Succeeded) && _vm.Succeeded)
            _deployed = true;
    }

    private void SyncScriptFromEditor()
    {
        // While view-only the editor cannot change the script, so there is
        // nothing to copy back.
        if (!_vm.IsViewOnly)
            _vm.Script = Editor.Text;
    }

    /// <summary>
    /// Editor edits are not pushed into the view model as they happen, so each command copies the
    /// editor text back first.
    /// </summary>
    private async void Deploy_Click(object sender, RoutedEventArgs e)
    {
        SyncScriptFromEditor();
        await _vm.DeployCommand.ExecuteAsync(null);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        SyncScriptFromEditor();
        await _vm.SaveScriptCommand.ExecuteAsync(null);
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        SyncScriptFromEditor();
        await _vm.CopyCommand.ExecuteAsync(null);
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        // Close first, then start the unlock flow.
        Close();
        _vm.License.EnterKeyCommand.Execute(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
