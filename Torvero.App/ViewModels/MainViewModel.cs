namespace Torvero.App.ViewModels;

/// <summary>
/// The window's DataContext. The connection texts live on <see cref="Home"/>; the members of
/// the same name here forward to it, so setting NodeName here shows in a binding to Home.NodeName.
/// </summary>
public sealed class MainViewModel : ObservableViewModel
{
    private string message = "";
    private bool messageVisible;
    private bool messageIsError;

    public HomePageViewModel Home { get; } = new();
    public NodePickerViewModel Nodes { get; } = new();
    public PlansViewModel Plans { get; } = new();
    public AccountViewModel Account { get; } = new();

    public string State { get => Home.State; set => Home.State = value; }
    public string NodeName { get => Home.NodeName; set => Home.NodeName = value; }
    public string NodeSummary { get => Home.NodeSummary; set => Home.NodeSummary = value; }
    public string NodeLatency { get => Home.NodeLatency; set => Home.NodeLatency = value; }
    public string ConnectAction { get => Home.ConnectAction; set => Home.ConnectAction = value; }

    /// <summary>The banner text; MessageVisible and MessageIsError decide whether and how it shows.</summary>
    public string Message { get => message; set => Set(ref message, value); }
    public bool MessageVisible { get => messageVisible; set => Set(ref messageVisible, value); }
    public bool MessageIsError { get => messageIsError; set => Set(ref messageIsError, value); }
}
