using System.Windows;
using Selrilix.App.ViewModels;

namespace Selrilix.App.Views;

/// <summary>The saved versions of changed files; one is restored over the file.</summary>
public partial class RollbackWindow : Window
{
    public RollbackWindow(RollbackViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadVersionsCommand.ExecuteAsync(null);
    }
}
