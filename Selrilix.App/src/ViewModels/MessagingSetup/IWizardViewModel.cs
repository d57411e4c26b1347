using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selrilix.App.Converters;
using Selrilix.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Selrilix.App.ViewModels.MessagingSetup
{
    /// <summary>Common wizard interface surface.</summary>
    public interface IWizardViewModel
    {
        string WizardTitle { get; }
        /// <summary>
        /// CurrentStep is an index that GetStepName accepts, with TotalSteps as the count.
        /// </summary>
        int CurrentStep { get; }
        int TotalSteps { get; }
        string GetStepName(int stepIndex);

        /// <summary>Builds the content UI of the current step.</summary>
        FrameworkElement BuildStepContent(Window owner);

        /// <summary>Runs the current step's logic and moves to the next step.</summary>
        Task GoNextAsync();
        void GoBack();
        void Cancel();

        event EventHandler? StepChanged;
        /// <summary>
        /// The bool reports whether the wizard finished rather than being cancelled.
        /// </summary>
        event EventHandler<bool>? WizardCompleted;

        /// <summary>Asks the view to prompt for a password; the callback receives the entered value.</summary>
        event EventHandler<(string Title, string Detail, Action<string> Callback)>? RequestPasswordBox;
    }
}
