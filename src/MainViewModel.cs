/*
 * Holds all state and commands for the signed-in attendance workspace. The constructor wires the
 * commands and starts BootstrapAsync, which tries to restore a saved session before the login form
 * can appear. After sign-in, each tab's data is loaded through the one TimeApiClient when the tab
 * is selected or refreshed. Almost every network action runs through Guarded, which sets Busy,
 * turns exceptions into Error text, and on SessionExpiredException drops the session so ShowLogin
 * comes back. Form commands check their inputs locally, call the API, set Notice, and re-run the
 * matching refresh. Derived properties have no storage and are raised by the setters they read
 * from.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32; // file save dialog (Windows-only project, fine)

namespace PridaLia.Desktop;

/// <summary>Main attendance workspace state and commands.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// The only API client, shared by every call. It holds the session that BootstrapAsync checks
    /// and that Guarded and the bootstrap catch clear.
    /// </summary>
    private readonly TimeApiClient _api = new();
    /// <summary>
    /// Starts true so the startup spinner shows instead of the login form. ShowLogin needs both
    /// this flag and SignedIn to be false, so the form cannot flash before the saved session has
    /// been tried.
    /// </summary>
    private bool _booting = true;
    private bool _signedIn;
    private bool _busy;
    private string? _error, _notice;
    private TimeUser? _user;
    /// <summary>
    /// Today is the starting tab, and SignOutAsync resets to it.
    /// </summary>
    private Tab _tab = Tab.Today;
    public ObservableCollection<RosterRowVm> RosterRows { get; } = [];
    public ObservableCollection<string> RosterDates { get; } = [];
    /// <summary>
    /// The last roster response that loaded. RosterNavAsync reads its Start and RosterAutoFillAsync
    /// reads its Dates. Until one roster load succeeds, auto-fill does nothing, and navigation has
    /// only _rosterStart to work from.
    /// </summary>
    private RosterData? _rosterData;
    private string? _rosterStart;                 // null/"" = current week
    public ObservableCollection<TeamRowVm> TeamRows { get; } = [];
    public ObservableCollection<int> TeamDays { get; } = [];
    private string _rosterHeader = "", _teamMonthLabel = "";

    public ObservableCollection<ApprovalRowVm> Approvals { get; } = [];
    public ObservableCollection<AlertItem> Alerts { get; } = [];
    public ObservableCollection<ReportRow> ReportRows { get; } = [];
    /// <summary>
    /// Null means the current month, which CurrentMonth recomputes on each use. TeamNavAsync stores
    /// a "yyyy-MM" string here.
    /// </summary>
    private string? _teamMonthStr;
    private Payslip? _payslip;
    private ReportsData? _reports;
    private TodayStatus? _today;
    public ObservableCollection<Project> Projects { get; } = [];
    private Project? _selectedProject;
    private string _task = "";
    public ObservableCollection<LeaveBalance> LeaveBalances { get; } = [];
    public ObservableCollection<LeaveItem> LeaveItems { get; } = [];
    public ObservableCollection<string> LeaveTypes { get; } = [];
    private string? _selectedLeaveType;
    /// <summary>
    /// Both leave dates default to today when the view model is built. SubmitLeaveAsync does not
    /// reset them after a request.
    /// </summary>
    private DateTime? _leaveStart = DateTime.Today, _leaveEnd = DateTime.Today;
    private string _leaveReason = "";
    private TimesheetWeek? _timesheet;
    public ObservableCollection<TimesheetLine> TimesheetLines { get; } = [];
    public ObservableCollection<TimesheetLineFull> TimesheetRawLines { get; } = [];
    private Project? _tsProject;
    private string _tsTask = "";
    private DateTime? _tsDate = DateTime.Today;
    private string _tsHours = "";
    public ObservableCollection<Announcement> Announcements { get; } = [];
    public ObservableCollection<RemoteRequest> RemoteRequests { get; } = [];
    public ObservableCollection<RegularizeRequest> Regularizations { get; } = [];
    public ObservableCollection<EncashmentRequest> Encashments { get; } = [];
    public ObservableCollection<OptionalHoliday> OptionalHolidays { get; } = [];
    private string _optionalHint = "";
    /// <summary>
    /// The fixed remote-request kinds offered in the picker. _remoteKind starts on the first one.
    /// </summary>
    public ObservableCollection<string> RemoteKinds { get; } = ["wfh", "on-duty"];
    private string _remoteKind = "wfh";
    private DateTime? _remoteStart = DateTime.Today, _remoteEnd = DateTime.Today;
    private string _remoteReason = "";
    private DateTime? _regDate = DateTime.Today;
    private string _regIn = "09:00", _regOut = "18:00", _regReason = "";
    private string? _encashType;
    private string _encashDays = "";
    private bool _leaveHalfDay;
    private string _leaveHours = "";  // hours (SH/LP); blank for day-based leave
    private bool _nativePush;         // owner: whether FiniteBase native push is on

    /// <summary>
    /// Each command wraps one private method. Command parameters are cast with the null-forgiving
    /// operator, so the XAML must pass the expected type: a tab name, an ApprovalItem, a LeaveItem,
    /// a TimesheetLineFull, an OptionalHoliday, or an export spec string.
    /// </summary>
    public MainViewModel()
    {
        ClockInCommand = new AsyncRelayCommand(_ => ClockInAsync(), null);
        ClockOutCommand = new AsyncRelayCommand(_ => ClockOutAsync(), null);
        SubmitLeaveCommand = new AsyncRelayCommand(_ => SubmitLeaveAsync(), null);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), null);
        SignOutCommand = new AsyncRelayCommand(_ => SignOutAsync(), null);
        // Enum.Parse is case-sensitive and throws if the parameter is not a Tab member name. This
        // is outside Guarded, so a bad name in the XAML is not turned into Error text.
        SelectTabCommand = new RelayCommand(p => SelectTab(Enum.Parse<Tab>((string)p!)), null);
        ApproveCommand = new AsyncRelayCommand(o => DecideAsync((ApprovalItem)o!, true), null);
        RejectCommand = new AsyncRelayCommand(o => DecideAsync((ApprovalItem)o!, false), null);
        RosterPrevCommand = new AsyncRelayCommand(_ => RosterNavAsync(-1), null);
        RosterNextCommand = new AsyncRelayCommand(_ => RosterNavAsync(1), null);
        AutoFillCommand = new AsyncRelayCommand(_ => RosterAutoFillAsync(), null);
        TeamPrevCommand = new AsyncRelayCommand(_ => TeamNavAsync(-1), null);
        TeamNextCommand = new AsyncRelayCommand(_ => TeamNavAsync(1), null);
        // The string passed here ("load" or "remove") is sent to the server as-is, and
        // SampleDataAsync picks its Notice text by comparing against "remove".
        SampleLoadCommand = new AsyncRelayCommand(_ => SampleDataAsync("load"), null);
        SampleRemoveCommand = new AsyncRelayCommand(_ => SampleDataAsync("remove"), null);
        // Both dismiss flags live only in memory. A new view model shows the cards again, and only
        // the matching derived property needs to be raised.
        DismissWelcomeCommand = new RelayCommand(_ => { _welcomeDismissed = true; OnPropertyChanged(nameof(ShowWelcome)); }, null);
        DismissSetupCommand = new RelayCommand(_ => { _setupDismissed = true; OnPropertyChanged(nameof(ShowSetupCard)); }, null);
        CancelLeaveCommand = new AsyncRelayCommand(o => CancelLeaveAsync((LeaveItem)o!), null);
        AddTimesheetLineCommand = new AsyncRelayCommand(_ => AddTimesheetLineAsync(), null);
        DeleteTimesheetLineCommand = new AsyncRelayCommand(o => DeleteTimesheetLineAsync((TimesheetLineFull)o!), null);
        SubmitTimesheetCommand = new AsyncRelayCommand(_ => SubmitTimesheetAsync(), null);
        CopyLastWeekCommand = new AsyncRelayCommand(_ => CopyLastWeekAsync(), null);
        BulkApproveCommand = new AsyncRelayCommand(_ => BulkDecideAsync(true), null);
        BulkRejectCommand = new AsyncRelayCommand(_ => BulkDecideAsync(false), null);
        SelectAllApprovalsCommand = new RelayCommand(_ => ToggleSelectAll(), null);
        SubmitRemoteCommand = new AsyncRelayCommand(_ => SubmitRemoteAsync(), null);
        SubmitRegularizeCommand = new AsyncRelayCommand(_ => SubmitRegularizeAsync(), null);
        SubmitEncashCommand = new AsyncRelayCommand(_ => SubmitEncashAsync(), null);
        ToggleHolidayCommand = new AsyncRelayCommand(o => ToggleHolidayAsync((OptionalHoliday)o!), null);
        ExportMyDataCommand = new AsyncRelayCommand(_ => ExportMyDataAsync(), null);
        // The parameter is "{path}|{filename}", which ExportCsvAsync splits at the first bar.
        ExportCsvCommand = new AsyncRelayCommand(o => ExportCsvAsync((string?)o), null);

        // Start already in the spinner state; attempt the saved session right away.
        // (Using a flag instead of relying on Busy's change notification avoids a
        // cross-thread property-changed timing seam at startup.)
        _ = BootstrapAsync();
    }

    /// <summary>True while the startup session check (or a sign-in) is running.</summary>
    public bool Booting { get => _booting; set { if (SetProperty(ref _booting, value)) OnPropertyChanged(nameof(ShowLogin)); } }

    /// <summary>True once a valid session exists.</summary>
    public bool SignedIn { get => _signedIn; set { if (SetProperty(ref _signedIn, value)) { OnPropertyChanged(nameof(ShowLogin)); OnPropertyChanged(nameof(ShowWelcome)); } } }

    /// <summary>The login screen is visible only once the saved session has been checked and is invalid.</summary>
    public bool ShowLogin => !Booting && !SignedIn;

    /// <summary>True while a network request is in flight.</summary>
    public bool Busy { get => _busy; set { if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(NotBusy)); } }

    /// <summary>Helper for XAML bindings.</summary>
    public bool NotBusy => !Busy;

    /// <summary>Most recent error.</summary>
    public string? Error { get => _error; set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }

    /// <summary>True while an error message is shown.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Most recent notice.</summary>
    public string? Notice { get => _notice; set { if (SetProperty(ref _notice, value)) OnPropertyChanged(nameof(HasNotice)); } }

    /// <summary>True while a status notice is shown.</summary>
    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    /// <summary>Signed-in user.</summary>
    public TimeUser? User
    {
        get => _user;
        // IsManager, ShowSetupCard and ShowWelcome all read _user, so they are re-raised whenever
        // the user changes, including the change to null on sign-out.
        set { if (SetProperty(ref _user, value)) { OnPropertyChanged(nameof(IsManager)); OnPropertyChanged(nameof(ShowSetupCard)); OnPropertyChanged(nameof(ShowWelcome)); } }
    }

    /// <summary>Whether the user sees manager tools.</summary>
    public bool IsManager => _user?.IsManager == true;

    /// <summary>Current tab.</summary>
    public Tab CurrentTab
    {
        get => _tab; set
        {
            // Change notifications fire only when the tab really changes. Re-selecting the current
            // tab still goes through SelectTab, which reloads its data.
            if (SetProperty(ref _tab, value))
            {
                OnPropertyChanged(nameof(TabTitle));
                // Every Is* flag is raised together because two of them change on each switch. A
                // new Tab value needs its flag added to this list, or its panel will not update.
                foreach (var p in new[]
                {
                    nameof(IsToday), nameof(IsLeave), nameof(IsRequests), nameof(IsTimesheet), nameof(IsApprovals),
                    nameof(IsPayslip), nameof(IsAlerts), nameof(IsReports),
                    nameof(IsRoster), nameof(IsTeam), nameof(IsProfile),
                }) OnPropertyChanged(p);
            }
        }
    }

    /// <summary>Tab display title.</summary>
    public string TabTitle => CurrentTab.ToString();

    /// <summary>
    /// The XAML uses these flags for panel visibility. They compare against the current tab, so
    /// exactly one is true at a time.
    /// </summary>
    public bool IsToday => CurrentTab == Tab.Today;
    public bool IsLeave => CurrentTab == Tab.Leave;
    public bool IsRequests => CurrentTab == Tab.Requests;
    public bool IsTimesheet => CurrentTab == Tab.Timesheet;
    public bool IsApprovals => CurrentTab == Tab.Approvals;
    public bool IsPayslip => CurrentTab == Tab.Payslip;
    public bool IsAlerts => CurrentTab == Tab.Alerts;
    public bool IsReports => CurrentTab == Tab.Reports;
    public bool IsRoster => CurrentTab == Tab.Roster;
    public bool IsTeam => CurrentTab == Tab.Team;
    public bool IsProfile => CurrentTab == Tab.Profile;

    /// <summary>Roster: the week the grid is showing (start date), for the header.</summary>
    public string RosterHeader { get => _rosterHeader; set => SetProperty(ref _rosterHeader, value); }
    /// <summary>Team: the month label, for the header.</summary>
    public string TeamMonthLabel { get => _teamMonthLabel; set => SetProperty(ref _teamMonthLabel, value); }

    /// <summary>
    /// This reads Approvals.Count, and collection changes do not raise it. RefreshApprovalsAsync
    /// raises HasApprovals by hand after it rebuilds the list.
    /// </summary>
    public bool HasApprovals => Approvals.Count > 0;

    /// <summary>This month's payslip summary.</summary>
    public Payslip? Payslip { get => _payslip; set { if (SetProperty(ref _payslip, value)) { OnPropertyChanged(nameof(HasPayslip)); OnPropertyChanged(nameof(PayslipWorked)); } } }

    /// <summary>True when a payslip summary is loaded.</summary>
    public bool HasPayslip => _payslip?.HasSlip == true;

    /// <summary>Formatted worked-hours line.</summary>
    public string PayslipWorked => _payslip is null ? "" : $"Logged this month: {_payslip.WorkedMinutes / 60}h {_payslip.WorkedMinutes % 60}m";

    /// <summary>Manager reports dashboard.</summary>
    public ReportsData? Reports { get => _reports; set => SetProperty(ref _reports, value); }

    /// <summary>Today's clock status (set by RefreshToday).</summary>
    public TodayStatus? Today
    {
        get => _today; set
        {
            // Headline, detail line and clock state all derive from Today, so they are re-raised
            // together only when a new status object is assigned.
            if (SetProperty(ref _today, value))
            {
                foreach (var p in new[] { nameof(TodayHeadline), nameof(TodaySub), nameof(IsClockedIn) })
                    OnPropertyChanged(p);
            }
        }
    }

    /// <summary>True when the signed-in user has an open shift.</summary>
    public bool IsClockedIn => Today?.IsClockedIn == true;

    /// <summary>Big status headline.</summary>
    public string TodayHeadline => !IsClockedIn
        ? "You're clocked out"
        : "You're clocked in";

    /// <summary>Status detail line under the headline.</summary>
    public string TodaySub
    {
        // Builds the detail line from the punch. For example, a punch with both times and
        // DayMinutes 515 gives "In: 09:05   Out: 17:40   ·   Logged today: 8h 35m". That is 515 /
        // 60 = 8 and 515 % 60 = 35. The shift name is added only when it is non-empty.
        get
        {
            var p = Today?.Punch;
            // With no punch today the line is empty, even if Today itself loaded.
            if (p is null) return "";
            var s = "In: " + FmtTime(p.ClockIn);
            if (p.ClockOut is not null) s += "   Out: " + FmtTime(p.ClockOut);
            // Today cannot be null here because the punch came from it. Minutes are shown only
            // when positive.
            if (Today!.DayMinutes > 0) s += $"   ·   Logged today: {Today.DayMinutes / 60}h {Today.DayMinutes % 60}m";
            if (!string.IsNullOrEmpty(Today.ShiftName)) s += "   ·   Shift: " + Today.ShiftName;
            return s;
        }
    }

    /// <summary>Selected clock-in project (bound to the Today picker).</summary>
    public Project? SelectedProject { get => _selectedProject; set => SetProperty(ref _selectedProject, value); }

    /// <summary>What we're working on — required for clock-in.</summary>
    public string TaskText { get => _task; set => SetProperty(ref _task, value); }

    /// <summary>Selected leave type.</summary>
    public string? SelectedLeaveType { get => _selectedLeaveType; set => SetProperty(ref _selectedLeaveType, value); }

    /// <summary>Leave start date.</summary>
    public DateTime? LeaveStart { get => _leaveStart; set => SetProperty(ref _leaveStart, value); }

    /// <summary>Leave end date.</summary>
    public DateTime? LeaveEnd { get => _leaveEnd; set => SetProperty(ref _leaveEnd, value); }

    /// <summary>Optional leave reason.</summary>
    public string LeaveReason { get => _leaveReason; set => SetProperty(ref _leaveReason, value); }

    /// <summary>Current week timesheet (null until loaded).</summary>
    public TimesheetWeek? Timesheet { get => _timesheet; set { if (SetProperty(ref _timesheet, value)) { OnPropertyChanged(nameof(TimesheetHeader)); OnPropertyChanged(nameof(TimesheetIsDraft)); } } }

    /// <summary>Timesheet header text.</summary>
    public string TimesheetHeader => Timesheet is null ? "Loading…" : $"Week of {Timesheet.WeekStart}  ·  {Cap(Timesheet.Status)}  ·  {Trim(Timesheet.TotalHours)} h";

    /// <summary>True when the timesheet is open for editing.</summary>
    public bool TimesheetIsDraft => Timesheet?.IsDraft == true;

    /// <summary>Project for a new timesheet line.</summary>
    public Project? TsProject { get => _tsProject; set => SetProperty(ref _tsProject, value); }

    /// <summary>Task for a new timesheet line.</summary>
    public string TsTask { get => _tsTask; set => SetProperty(ref _tsTask, value); }

    /// <summary>Date for a new timesheet line.</summary>
    public DateTime? TsDate { get => _tsDate; set => SetProperty(ref _tsDate, value); }

    /// <summary>Hours for a new timesheet line.</summary>
    public string TsHours { get => _tsHours; set => SetProperty(ref _tsHours, value); }

    /// <summary>True when there are announcements to show.</summary>
    public bool HasAnnouncements => Announcements.Count > 0;

    /// <summary>Subtitle under the optional-holidays header (limit + remaining).</summary>
    public string OptionalHint { get => _optionalHint; set { if (SetProperty(ref _optionalHint, value)) OnPropertyChanged(nameof(HasOptional)); } }
    /// <summary>
    /// This reads the collection count. It is raised from the OptionalHint setter and again by hand
    /// after the holidays list is rebuilt.
    /// </summary>
    public bool HasOptional => OptionalHolidays.Count > 0;

    /// <summary>Remote request kind.</summary>
    public string RemoteKind { get => _remoteKind; set => SetProperty(ref _remoteKind, value); }

    /// <summary>Remote request first day.</summary>
    public DateTime? RemoteStart { get => _remoteStart; set => SetProperty(ref _remoteStart, value); }

    /// <summary>Remote request last day.</summary>
    public DateTime? RemoteEnd { get => _remoteEnd; set => SetProperty(ref _remoteEnd, value); }

    /// <summary>Remote request reason.</summary>
    public string RemoteReason { get => _remoteReason; set => SetProperty(ref _remoteReason, value); }

    /// <summary>Attendance-correction date.</summary>
    public DateTime? RegDate { get => _regDate; set => SetProperty(ref _regDate, value); }

    /// <summary>Correction clock-in time (HH:mm).</summary>
    public string RegIn { get => _regIn; set => SetProperty(ref _regIn, value); }

    /// <summary>Correction clock-out time (HH:mm).</summary>
    public string RegOut { get => _regOut; set => SetProperty(ref _regOut, value); }

    /// <summary>Correction reason.</summary>
    public string RegReason { get => _regReason; set => SetProperty(ref _regReason, value); }

    /// <summary>Leave type being encashed.</summary>
    public string? EncashType { get => _encashType; set => SetProperty(ref _encashType, value); }

    /// <summary>Days to encash.</summary>
    public string EncashDays { get => _encashDays; set => SetProperty(ref _encashDays, value); }

    /// <summary>Half-day leave toggle.</summary>
    public bool LeaveHalfDay { get => _leaveHalfDay; set => SetProperty(ref _leaveHalfDay, value); }

    /// <summary>Hours for hour-based leave (SH/LP); ignored for day-based types.</summary>
    public string LeaveHours { get => _leaveHours; set => SetProperty(ref _leaveHours, value); }

    /// <summary>Whether native push is on for this account (drives the Profile status line).</summary>
    public bool NativePush
    {
        get => _nativePush;
        // PushStatusText is raised from here. LoadAllAsync is the only place that assigns this
        // value.
        set { if (SetProperty(ref _nativePush, value)) OnPropertyChanged(nameof(PushStatusText)); }
    }

    /// <summary>Profile status line.</summary>
    public string PushStatusText => NativePush
        ? "Native push is configured on the server (FiniteBase)."
        : "Native push is not yet enabled on the server.";

    /// <summary>Setup checklist shown on the home card for owners.</summary>
    public ObservableCollection<string> SetupSteps { get; } = [];
    /// <summary>
    /// The last setup response. It is reloaded on every Today refresh for managers only.
    /// </summary>
    private SetupStatus? _setup;
    /// <summary>
    /// Set only by DismissSetupCommand and never reset.
    /// </summary>
    private bool _setupDismissed;
    private bool _welcomeDismissed;
    private string? _erpStatusText;
    private string? _ineligibleNote;

    /// <summary>Onboarding progress for the owner; null until loaded.</summary>
    public SetupStatus? Setup { get => _setup; set { if (SetProperty(ref _setup, value)) { OnPropertyChanged(nameof(ShowSetupCard)); OnPropertyChanged(nameof(SetupSummary)); } } }
    /// <summary>
    /// Shown only to managers who have not dismissed it and still have steps remaining. A null
    /// Setup counts as zero remaining, so the card stays hidden until the checklist loads.
    /// </summary>
    public bool ShowSetupCard => IsManager && !_setupDismissed && (Setup?.Remaining ?? 0) > 0;
    /// <summary>
    /// With Done 3 and five steps this reads "3 of 5 done — …". It is empty before the setup status
    /// loads.
    /// </summary>
    public string SetupSummary => Setup is not null ? $"{Setup.Done} of {Setup.Steps.Count} done — a few steps to get your team fully running." : "";
    /// <summary>
    /// The welcome card is for signed-in non-managers only. It is raised from the SignedIn and User
    /// setters and at the end of each Today refresh.
    /// </summary>
    public bool ShowWelcome => SignedIn && !IsManager && !_welcomeDismissed;

    /// <summary>ERP connection line for the owner's home (live hub ping).</summary>
    public string? ErpStatusText { get => _erpStatusText; set { if (SetProperty(ref _erpStatusText, value)) OnPropertyChanged(nameof(HasErpStatus)); } }
    /// <summary>
    /// True only when an ERP line has been set. The ERP status is fetched for managers only.
    /// </summary>
    public bool HasErpStatus => !string.IsNullOrEmpty(_erpStatusText);

    /// <summary>Leave types hidden from your list (not configured for your employee type).</summary>
    public string? IneligibleNote { get => _ineligibleNote; set { if (SetProperty(ref _ineligibleNote, value)) OnPropertyChanged(nameof(HasIneligible)); } }
    /// <summary>
    /// The note is null when nothing is ineligible, which hides it.
    /// </summary>
    public bool HasIneligible => !string.IsNullOrEmpty(_ineligibleNote);

    /// <summary>Clock in command.</summary>
    public ICommand ClockInCommand { get; }

    /// <summary>Clock out command.</summary>
    public ICommand ClockOutCommand { get; }

    /// <summary>Submit leave command.</summary>
    public ICommand SubmitLeaveCommand { get; }

    /// <summary>Refresh command.</summary>
    public ICommand RefreshCommand { get; }

    /// <summary>Sign out command.</summary>
    public ICommand SignOutCommand { get; }

    /// <summary>Select a tab (param = tab name).</summary>
    public ICommand SelectTabCommand { get; }

    /// <summary>Approve one approval (param = ApprovalItem).</summary>
    public ICommand ApproveCommand { get; }

    /// <summary>Reject one approval (param = ApprovalItem).</summary>
    public ICommand RejectCommand { get; }

    /// <summary>Roster: previous / next week.</summary>
    public ICommand RosterPrevCommand { get; }
    public ICommand RosterNextCommand { get; }
    /// <summary>
    /// Runs RosterAutoFillAsync for the dates currently shown in the roster grid.
    /// </summary>
    public ICommand AutoFillCommand { get; }

    /// <summary>Team: previous / next month.</summary>
    public ICommand TeamPrevCommand { get; }
    public ICommand TeamNextCommand { get; }

    /// <summary>Owner: load / remove sample shift & holiday data from the home strip.</summary>
    public ICommand SampleLoadCommand { get; }
    public ICommand SampleRemoveCommand { get; }
    /// <summary>
    /// Both dismiss commands only flip an in-memory flag and raise the derived visibility property.
    /// They make no network call.
    /// </summary>
    public ICommand DismissWelcomeCommand { get; }
    public ICommand DismissSetupCommand { get; }

    /// <summary>Withdraw a pending leave request.</summary>
    public ICommand CancelLeaveCommand { get; }

    // Timesheet line editing + submit.
    public ICommand AddTimesheetLineCommand { get; }
    public ICommand DeleteTimesheetLineCommand { get; }
    public ICommand SubmitTimesheetCommand { get; }
    public ICommand CopyLastWeekCommand { get; }

    // Bulk approvals + the request-submission forms.
    public ICommand BulkApproveCommand { get; }
    public ICommand BulkRejectCommand { get; }
    public ICommand SelectAllApprovalsCommand { get; }
    public ICommand SubmitRemoteCommand { get; }
    public ICommand SubmitRegularizeCommand { get; }
    public ICommand SubmitEncashCommand { get; }
    public ICommand ToggleHolidayCommand { get; }
    public ICommand ExportMyDataCommand { get; }
    public ICommand ExportCsvCommand { get; }

    /// <summary>
    /// Called once from the constructor. With no saved session it just ends the spinner state, so
    /// the login form shows. Otherwise it fetches the user, marks the session signed in and loads
    /// the start-up data. LoadAllAsync's refreshes go through Guarded and report their own errors,
    /// so the catch here mainly handles a failed MeAsync, clearing the session so login is offered.
    /// Booting is cleared in every path.
    /// </summary>
    private async Task BootstrapAsync()
    {
        if (!_api.HasSession) { Booting = false; return; }
        try
        {
            // User is assigned before SignedIn so IsManager is already correct when LoadAllAsync
            // decides whether to load approvals.
            User = await _api.MeAsync();
            SignedIn = true;
            await LoadAllAsync();
        }
        catch { _api.ClearSession(); }
        finally { Booting = false; }
    }

    /// <summary>Signs in (callable from XAML).</summary>
    public async Task SignInAsync(string email, string password)
    {
        // Blank input is rejected before Busy is set, so no request is made.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            Error = "Enter your email and password.";
            return;
        }
        Busy = true;
        // An earlier error is cleared before the attempt. A failure below replaces it with the
        // exception's message.
        Error = null;
        try
        {
            // This sign-in call is outside Guarded, so any failure, including a rejected password,
            // surfaces only as Error. SignedIn stays false.
            User = await _api.LoginAsync(email, password);
            SignedIn = true;
            await LoadAllAsync();
        }
        catch (Exception e) { Error = e.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// The tab is switched first so its panel shows at once. Its refresh is started without
    /// awaiting, and any failure still reaches Error through Guarded. Profile loads nothing here.
    /// </summary>
    private void SelectTab(Tab tab)
    {
        CurrentTab = tab;
        switch (tab)
        {
            case Tab.Today: _ = RefreshTodayAsync(); break;
            case Tab.Leave: _ = RefreshLeaveAsync(); break;
            case Tab.Requests: _ = RefreshRequestsAsync(); break;
            case Tab.Timesheet: _ = RefreshTimesheetAsync(); break;
            case Tab.Approvals: _ = RefreshApprovalsAsync(); break;
            case Tab.Payslip: _ = RefreshPayslipAsync(); break;
            case Tab.Alerts: _ = RefreshAlertsAsync(); break;
            case Tab.Reports: _ = RefreshReportsAsync(); break;
            case Tab.Roster: _ = RefreshRosterAsync(); break;
            case Tab.Team: _ = RefreshTeamAsync(); break;
            default: break;
        }
    }

    /// <summary>
    /// Awaited counterpart of the switch in SelectTab, used by RefreshCommand. The two mappings
    /// must stay in step when tabs are added.
    /// </summary>
    private Task RefreshAsync() => CurrentTab switch
    {
        Tab.Today => RefreshTodayAsync(),
        Tab.Leave => RefreshLeaveAsync(),
        Tab.Requests => RefreshRequestsAsync(),
        Tab.Timesheet => RefreshTimesheetAsync(),
        Tab.Approvals => RefreshApprovalsAsync(),
        Tab.Payslip => RefreshPayslipAsync(),
        Tab.Alerts => RefreshAlertsAsync(),
        Tab.Reports => RefreshReportsAsync(),
        Tab.Roster => RefreshRosterAsync(),
        Tab.Team => RefreshTeamAsync(),
        _ => Task.CompletedTask,   // Profile has nothing to refresh
    };

    /// <summary>
    /// Runs after every successful sign-in or session restore. The steps run in order and each is
    /// awaited. Approvals load only for managers. A failed push-status check is ignored and leaves
    /// NativePush at its previous value.
    /// </summary>
    private async Task LoadAllAsync()
    {
        await RefreshTodayAsync();
        await RefreshLeaveAsync();
        if (IsManager) await RefreshApprovalsAsync();
        try { NativePush = await _api.NativePushConfiguredAsync(); } catch { /* ignore */ }
    }

    /// <summary>Refreshes today's clock, projects, and announcements; loads the manager setup checklist for owners.</summary>
    private async Task RefreshTodayAsync()
    {
        // A failed status call aborts the whole block and Guarded reports it. Projects are fetched
        // only while the list is empty; sign-out and session expiry clear it so a new session
        // reloads it. Announcements, setup and ERP status are each wrapped separately, so their
        // failures stay silent and do not hide today's status.
        await Guarded(async () =>
        {
            Today = await _api.TodayAsync();
            if (Projects.Count == 0)
            {
                var projects = await _api.ProjectsAsync();
                Projects.Clear();
                foreach (var p in projects) Projects.Add(p);
            }
            try
            {
                var ann = await _api.AnnouncementsAsync();
                Announcements.Clear();
                foreach (var a in ann) Announcements.Add(a);
                OnPropertyChanged(nameof(HasAnnouncements));
            }
            catch { /* ignore */ }
            if (IsManager)
            {
                try
                {
                    Setup = await _api.SetupStatusAsync();
                    SetupSteps.Clear();
                    // Each step becomes one line, prefixed with a check mark when done and an open
                    // circle when not.
                    foreach (var (title, done) in Setup.Steps) SetupSteps.Add((done ? "✓  " : "○  ") + title);
                }
                catch { /* ignore */ }
                try
                {
                    var e = await _api.ErpStatusAsync();
                    // A connected hub shows employee and project counts with the latency.
                    // Otherwise only the hub name is shown as offline.
                    ErpStatusText = e.Connected
                        ? $"✓ ERP connected — {e.Employees} employees, {e.Projects} projects ({e.LatencyMs}ms)"
                        : $"○ ERP {e.Hub} offline";
                }
                catch { /* ignore */ }
            }
            // Raised here because IsManager may have changed since the last raise.
            OnPropertyChanged(nameof(ShowWelcome));
        });
    }

    /// <summary>
    /// Sends the sample-data action and then reloads Today so the setup status and the header card
    /// reflect the change. The reload runs its own Guarded inside this one, setting Busy and Error
    /// again.
    /// </summary>
    private async Task SampleDataAsync(string action)
    {
        await Guarded(async () =>
        {
            await _api.SampleDataAsync(action);
            Notice = action == "remove" ? "Sample data removed" : "Sample shifts & holidays added — explore away";
            await RefreshTodayAsync();          // re-pull setup status → header/card update
        });
    }

    /// <summary>Refreshes the leave balances and recent requests.</summary>
    private async Task RefreshLeaveAsync()
    {
        await Guarded(async () =>
        {
            // All balances are shown, but only the first 20 leave items.
            var leave = await _api.LeaveAsync();
            LeaveBalances.Clear();
            foreach (var b in leave.Balances) LeaveBalances.Add(b);
            LeaveItems.Clear();
            foreach (var i in leave.Items.Take(20)) LeaveItems.Add(i);

            // Only types the employee's setup qualifies them for; drop stale selection.
            var ineligible = new HashSet<string>(leave.Ineligible);
            LeaveTypes.Clear();
            // Types are kept in server order, minus the ineligible ones.
            foreach (var t in leave.Types) if (!ineligible.Contains(t)) LeaveTypes.Add(t);
            // The selection changes only when it is null or now ineligible. For example, with
            // selection B, types [A, B] and B ineligible, it moves to A. If no type is eligible,
            // the old selection stays.
            if (SelectedLeaveType is null || ineligible.Contains(SelectedLeaveType))
                if (LeaveTypes.Count > 0) SelectedLeaveType = LeaveTypes[0];
            // Lists every ineligible type, comma-separated, or null to hide the note.
            IneligibleNote = leave.Ineligible.Count > 0 ? "Not available to you: " + string.Join(", ", leave.Ineligible) : null;
        });
    }

    /// <summary>Refreshes this week's timesheet.</summary>
    private async Task RefreshTimesheetAsync()
    {
        await Guarded(async () =>
        {
            // Timesheet is assigned first, so the header and draft flag update before the lines
            // are rebuilt.
            Timesheet = await _api.TimesheetAsync();
            TimesheetLines.Clear();
            foreach (var l in Timesheet.Lines) TimesheetLines.Add(l);
            TimesheetRawLines.Clear();
            // A null raw-lines list is treated as empty.
            foreach (var l in Timesheet.RawLines ?? []) TimesheetRawLines.Add(l);
            if (Projects.Count == 0)
            {
                var projects = await _api.ProjectsAsync();
                Projects.Clear();
                foreach (var p in projects) Projects.Add(p);
            }
            // A default project is filled in only when none is picked, so the user's choice
            // survives reloads.
            TsProject ??= Projects.FirstOrDefault();
        });
    }

    /// <summary>Refreshes pending approvals.</summary>
    private async Task RefreshApprovalsAsync()
    {
        await Guarded(async () =>
        {
            var items = await _api.ApprovalsAsync();
            Approvals.Clear();
            // Each item gets a fresh row wrapper holding IsSelected. Every reload therefore clears
            // the bulk selection.
            foreach (var i in items) Approvals.Add(new ApprovalRowVm { Item = i });
            OnPropertyChanged(nameof(HasApprovals));
        });
    }

    /// <summary>Refreshes the remote, correction and encashment requests plus the optional holidays.</summary>
    private async Task RefreshRequestsAsync()
    {
        await Guarded(async () =>
        {
            // Leave types load here only if the Leave tab has not filled them yet. A failure
            // leaves the list empty.
            if (LeaveTypes.Count == 0)
            {
                try
                {
                    var leave = await _api.LeaveAsync();
                    LeaveTypes.Clear();
                    foreach (var t in leave.Types) LeaveTypes.Add(t);
                }
                catch { /* ignore */ }
            }
            // The encash type defaults to the first leave type only when unset. It stays null if
            // no types loaded.
            EncashType ??= LeaveTypes.FirstOrDefault();
            try
            {
                // Each list below is fetched in its own try. A failing one keeps its old contents
                // and does not stop the others. Each list is capped at its first 20 entries.
                var remote = await _api.RemoteRequestsAsync();
                RemoteRequests.Clear();
                foreach (var r in remote.Take(20)) RemoteRequests.Add(r);
            }
            catch { /* ignore */ }
            try
            {
                var regs = await _api.RegularizationsAsync();
                Regularizations.Clear();
                foreach (var r in regs.Take(20)) Regularizations.Add(r);
            }
            catch { /* ignore */ }
            try
            {
                var encash = await _api.EncashmentsAsync();
                Encashments.Clear();
                foreach (var e in encash.Take(20)) Encashments.Add(e);
            }
            catch { /* ignore */ }
            try
            {
                var (holidays, limit, remaining) = await _api.OptionalHolidaysAsync();
                OptionalHolidays.Clear();
                foreach (var h in holidays) OptionalHolidays.Add(h);
                // With limit 2 and 1 remaining this reads "Choose up to 2 · 1 remaining". It is
                // empty when there are no holidays.
                OptionalHint = holidays.Count > 0 ? $"Choose up to {limit} · {remaining} remaining" : "";
                OnPropertyChanged(nameof(HasOptional));
            }
            catch { /* ignore */ }
        });
    }

    /// <summary>Refreshes this month's payslip summary.</summary>
    private async Task RefreshPayslipAsync()
    {
        await Guarded(async () =>
        {
            // Assigning raises HasPayslip and PayslipWorked. A payslip without a slip still fills
            // the worked-hours line.
            Payslip = await _api.PayslipAsync();
        });
    }

    /// <summary>Refreshes the alerts list.</summary>
    private async Task RefreshAlertsAsync()
    {
        await Guarded(async () =>
        {
            var items = await _api.AlertsAsync();
            Alerts.Clear();
            foreach (var a in items) Alerts.Add(a);
        });
    }

    /// <summary>Owner Reports dashboard.</summary>
    private async Task RefreshReportsAsync()
    {
        await Guarded(async () =>
        {
            // Reports is set before its rows are copied into the bound collection.
            Reports = await _api.ReportsAsync();
            ReportRows.Clear();
            foreach (var r in Reports.Rows) ReportRows.Add(r);
        });
    }

    /// <summary>Roster grid: a week of shifts per employee (owner/admin).</summary>
    private async Task RefreshRosterAsync()
    {
        await Guarded(async () =>
        {
            // A null or empty start lets the server pick the week. The response is kept so
            // navigation and auto-fill work from the server's dates.
            var data = await _api.RosterAsync(_rosterStart);
            _rosterData = data;
            // The header shows the raw start string from the response.
            RosterHeader = data.Start;

            // Date header labels (last five characters of each date).
            RosterDates.Clear();
            // Each label is the last five characters of its date, so "yyyy-MM-dd" becomes "MM-dd".
            // Shorter strings are shown whole.
            foreach (var d in data.Dates) RosterDates.Add(d.Length >= 5 ? d[^5..] : d);

            // Copied to a List so FindIndex can map a shift id to its position.
            var shifts = data.Shifts.ToList();
            RosterRows.Clear();
            foreach (var emp in data.Employees)
            {
                var lower = emp.Email.ToLowerInvariant();
                // Grid is keyed by lower-case email, matching the lowering above. byDate is null
                // when the employee has no assignments this week.
                data.Grid.TryGetValue(lower, out var byDate);

                var cells = new List<RosterCellVm>();
                foreach (var date in data.Dates)
                {
                    // Options: placeholder, OFF, then the company shifts.
                    var options = new List<string> { "—", "OFF" };
                    // These ids run in parallel with options. The two zeros stand beside the
                    // placeholder and "OFF", so options[i] always pairs with ids[i].
                    var ids = new List<long> { 0, 0 };
                    foreach (var s in shifts)
                    {
                        options.Add(s.Name);
                        ids.Add(s.Id);
                    }

                    // Explicit assignment for this date ("off" or a shift id); otherwise the
                    // employee's default shift applies; otherwise nothing ("—").
                    string? cell = byDate is not null && byDate.TryGetValue(date, out var raw) ? raw : null;
                    // Index 0 is the placeholder, 1 is "OFF", and 2 + n is the nth shift. With
                    // shifts [id 7, id 9], a cell "9" gives index 3, while no cell and a default
                    // of 7 gives 2. The FindIndex pattern always matches, so only the >= 0 test
                    // rejects an id that is not in the list. An unknown explicit id stays at 0 and
                    // does not fall back to the default.
                    int index = 0;
                    if (cell == "off") index = 1;
                    else if (cell is not null && long.TryParse(cell, out var exId)
                        && shifts.FindIndex(s => s.Id == exId) is { } idx && idx >= 0) index = 2 + idx;
                    else if (cell is null && data.Defaults.TryGetValue(lower, out var did)
                        && shifts.FindIndex(s => s.Id == did) is { } didx && didx >= 0) index = 2 + didx;

                    var cellVm = new RosterCellVm
                    {
                        Email = emp.Email, Date = date, Options = options, ShiftIds = ids,
                        // Loading flag: constructing with the real index would otherwise fire
                        // a save per cell before it's wired for change notifications.
                        Loading = true,
                    };
                    // Per the flag's comment, the index is set while Loading is true, then the
                    // flag is cleared. The save handler is attached last, so building the grid
                    // does not write every cell back.
                    cellVm.SelectedIndex = index;
                    cellVm.Loading = false;
                    cellVm.OnChanged(SaveRosterCellAsync);
                    cells.Add(cellVm);
                }
                // One row per employee, with one cell per shown date in the order of data.Dates.
                RosterRows.Add(new RosterRowVm { Name = emp.Name, Cells = cells });
            }
        });
    }

    /// <summary>PUTs one roster cell (placeholder is a no-op: no empty rows are written).</summary>
    private async Task SaveRosterCellAsync(RosterCellVm cell)
    {
        // Index 0 sends nothing, so choosing the placeholder never clears a stored assignment.
        if (cell.SelectedIndex <= 0) return;
        await Guarded(async () =>
        {
            // "OFF" is sent as an off flag with shift id 0. Any other index looks up the real id
            // in the parallel ShiftIds list.
            if (cell.SelectedIndex == 1)
                await _api.SetRosterCellAsync(cell.Email, cell.Date, shiftId: 0, off: true);
            else
                await _api.SetRosterCellAsync(cell.Email, cell.Date, cell.ShiftIds[cell.SelectedIndex]);
            // The notice uses only the part of the email before '@', so "user@host" shows "user".
            Notice = $"Saved {cell.Email.Split('@')[0]} · {cell.Date}";
        });
    }

    /// <summary>Team calendar: all employees × a month (owner/admin).</summary>
    private async Task RefreshTeamAsync()
    {
        await Guarded(async () =>
        {
            // The month is sent as "yyyy-MM", falling back to today's month when not navigated.
            var m = await _api.TeamMonthAsync(_teamMonthStr ?? CurrentMonth());
            TeamMonthLabel = m.Month;
            TeamDays.Clear();
            // One header column per day, 1 through DaysInMonth.
            for (int d = 1; d <= m.DaysInMonth; d++) TeamDays.Add(d);

            TeamRows.Clear();
            foreach (var emp in m.Employees)
            {
                var lower = emp.Email.ToLowerInvariant();
                // Cells maps day number to a mark letter, and Off holds day numbers. Either can be
                // missing for an employee, leaving the out variable null.
                m.Cells.TryGetValue(lower, out var cells);
                m.Off.TryGetValue(lower, out var off);
                var rowCells = new List<TeamCellVm>();
                for (int d = 1; d <= m.DaysInMonth; d++)
                {
                    var mark = cells is not null && cells.TryGetValue(d, out var c) ? c : "";
                    // A mark wins over an off day. Marked days take the MarkBrush colour, unmarked
                    // off days are light grey, and the rest are transparent.
                    var bg = mark.Length > 0 ? MarkBrush(mark)
                        : (off is not null && off.Contains(d) ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(237, 239, 242))
                           : System.Windows.Media.Brushes.Transparent);
                    rowCells.Add(new TeamCellVm { Mark = mark, Bg = bg });
                }
                TeamRows.Add(new TeamRowVm { Name = emp.Name, Cells = rowCells });
            }
        });
    }

    /// <summary>Roster: jump a week forward/back (−weeks earlier).</summary>
    private async Task RosterNavAsync(int weeks)
    {
        // Starts from the last loaded start date, falling back to _rosterStart. If neither parses,
        // nothing happens. A move of -1 week subtracts seven days, and the result is stored as
        // "yyyy-MM-dd" before the grid reloads.
        if ((_rosterData?.Start ?? _rosterStart) is { } start
            && DateOnly.TryParse(start, CultureInfo.InvariantCulture, out var d))
        { _rosterStart = d.AddDays(7 * weeks).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); await RefreshRosterAsync(); }
    }

    /// <summary>Roster: auto-fill the shown week from each employee's default shift, then reload so the grid reflects it.</summary>
    private async Task RosterAutoFillAsync()
    {
        // Needs a loaded grid with at least one date. Otherwise it returns without a call.
        if (_rosterData is null || _rosterData.Dates.Count == 0) return;
        await Guarded(async () =>
        {
            // Fill only the dates shown.
            await _api.RosterAutoFillAsync(_rosterData.Dates[0], _rosterData.Dates[^1]);
            Notice = "Auto-filled";
            await RefreshRosterAsync();
        });
    }

    /// <summary>Team: jump a month forward/back.</summary>
    private async Task TeamNavAsync(int months)
    {
        // Adds "-01" so the "yyyy-MM" string parses as a date. AddMonths handles year boundaries,
        // so December plus one month gives January of the next year.
        if (DateOnly.TryParse((_teamMonthStr ?? CurrentMonth()) + "-01", CultureInfo.InvariantCulture, out var d))
        { _teamMonthStr = d.AddMonths(months).ToString("yyyy-MM", CultureInfo.InvariantCulture); await RefreshTeamAsync(); }
    }

    /// <summary>
    /// Today's month as "yyyy-MM", the format the team endpoint takes.
    /// </summary>
    private static string CurrentMonth() => DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    private static string Short(string s) => s.Length > 5 ? s[..5] : s;

    /// <summary>
    /// Returns a new brush on each call. Unknown marks come back transparent, so the letter shows
    /// without a colour.
    /// </summary>
    private static System.Windows.Media.Brush MarkBrush(string m) => m switch
    {
        "L" or "H" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 235, 208)),   // leave / holiday
        "W" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 242, 253)),          // work from home
        "O" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 245, 233)),          // on duty
        _ => System.Windows.Media.Brushes.Transparent,
    };

    /// <summary>Approves or rejects one approval, then reloads the list.</summary>
    private async Task DecideAsync(ApprovalItem item, bool approve)
    {
        await Guarded(async () =>
        {
            // The approval is sent to its item's own endpoint base. The reload rebuilds the rows
            // and drops any selection.
            await _api.DecideApprovalAsync(item.EndpointBase, item.Id, approve);
            Notice = approve ? "Approved" : "Rejected";
            await RefreshApprovalsAsync();
        });
    }

    private void ToggleSelectAll()
    {
        // If any row is unselected, everything is selected; if all are selected, everything is
        // cleared. An empty list does nothing.
        bool target = Approvals.Any(a => !a.IsSelected);
        foreach (var row in Approvals) row.IsSelected = target;
    }

    private async Task BulkDecideAsync(bool approve)
    {
        // The chosen items are copied before any await, so the reload that follows cannot change
        // what is being decided.
        var chosen = Approvals.Where(a => a.IsSelected).Select(a => a.Item).ToList();
        if (chosen.Count == 0) { Error = "Select at least one request first."; return; }
        await Guarded(async () =>
        {
            // Decisions are sent one at a time. If one fails, the earlier ones have already been
            // applied, Guarded reports the error, and the reload below is skipped.
            foreach (var it in chosen) await _api.DecideApprovalAsync(it.EndpointBase, it.Id, approve);
            Notice = $"{(approve ? "Approved" : "Returned")} {chosen.Count} request{(chosen.Count == 1 ? "" : "s")}";
            await RefreshApprovalsAsync();
        });
    }

    private async Task CancelLeaveAsync(LeaveItem item)
    {
        // The leave id arrives as a string. A non-numeric id is reported without any call to the
        // server.
        if (!long.TryParse(item.Id, out var id)) { Error = "This request can't be withdrawn."; return; }
        await Guarded(async () =>
        {
            await _api.CancelLeaveAsync(id);
            Notice = "Leave withdrawn — any LOP was reversed.";
            await RefreshLeaveAsync();
        });
    }

    private async Task AddTimesheetLineAsync()
    {
        // Does nothing until a timesheet has loaded, because its WeekStart is needed.
        if (Timesheet is null) return;
        if (TsProject is null) { Error = "Pick a project for the line."; return; }
        if (TsDate is null) { Error = "Pick a date for the line."; return; }
        // Hours must parse with invariant culture, using '.' as the decimal point, and be
        // positive.
        if (!double.TryParse(TsHours, NumberStyles.Any, CultureInfo.InvariantCulture, out var hrs) || hrs <= 0)
        { Error = "Enter the hours for the line."; return; }
        // Project ids are strings, and the timesheet call needs an integer id.
        if (!int.TryParse(TsProject.Id, out var pid)) { Error = "That project can't be used for timesheets."; return; }
        await Guarded(async () =>
        {
            await _api.AddTimesheetLineAsync(Timesheet.WeekStart, pid, TsTask.Trim(),
                TsDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), hrs);
            Notice = "Line added";
            // Task and hours are cleared after a successful add. Project and date stay for the
            // next line.
            TsTask = "";
            TsHours = "";
            await RefreshTimesheetAsync();
        });
    }

    private async Task DeleteTimesheetLineAsync(TimesheetLineFull line)
    {
        await Guarded(async () =>
        {
            // Deletes by the raw line's id, then reloads so totals and lines match the server.
            await _api.DeleteTimesheetLineAsync(line.Id);
            Notice = "Line removed";
            await RefreshTimesheetAsync();
        });
    }

    private async Task SubmitTimesheetAsync()
    {
        if (Timesheet is null) return;
        await Guarded(async () =>
        {
            // Submits the loaded week by its WeekStart. The reload then picks up the new status
            // and the draft flag.
            await _api.SubmitTimesheetAsync(Timesheet.WeekStart);
            Notice = "Timesheet submitted for approval";
            await RefreshTimesheetAsync();
        });
    }

    private async Task CopyLastWeekAsync()
    {
        if (Timesheet is null) return;
        await Guarded(async () =>
        {
            // Copies into the loaded week, identified by its WeekStart. The lines appear after the
            // reload.
            await _api.CopyLastWeekAsync(Timesheet.WeekStart);
            Notice = "Copied last week's lines";
            await RefreshTimesheetAsync();
        });
    }

    // ---------- request forms ----------

    private async Task SubmitRemoteAsync()
    {
        // Only null dates are rejected here. Dates go out as "yyyy-MM-dd" with the kind and the
        // trimmed reason.
        if (RemoteStart is null || RemoteEnd is null) { Error = "Pick the remote dates."; return; }
        await Guarded(async () =>
        {
            await _api.CreateRemoteAsync(RemoteKind,
                RemoteStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RemoteEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RemoteReason.Trim());
            Notice = "Remote request submitted";
            RemoteReason = "";
            await RefreshRequestsAsync();
        });
    }

    private async Task SubmitRegularizeAsync()
    {
        // A reason is required. The in and out times are sent as trimmed text and are not checked
        // here.
        if (RegDate is null) { Error = "Pick the date to correct."; return; }
        if (string.IsNullOrWhiteSpace(RegReason)) { Error = "Add a reason for the correction."; return; }
        await Guarded(async () =>
        {
            await _api.CreateRegularizationAsync(RegDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RegIn.Trim(), RegOut.Trim(), RegReason.Trim());
            Notice = "Correction request submitted";
            RegReason = "";
            await RefreshRequestsAsync();
        });
    }

    private async Task SubmitEncashAsync()
    {
        if (string.IsNullOrWhiteSpace(EncashType)) { Error = "Pick a leave type to encash."; return; }
        // Days must be a positive number in invariant culture, so half days such as "0.5" are
        // allowed.
        if (!double.TryParse(EncashDays, NumberStyles.Any, CultureInfo.InvariantCulture, out var days) || days <= 0)
        { Error = "Enter the number of days to encash."; return; }
        await Guarded(async () =>
        {
            await _api.CreateEncashmentAsync(EncashType, days);
            Notice = "Encashment request submitted";
            EncashDays = "";
            await RefreshRequestsAsync();
        });
    }

    private async Task ToggleHolidayAsync(OptionalHoliday h)
    {
        await Guarded(async () =>
        {
            // Picked reflects the state at the last load. The Notice below reads the same
            // unchanged object, so its text matches the action just taken.
            if (h.Picked) await _api.UnpickHolidayAsync(h.Id);
            else await _api.PickHolidayAsync(h.Id);
            Notice = h.Picked ? "Holiday released" : "Holiday selected";
            await RefreshRequestsAsync();
        });
    }

    /// <summary>Saves the user's own data as a file they choose.</summary>
    private async Task ExportMyDataAsync()
    {
        await Guarded(async () =>
        {
            // Fetches a fixed export path as raw text, then offers it under a suggested file name.
            var content = await _api.GetRawAsync("api/export/my-data.json");
            SaveToFile(content, "finitetime-my-data.json", "JSON file (*.json)|*.json");
        });
    }

    /// <summary>Saves a CSV export; command param is "{path}|{filename}".</summary>
    private async Task ExportCsvAsync(string? spec)
    {
        await Guarded(async () =>
        {
            // Splits at the first bar only, so the file name may itself contain bars. Without a
            // bar, a default CSV name is used. A null parameter throws here, which Guarded reports
            // as Error.
            var parts = spec!.Split('|', 2);
            var content = await _api.GetRawAsync(parts[0]);
            SaveToFile(content, parts.Length > 1 ? parts[1] : "finitetime-export.csv", "CSV file (*.csv)|*.csv");
        });
    }

    /// <summary>
    /// Shows a modal save dialog. Cancelling writes nothing and sets no notice. A write failure
    /// escapes to the caller's Guarded.
    /// </summary>
    private void SaveToFile(string content, string suggestedName, string filter)
    {
        var dlg = new SaveFileDialog { FileName = suggestedName, Filter = filter };
        if (dlg.ShowDialog() == true)
        {
            System.IO.File.WriteAllText(dlg.FileName, content);
            Notice = "Saved to " + dlg.FileName;
        }
    }

    private async Task ClockInAsync()
    {
        // Both a project and a non-blank task are required before any request.
        if (SelectedProject is null) { Error = "Pick a project to clock in."; return; }
        if (string.IsNullOrWhiteSpace(TaskText)) { Error = "Add a task to clock in."; return; }
        await Guarded(async () =>
        {
            // The project id is sent as its string. The task text is cleared only after the call
            // succeeds.
            await _api.ClockInAsync(SelectedProject.Id, TaskText.Trim());
            Notice = "Clocked in";
            TaskText = "";
            await RefreshTodayAsync();
        });
    }

    private async Task ClockOutAsync()
    {
        // Takes no inputs and reloads the Today status after clocking out.
        await Guarded(async () => { await _api.ClockOutAsync(); Notice = "Clocked out"; await RefreshTodayAsync(); });
    }

    private async Task SubmitLeaveAsync()
    {
        // A type and both dates are required. Half-day and hours are optional.
        if (string.IsNullOrWhiteSpace(SelectedLeaveType) || LeaveStart is null || LeaveEnd is null)
        {
            Error = "Pick a leave type and dates.";
            return;
        }
        await Guarded(async () =>
        {
            // The parse result is ignored, so blank or invalid hours are sent as 0, which is what
            // day-based leave types get.
            double.TryParse(LeaveHours, NumberStyles.Any, CultureInfo.InvariantCulture, out var hours);
            await _api.CreateLeaveAsync(SelectedLeaveType, LeaveStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), LeaveEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), LeaveReason.Trim(), LeaveHalfDay, hours);
            Notice = "Leave requested";
            LeaveReason = "";
            LeaveHours = "";
            // Reason, hours and half-day are reset. Type and dates stay for another request.
            LeaveHalfDay = false;
            await RefreshLeaveAsync();
        });
    }

    private async Task SignOutAsync()
    {
        // A logout failure is ignored so local sign-out still happens.
        try { await _api.LogoutAsync(); } catch { /* ignore */ }
        User = null;
        SignedIn = false;
        // Only the Today tab, projects and leave lists are cleared here. Other tabs' lists keep
        // old contents until their next refresh.
        CurrentTab = Tab.Today;
        Projects.Clear();
        LeaveItems.Clear();
        LeaveBalances.Clear();
    }

    /// <summary>Runs a network action with spinner + error handling + session-expiry handling.</summary>
    private async Task Guarded(Func<Task> action)
    {
        // Error is cleared at the start so an old message disappears when a new action begins.
        // Busy is always reset in the finally block.
        Busy = true;
        Error = null;
        try
        {
            await action();
        }
        catch (SessionExpiredException se)
        {
            // Token revoked server-side: drop the dead session and bounce to sign-in
            // rather than spinning on every retry step or showing an endless error.
            _api.ClearSession();
            // Clearing SignedIn brings the login screen back through ShowLogin. A session that has
            // expired is dropped instead of being retried by each later refresh. Projects is
            // cleared, as on sign-out, so the next sign-in reloads them.
            SignedIn = false;
            // SignedIn and Projects are cleared before Error is set, so the message shows on the
            // login screen.
            Projects.Clear();
            Error = se.Message;
        }
        catch (Exception e)
        {
            // Any other failure keeps the session and shows only the exception's message.
            Error = e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Takes Unix seconds. Null, zero or negative values show "—". The cast drops fractions, and
    /// the time is shown in local 24-hour form.
    /// </summary>
    private static string FmtTime(double? epoch)
    {
        if (epoch is null or <= 0) return "—";
        var dt = DateTimeOffset.FromUnixTimeSeconds((long)epoch.Value).LocalDateTime;
        return dt.ToString("HH:mm");
    }

    /// <summary>
    /// Capitalises only the first character, so "draft" becomes "Draft". A null or empty string is
    /// returned as it is.
    /// </summary>
    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>Formats hours without a trailing .0 when whole.</summary>
    public static string Trim(double v) => v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.0", CultureInfo.InvariantCulture);
}
