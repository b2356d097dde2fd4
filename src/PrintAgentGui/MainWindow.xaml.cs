using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace PrintAgentGui;

/// <summary>The agent's window; its DataContext is the MainViewModel.</summary>
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Designer.Changed += (_, _) => Vm?.RefreshPreview();
        Designer.SelectionChanged += (_, el) =>
        {
            ElementsGrid.SelectedItem = el;
            if (el != null) ElementsGrid.ScrollIntoView(el);
        };
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel old) old.PropertyChanged -= OnVmChanged;
            if (e.NewValue is MainViewModel vm) vm.PropertyChanged += OnVmChanged;
        };
    }

    private MainViewModel Vm => DataContext as MainViewModel;

    /// <summary>Templates is the same list after an add or delete, so the list box is refreshed by hand.</summary>
    private void OnVmChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Templates)) TemplateList.Items.Refresh();
    }

    private void OnTemplateEdited(object sender, DataTransferEventArgs e)
    {
        Designer.Rebuild();
        Vm?.RefreshPreview();
    }

    /// <summary>The element's own change refreshes the preview; the designer boxes follow once the edit is committed.</summary>
    private void OnElementEdited(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.InvokeAsync(Designer.Rebuild, DispatcherPriority.Background);
}
