using System.Windows.Media;

namespace PridaLia.Desktop;

/// <summary>One employee's week in the roster grid.</summary>
public sealed class RosterRowVm
{
    public string Name { get; init; } = "";
    public List<RosterCellVm> Cells { get; init; } = [];
}

/// <summary>
/// One roster cell: a picker over Options, with ShiftIds parallel to it. Changing SelectedIndex
/// runs the attached handler, unless Loading is set.
/// </summary>
public sealed class RosterCellVm : ObservableObject
{
    private int _selectedIndex;
    private Func<RosterCellVm, Task>? _changed;

    public string Email { get; init; } = "";
    public string Date { get; init; } = "";
    public List<string> Options { get; init; } = [];
    public List<long> ShiftIds { get; init; } = [];
    public bool Loading { get; set; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set { if (SetProperty(ref _selectedIndex, value) && !Loading && _changed is not null) _ = _changed(this); }
    }

    /// <summary>Attaches the handler that runs when the selection changes.</summary>
    public void OnChanged(Func<RosterCellVm, Task> handler) => _changed = handler;
}

/// <summary>One employee's month in the team grid.</summary>
public sealed class TeamRowVm
{
    public string Name { get; init; } = "";
    public List<TeamCellVm> Cells { get; init; } = [];
}

/// <summary>One day of the team grid: its mark and background.</summary>
public sealed class TeamCellVm
{
    public string Mark { get; init; } = "";
    public Brush? Bg { get; init; }
}

/// <summary>An approval in the inbox, with its selection for bulk decisions.</summary>
public sealed class ApprovalRowVm : ObservableObject
{
    private bool _isSelected;

    public required ApprovalItem Item { get; init; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
