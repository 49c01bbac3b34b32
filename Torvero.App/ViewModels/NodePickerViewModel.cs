using System.Collections.ObjectModel;
using Torvero.App.Models;

namespace Torvero.App.ViewModels;

/// <summary>
/// The node picker: the whole catalogue in <see cref="Items"/>, split into recommended and other nodes,
/// the search text and the catalogue state texts.
/// </summary>
public sealed class NodePickerViewModel : ObservableViewModel
{
    private string searchQuery = "";
    private bool isLoading;
    private bool catalogFailed;
    private string catalogMessage = "";
    private string availableCount = "";
    private bool canSelect;
    private NodeView? selected;
    private bool smartSelected = true;
    private string switchingMessage = "";

    public ObservableCollection<NodeView> Items { get; } = [];
    public ObservableCollection<NodeView> RecommendedItems { get; } = [];
    public ObservableCollection<NodeView> OtherItems { get; } = [];

    public string SearchQuery { get => searchQuery; set => Set(ref searchQuery, value ?? ""); }
    public bool IsLoading { get => isLoading; set => Set(ref isLoading, value); }
    public bool CatalogFailed { get => catalogFailed; set => Set(ref catalogFailed, value); }
    public string CatalogMessage { get => catalogMessage; set => Set(ref catalogMessage, value); }
    public string AvailableCount { get => availableCount; set => Set(ref availableCount, value); }
    public bool CanSelect { get => canSelect; set => Set(ref canSelect, value); }
    public bool SmartSelected { get => smartSelected; set => Set(ref smartSelected, value); }
    public string SwitchingMessage { get => switchingMessage; set => Set(ref switchingMessage, value); }

    /// <summary>The manually chosen node (null for Smart); its card, and only its card, is marked chosen.</summary>
    public NodeView? Selected
    {
        get => selected;
        set
        {
            // Stored by reference: a reloaded node equal in value is still a new instance.
            selected = value;
            OnPropertyChanged();
            MarkChosen();
        }
    }

    /// <summary>Replaces the catalogue; a node is recommended when the server says so, else it is listed under the others.</summary>
    public void Replace(IEnumerable<NodeView> nodes)
    {
        Items.Clear();
        RecommendedItems.Clear();
        OtherItems.Clear();
        foreach (var node in nodes)
        {
            Items.Add(node);
            (node.Recommended ? RecommendedItems : OtherItems).Add(node);
        }
        MarkChosen();
    }

    /// <summary>
    /// A node matches when the trimmed query is empty or occurs, ignoring case, in its shown name, display
    /// name, city or region code: "tok" finds Tokyo, "jp" finds every JP node.
    /// </summary>
    public bool MatchesSearch(NodeView node)
    {
        var query = SearchQuery.Trim();
        return query.Length == 0 || new[] { node.FriendlyName, node.DisplayName, node.City, node.RegionCode }
            .Any(text => text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
    }

    private void MarkChosen()
    {
        foreach (var node in Items) node.IsChosen = selected is not null && node.Id == selected.Id;
    }
}
