using System.Windows;
using Selrilix.App.ViewModels;

namespace Selrilix.App.Views;

/// <summary>The first-run chat in which the assistant gets to know the user.</summary>
public partial class OnboardingChatWindow : Window
{
    public OnboardingChatWindow(OnboardingChatViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Messages.CollectionChanged += (_, _) => Scroller.ScrollToEnd();
        Loaded += async (_, _) => await viewModel.StartConversationAsync();
        Closed += (_, _) => viewModel.Cancel();
    }
}
