/*
 * Holds one local model's display and install state for binding. The toolkit's source generator
 * turns each underscored field into a public property that raises change notifications, and
 * nothing here keeps related fields such as Compatibility and CompatibilityText in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Selrilix.Core.Models;

namespace Selrilix.App.ViewModels;

public partial class LocalAiModelViewModel : ObservableObject
{
    [ObservableProperty]
    private string _ollamaTag = "";

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _family = "";

    [ObservableProperty]
    private string _sizeText = "";

    [ObservableProperty]
    private ModelCompatibility _compatibility;

    [ObservableProperty]
    private string _compatibilityText = "";

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isPulling;

    [ObservableProperty]
    private double _pullProgress;
}
