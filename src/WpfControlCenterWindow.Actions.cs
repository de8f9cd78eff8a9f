/*
 * Builds the connector's WPF setup window and runs what its buttons ask for. The constructor
 * stacks the cards into a scrolling body between a header and a status bar, loads the account book
 * list, and starts a full check once the window has been drawn. Each handler runs its work through
 * RunAction, so an exception becomes a warning in the status bar. Every login goes through
 * TryLogin, which records the outcome in lastTests. RefreshCompanies then merges those outcomes
 * into the grid, and handlers that change the configuration call it afterwards. The full check
 * writes each result through SetCheck and turns the number of passes into the readiness score.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FileDialog = Microsoft.Win32.FileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

internal sealed partial class WpfControlCenterWindow : Window
{
    /// <summary>
    /// Static palette shared by every window. The Soft variants are chip backgrounds that SetCheck
    /// chooses, and Success and Warning colour status text. Each value is parsed once by ColorFrom,
    /// so a malformed hex string would fail when the type initializes.
    /// </summary>
    private static readonly WpfBrush Primary = BrushFrom("#0B6FD6");
    private static readonly WpfBrush PrimarySoft = BrushFrom("#E8F4FF");
    private static readonly WpfBrush Success = BrushFrom("#15803D");
    private static readonly WpfBrush SuccessSoft = BrushFrom("#DCFCE7");
    private static readonly WpfBrush Warning = BrushFrom("#B45309");
    private static readonly WpfBrush WarningSoft = BrushFrom("#FEF3C7");
    private static readonly WpfBrush TextStrong = BrushFrom("#0F172A");
    private static readonly WpfBrush TextMuted = BrushFrom("#64748B");
    private static readonly WpfBrush CardBackground = Brushes.White;
    private static readonly WpfBrush CardBorder = BrushFrom("#D6E2EE");

    /// <summary>
    /// Input fields. Test, Save, the CSV import and Fix read them, and CompanyGridSelectionChanged
    /// fills them from a saved profile.
    /// </summary>
    private readonly TextBox companyText = new TextBox();
    private readonly TextBox serverText = new TextBox();
    private readonly TextBox databaseText = new TextBox();
    private readonly TextBox telroNexPathText = new TextBox();
    private readonly TextBox userText = new TextBox();
    private readonly PasswordBox passwordText = new PasswordBox();
    private readonly TextBox sqlUserText = new TextBox();
    private readonly PasswordBox sqlPasswordText = new PasswordBox();
    private readonly TextBox filterText = new TextBox();
    /// <summary>
    /// companyGrid gets a fresh list of CompanyRow from RefreshCompanies. commandGrid gets one row
    /// per check from RunFullCheckClicked, with Area, Status and Detail.
    /// </summary>
    private readonly DataGrid companyGrid = new DataGrid();
    private readonly DataGrid commandGrid = new DataGrid();
    private readonly TextBlock companyCountText = new TextBlock();
    // The Tag is the label AddCheckRow shows in front of the status.
    private readonly TextBlock checkCloudText = new TextBlock { Text = "Not run", Tag = "Cloud connection" };
    private readonly TextBlock checkServiceText = new TextBlock { Text = "Not run", Tag = "Windows service" };
    private readonly TextBlock checkBookText = new TextBlock { Text = "Not run", Tag = "TelroNex login" };
    private readonly TextBlock checkCommandText = new TextBlock { Text = "Not run", Tag = "Command poll" };
    /// <summary>
    /// Written only at the end of RunFullCheckClicked.
    /// </summary>
    private readonly TextBlock readinessScoreText = new TextBlock();
    private readonly ProgressBar readinessProgress = new ProgressBar();
    private readonly TextBlock readinessTitleText = new TextBlock();
    private readonly TextBlock readinessDetailText = new TextBlock();
    private readonly TextBlock recommendedActionText = new TextBlock();
    /// <summary>
    /// Each chip pairs a Border with its text. SetCheck sets the Border's background to the soft
    /// colour and the text's foreground to the status colour.
    /// </summary>
    private readonly Border cloudChip = new Border();
    private readonly TextBlock cloudChipText = new TextBlock();
    private readonly Border serviceChip = new Border();
    private readonly TextBlock serviceChipText = new TextBlock();
    private readonly Border accountChip = new Border();
    private readonly TextBlock accountChipText = new TextBlock();
    private readonly Border commandChip = new Border();
    private readonly TextBlock commandChipText = new TextBlock();
    /// <summary>
    /// Set by CheckLatestVersionClicked.
    /// </summary>
    private readonly TextBlock latestVersionText = new TextBlock();
    /// <summary>
    /// Set both by the cloud config import and by the full check; whichever runs last decides the
    /// text.
    /// </summary>
    private readonly TextBlock cloudHeaderText = new TextBlock();
    /// <summary>
    /// ShowStatus writes this, and CopySupportSummaryClicked reads it back into the summary.
    /// </summary>
    private readonly TextBlock bottomStatusText = new TextBlock();
    /// <summary>
    /// Holds the time of the last completed full check.
    /// </summary>
    private readonly TextBlock heartbeatText = new TextBlock();
    private readonly List<Button> actionButtons = new List<Button>();
    // Time, result and error of the last login per company ID, for the grid's Last Test columns.
    // They are kept only while the window is open.
    private readonly Dictionary<string, string[]> lastTests = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    public WpfControlCenterWindow()
    {
        Title = "TelroNex Connector - Setup Cockpit";
        Width = 1200;
        Height = 900;
        MinWidth = 1000;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = BrushFrom("#F3F6FA");

        // The full check panel owns the four status blocks. The self-check checklist shows bound
        // copies of them; see AddCheckRow.
        Grid supportRow = new Grid();
        // Two equal columns: the full check panel on the left, the tool strip on the right.
        supportRow.ColumnDefinitions.Add(new ColumnDefinition());
        supportRow.ColumnDefinitions.Add(new ColumnDefinition());
        Border fullCheck = BuildSupportFullCheckPanel();
        // The right margin makes the gap between the two columns.
        fullCheck.Margin = new Thickness(0, 0, 16, 0);
        supportRow.Children.Add(fullCheck);
        UIElement toolStrip = BuildReferenceSupportToolStrip();
        Grid.SetColumn(toolStrip, 1);
        supportRow.Children.Add(toolStrip);

        // The order of the Add calls below is the order of the cards from top to bottom.
        StackPanel body = new StackPanel { Margin = new Thickness(28, 20, 28, 24) };
        body.Children.Add(BuildReadinessCard());
        body.Children.Add(Spacer(16));
        body.Children.Add(BuildInputGrid());
        body.Children.Add(Spacer(16));
        body.Children.Add(BuildCheckAndActionGrid());
        body.Children.Add(Spacer(16));
        body.Children.Add(BuildAccountHealthCard());
        body.Children.Add(Spacer(16));
        body.Children.Add(BuildCommandActivityCard());
        body.Children.Add(Spacer(16));
        body.Children.Add(supportRow);
        body.Children.Add(Spacer(16));
        body.Children.Add(BuildSupportCard());

        // The last child of the DockPanel fills the space between header and status bar.
        DockPanel root = new DockPanel();
        UIElement header = BuildHeader();
        // The header and status bar are docked before the scroll viewer. This leaves the scroll
        // viewer as the last child.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        UIElement statusBar = BuildReferenceBottomStatusBar();
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // The book list is loaded inside RunAction, so an unreadable config file shows as a
        // failure in the status bar and does not throw out of the constructor.
        RunAction("Loading account books", RefreshCompanies);
        // The readiness card says "Checking connector", so the full check runs once the window
        // has been drawn.
        ContentRendered += delegate { RunFullCheckClicked(this, new RoutedEventArgs()); };
    }

    private static WpfBrush BrushFrom(string hex)
    {
        // Each call creates a new brush; the static fields call it once per colour.
        return new SolidColorBrush(ColorFrom(hex));
    }

    private static WpfColor ColorFrom(string hex)
    {
        // ColorConverter parses strings such as "#0B6FD6" into an opaque colour and throws on text
        // it cannot parse.
        return (WpfColor)WpfColorConverter.ConvertFromString(hex);
    }

    private static Button CreateButton(string text, bool primary, double width, RoutedEventHandler click)
    {
        // A primary button is filled blue with white text; any other button is white with blue
        // text and the card border. The margin of 8 on the right and bottom spaces buttons laid
        // out side by side.
        Button button = new Button
        {
            Content = text,
            Width = width,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 8),
            Background = primary ? Primary : Brushes.White,
            Foreground = primary ? Brushes.White : Primary,
            BorderBrush = primary ? Primary : CardBorder,
            FontWeight = FontWeights.SemiBold
        };
        button.Click += click;
        return button;
    }

    private static Button CreateOrangeButton(string text, double width, RoutedEventHandler click)
    {
        // Starting from a primary button keeps the white text. Only the fill and border become
        // orange.
        Button button = CreateButton(text, true, width, click);
        button.Background = BrushFrom("#F97316");
        button.BorderBrush = button.Background;
        return button;
    }

    private static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Text = text, Foreground = TextMuted, FontSize = 12, Margin = new Thickness(0, 8, 0, 4) };
    }

    private static void AddTextField(Panel parent, string label, TextBox box)
    {
        parent.Children.Add(FieldLabel(label));
        StyleInput(box);
        parent.Children.Add(box);
    }

    private static void AddPasswordField(Panel parent, string label, PasswordBox box)
    {
        parent.Children.Add(FieldLabel(label));
        StyleInput(box);
        parent.Children.Add(box);
    }

    private static void AddPathPickerField(Panel parent, string label, TextBox box, RoutedEventHandler browse)
    {
        parent.Children.Add(FieldLabel(label));
        // The text box takes the star column and the Browse button the auto column. A wider row
        // widens the box, not the button.
        Grid row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StyleInput(box);
        row.Children.Add(box);
        Button button = CreateButton("Browse", false, 84, browse);
        button.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        parent.Children.Add(row);
    }

    /// <summary>
    /// The status block itself sits in the full check panel, and a WPF element can have only one
    /// parent, so the row shows a copy bound to the block's text and colour, labelled with its Tag.
    /// </summary>
    private static void AddCheckRow(Panel parent, TextBlock status)
    {
        TextBlock row = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) };
        // StringFormat puts the Tag in front of the bound text. For example, Tag "Windows service"
        // and Text "Running" show as "Windows service: Running", and the row updates whenever the
        // block's text changes.
        row.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = status, StringFormat = status.Tag + ": {0}" });
        row.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = status });
        parent.Children.Add(row);
    }

    private static void AddTextColumn(DataGrid grid, string header, string path, double width)
    {
        // The binding path names a CompanyRow property, and the width is in device-independent
        // pixels.
        grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = new DataGridLength(width) });
    }

    private static void StyleInput(Control input)
    {
        // Typed as Control so the same styling serves both TextBox and PasswordBox.
        input.Height = 32;
        input.Padding = new Thickness(8, 4, 8, 4);
        input.BorderBrush = CardBorder;
        input.VerticalContentAlignment = VerticalAlignment.Center;
    }

    private static Style SupportActionCardButtonStyle()
    {
        // Each call returns a new Button style with the card background, the card border and
        // left-aligned content.
        Style style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, CardBackground));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, CardBorder));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left));
        return style;
    }

    private void RefreshCompanies()
    {
        // Rows are rebuilt from the config file on every call, so the grid reflects the file, not
        // earlier edits in the window.
        IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
        List<CompanyRow> rows = new List<CompanyRow>();
        foreach (ConnectorConfig.CompanySummary company in companies)
        {
            string[] test;
            // TryGetValue leaves test null when this company has no recorded login, and the three
            // Last Test columns then stay blank.
            lastTests.TryGetValue(company.CompanyId, out test);
            CompanyRow row = new CompanyRow
            {
                CompanyId = company.CompanyId,
                Database = company.Database,
                Server = company.Server,
                User = company.User,
                SqlAuth = company.SqlAuth ? "Yes" : "No",
                Active = company.Active ? "Active" : "Inactive",
                Default = company.IsDefault ? "Yes" : "",
                LastTest = test == null ? "" : test[0],
                LastResult = test == null ? "" : test[1],
                LastError = test == null ? "" : test[2]
            };
            // Fields are joined with spaces and searched as a substring, ignoring case. For
            // example, the filter "fail" matches a row whose LastResult is "Failed". SqlAuth and
            // Default are not searched.
            string searchText = String.Join(" ", row.CompanyId, row.Database, row.Server, row.User, row.Active, row.LastResult, row.LastError);
            // After Trim, an empty filter matches every row, because IndexOf of an empty string
            // returns 0.
            if (searchText.IndexOf(filterText.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                rows.Add(row);
            }
        }
        companyGrid.ItemsSource = rows;
        // Compares the filtered count with the total, for example "2 of 5 account books".
        companyCountText.Text = rows.Count + " of " + companies.Count + " account books";
    }

    /// <summary>
    /// An exception from a button's work is shown in the status bar instead of closing the window.
    /// </summary>
    private void RunAction(string name, Action work)
    {
        try
        {
            // Only the exception's Message reaches the user, prefixed with the action name, as in
            // "Save failed: ...".
            work();
        }
        catch (Exception ex)
        {
            ShowStatus(name + " failed: " + ex.Message, false);
        }
    }

    private void ShowStatus(string message, bool ok)
    {
        bottomStatusText.Text = message;
        // Green for success and amber for anything else. Callers pass false for informational
        // messages too.
        bottomStatusText.Foreground = ok ? Success : Warning;
    }

    /// <summary>
    /// Returns the login's exception, or null when it succeeded, and records the outcome for the
    /// company's Last Test columns.
    /// </summary>
    private Exception TryLogin(string companyId, Func<IDictionary<string, object>> login)
    {
        Exception error = null;
        try
        {
            // Only whether login throws matters; the dictionary it returns is discarded.
            login();
        }
        catch (Exception ex)
        {
            error = ex;
        }
        // The key is the normalized ID. The time is local, to the minute, for example "2024-01-31
        // 14:05" in that format. A new attempt overwrites the previous entry.
        lastTests[ConnectorConfig.NormalizeCompanyId(companyId)] = new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm"), error == null ? "OK" : "Failed", error == null ? "" : error.Message };
        return error;
    }

    /// <summary>
    /// A blank Company ID falls back to "default", as in the --test and --save modes.
    /// </summary>
    private string TypedCompanyId()
    {
        // Trimmed, so " acme " and "acme" give the same ID.
        return String.IsNullOrWhiteSpace(companyText.Text) ? "default" : companyText.Text.Trim();
    }

    private void TestTypedLogin()
    {
        Exception error = TryLogin(TypedCompanyId(), delegate
        {
            // The delegate reads every field when it runs, trimming all of them except the two
            // passwords.
            return SetupWizardProgram.TestConnection(TypedCompanyId(), serverText.Text.Trim(), databaseText.Text.Trim(), userText.Text.Trim(), passwordText.Password, sqlUserText.Text.Trim(), sqlPasswordText.Password, telroNexPathText.Text.Trim());
        });
        // The grid is refreshed before the rethrow, so a failed test still shows in the Last Test
        // columns while RunAction reports the failure.
        RefreshCompanies();
        if (error != null)
        {
            // Rethrown so the caller's RunAction shows the login error.
            throw error;
        }
    }

    /// <summary>
    /// Null when the dialog is cancelled.
    /// </summary>
    private string PickFile(FileDialog dialog, string filter)
    {
        // The filter is pairs of description and pattern separated by "|". For example, "CSV files
        // (*.csv)|*.csv" becomes a CSV choice followed by an all-files choice.
        dialog.Filter = filter + "|All files (*.*)|*.*";
        // ShowDialog returns a nullable bool, and both false and null count as cancelled.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void TestConnectionClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Test login", delegate
        {
            TestTypedLogin();
            // Reached only when TestTypedLogin did not throw.
            ShowStatus("Login OK for " + ConnectorConfig.NormalizeCompanyId(TypedCompanyId()), true);
        });
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Save", delegate
        {
            // A failed test throws here, so nothing is stored.
            TestTypedLogin();
            // Passes DataProtectionScope.LocalMachine, the DPAPI scope that ties protected data to
            // the computer rather than to one user account.
            ConnectorConfig saved = ConnectorConfig.Save(ConnectorConfig.DefaultPath, TypedCompanyId(), serverText.Text.Trim(), databaseText.Text.Trim(), userText.Text.Trim(), passwordText.Password, sqlUserText.Text.Trim(), sqlPasswordText.Password, telroNexPathText.Text.Trim(), DataProtectionScope.LocalMachine, true);
            // Makes sure the saved company has a command policy, as the --save mode does.
            CommandPolicy.EnsureDefaultPolicy(saved.CompanyId);
            // Refreshes before the status line, so the saved row is already listed when "Saved"
            // appears.
            RefreshCompanies();
            ShowStatus("Saved " + saved.CompanyId + " to " + ConnectorConfig.DefaultPath, true);
        });
    }

    private void ImportCloudConfigClicked(object sender, RoutedEventArgs e)
    {
        // The file is picked before RunAction, so cancelling leaves the status bar untouched.
        string path = PickFile(new OpenFileDialog(), "Connector config (*.json)|*.json");
        if (path == null)
        {
            return;
        }
        RunAction("Import cloud config", delegate
        {
            CloudRelayConfig config = CloudRelayConfig.ImportPortalConfig(path, true);
            // The header shows the connector ID from the imported config until the next full check
            // replaces it.
            cloudHeaderText.Text = "Cloud relay: " + config.ConnectorId;
            ShowStatus("Imported cloud config for connector " + config.ConnectorId + " to " + CloudRelayConfig.DefaultPath, true);
        });
    }

    /// <summary>
    /// The server and credential fields above are the defaults for rows that leave them blank, as
    /// --server, --user and --password are for the --import mode.
    /// </summary>
    private void ImportCsvClicked(object sender, RoutedEventArgs e)
    {
        string path = PickFile(new OpenFileDialog(), "CSV files (*.csv)|*.csv");
        if (path == null)
        {
            return;
        }
        RunAction("Import CSV", delegate
        {
            // The count of imported books comes from ImportCompanies; the fields passed here are
            // the defaults for rows that leave them blank.
            int imported = SetupWizardProgram.ImportCompanies(path, serverText.Text.Trim(), userText.Text.Trim(), passwordText.Password, sqlUserText.Text.Trim(), sqlPasswordText.Password);
            RefreshCompanies();
            ShowStatus("Imported " + imported + " account books from " + path, true);
        });
    }

    private void ExportCsvClicked(object sender, RoutedEventArgs e)
    {
        // The save dialog starts with a suggested file name.
        string path = PickFile(new SaveFileDialog { FileName = "account-books.csv" }, "CSV files (*.csv)|*.csv");
        if (path == null)
        {
            return;
        }
        RunAction("Export CSV", delegate
        {
            int exported = SetupWizardProgram.ExportCompanies(path);
            // The text "passwords blank" in the status line is part of the message and does not
            // depend on the export.
            ShowStatus("Exported " + exported + " account books to " + path + " (passwords blank)", true);
        });
    }

    private void RemoveSelectedClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Remove", delegate
        {
            // The raw field text is passed. A false result, meaning no such company, is shown in
            // the warning colour through ShowStatus's ok flag.
            bool removed = ConnectorConfig.RemoveCompany(ConnectorConfig.DefaultPath, companyText.Text);
            RefreshCompanies();
            ShowStatus(ConnectorConfig.NormalizeCompanyId(companyText.Text) + (removed ? " removed" : " is not configured"), removed);
        });
    }

    private void ActivateClicked(object sender, RoutedEventArgs e)
    {
        SetTypedCompanyState(true);
    }

    private void DeactivateClicked(object sender, RoutedEventArgs e)
    {
        SetTypedCompanyState(false);
    }

    private void SetTypedCompanyState(bool active)
    {
        RunAction(active ? "Activate" : "Deactivate", delegate
        {
            // The status line reports the Active state from the returned config, not the value
            // requested.
            ConnectorConfig saved = SetupWizardProgram.SetCompanyState(companyText.Text, active);
            RefreshCompanies();
            ShowStatus(saved.CompanyId + (saved.Active ? " is active" : " is inactive"), true);
        });
    }

    /// <summary>
    /// Same as --set-policy-preset full-write, which is also the policy a new company gets.
    /// </summary>
    private void ResetWriteClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Reset write", delegate
        {
            // Replaces the company's command list with the commands of the full-write preset.
            SetupWizardProgram.SetCompanyPolicy(companyText.Text, CommandPolicy.CommandsForPublicPreset("full-write"));
            ShowStatus("Full-write policy applied to " + ConnectorConfig.NormalizeCompanyId(companyText.Text), true);
        });
    }

    /// <summary>
    /// Activates the account book, gives it the default policy if it has none, then logs in with
    /// its saved profile as the --health mode does.
    /// </summary>
    private void FixSelectedAccountBookClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Fix account book", delegate
        {
            // The returned CompanyId is used for the policy and the login, so all three steps use
            // the same ID.
            string companyId = SetupWizardProgram.SetCompanyState(companyText.Text, true).CompanyId;
            CommandPolicy.EnsureDefaultPolicy(companyId);
            // Logs in with the saved profile, not the typed fields, so passwords typed in this
            // window play no part.
            Exception error = TryLogin(companyId, delegate { return SetupWizardProgram.Health(companyId); });
            RefreshCompanies();
            if (error != null)
            {
                // Thrown after the refresh, so the grid already shows the failed login.
                throw error;
            }
            ShowStatus(companyId + " is active, has a command policy and logs in", true);
        });
    }

    /// <summary>
    /// Logs in to every active account book as the --health mode does and shows the service status
    /// file the console's doctor reads. The wizard has nothing to reach the cloud API or poll
    /// commands with, so those checks say so.
    /// </summary>
    private void RunFullCheckClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Full check", delegate
        {
            List<object> rows = new List<object>();
            // Each SetCheck returns 1 or 0, and the sum in passed counts the checks that passed.
            bool cloud = CloudRelayConfig.IsEnabled();
            cloudHeaderText.Text = cloud ? "Cloud relay enabled" : "Cloud relay not set up";
            int passed = SetCheck(rows, checkCloudText, cloudChip, cloudChipText, cloud, cloud ? "Set up" : "Not set",
                cloud ? "Relay config " + CloudRelayConfig.DefaultPath + " is enabled. The wizard has no cloud client to reach the API with." : "Import the cloud config from the portal.");
            IDictionary<string, object> service = LocalApiConfig.ReadServiceStatus();
            bool running = SetupWizardProgram.ServiceRunning(service);
            // Result text: "Running" when the service runs, otherwise "Not running" when the
            // status reports exists as true, otherwise "Not found". The detail shows the whole
            // status dictionary as JSON.
            passed += SetCheck(rows, checkServiceText, serviceChip, serviceChipText, running, running ? "Running" : true.Equals(service["exists"]) ? "Not running" : "Not found",
                "service-status.json in " + LocalApiConfig.ServiceFolder + ": " + JsonWriter.Write(service));

            int tested = 0;
            List<string> failed = new List<string>();
            // Reads the company list straight from the config file, not from the filtered grid, so
            // the filter does not limit the check.
            foreach (ConnectorConfig.CompanySummary company in ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath))
            {
                // Inactive books are neither tested nor counted.
                if (!company.Active)
                {
                    continue;
                }
                tested++;
                // A failed login does not stop the loop, and every tested book gets a new Last
                // Test entry.
                if (TryLogin(company.CompanyId, delegate { return SetupWizardProgram.Health(company.CompanyId); }) != null)
                {
                    failed.Add(company.CompanyId);
                }
            }
            // Passes only if at least one book was tested and none failed. For example, 3 tested
            // with 1 failed gives "Failed" and the detail "3 active account books tested. Failed:
            // x; see Last Error."
            bool books = tested > 0 && failed.Count == 0;
            passed += SetCheck(rows, checkBookText, accountChip, accountChipText, books, books ? "OK" : tested == 0 ? "None" : "Failed",
                tested + " active account books tested." + (failed.Count == 0 ? "" : " Failed: " + String.Join(", ", failed.ToArray()) + "; see Last Error."));
            // This check is always recorded as not passed, with the result "Unknown".
            passed += SetCheck(rows, checkCommandText, commandChip, commandChipText, false, "Unknown", "The setup wizard has no cloud command poll to test with.");
            // Grid rows appear in the order of the calls: cloud, service, login, command.
            commandGrid.ItemsSource = rows;
            RefreshCompanies();

            // Each passed check is worth 25. For example, 3 passes give "75%" and a bar value of
            // 75 on the ProgressBar's default 0 to 100 range.
            readinessScoreText.Text = passed * 25 + "%";
            readinessProgress.Value = passed * 25;
            readinessTitleText.Text = passed == 4 ? "Connector ready" : "Needs attention";
            readinessDetailText.Text = passed + " of 4 checks passed at " + DateTime.Now.ToString("HH:mm:ss") + ".";
            // Failing account books take priority over a missing cloud config. The service check
            // does not affect this text.
            recommendedActionText.Text = !books ? "Select the account book, check its login and click Fix selected account book."
                : !cloud ? "Import the cloud config from the portal." : "No action needed";
            heartbeatText.Text = DateTime.Now.ToString("HH:mm:ss");
            // Green "Everything looks good" only for all four; otherwise an amber count such as "2
            // of 4 checks passed".
            ShowStatus(passed == 4 ? "Everything looks good" : passed + " of 4 checks passed", passed == 4);
        });
    }

    /// <summary>
    /// Writes one check to its status block, its readiness chip and the Command Activity grid, and
    /// returns 1 when it passed.
    /// </summary>
    private int SetCheck(List<object> rows, TextBlock status, Border chip, TextBlock chipText, bool ok, string result, string detail)
    {
        // The status block changes first, and the matching row in the self-check checklist follows
        // it through its bindings.
        status.Text = result;
        status.Foreground = ok ? Success : Warning;
        chip.Background = ok ? SuccessSoft : WarningSoft;
        chipText.Foreground = status.Foreground;
        // Area comes from the block's Tag, for example "Command poll".
        rows.Add(new { Area = status.Tag, Status = result, Detail = detail });
        return ok ? 1 : 0;
    }

    private void CopySupportSummaryClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Copy summary", delegate
        {
            // Reads the current text of the status blocks, so before any full check the summary
            // shows "Not run" for each.
            Clipboard.SetText("TelroNex Connector " + SetupWizardProgram.LocalConnectorVersion + Environment.NewLine
                + "Cloud connection: " + checkCloudText.Text + Environment.NewLine
                + "Windows service: " + checkServiceText.Text + Environment.NewLine
                + "TelroNex login: " + checkBookText.Text + Environment.NewLine
                + "Command poll: " + checkCommandText.Text + Environment.NewLine
                + "Account books: " + companyCountText.Text + Environment.NewLine
                + "Status: " + bottomStatusText.Text);
            ShowStatus("Support summary copied to the clipboard", true);
        });
    }

    /// <summary>
    /// Writes the companies (no secrets) and policies the console's support-bundle command writes.
    /// </summary>
    private void CreateSupportBundleClicked(object sender, RoutedEventArgs e)
    {
        string path = PickFile(new SaveFileDialog { FileName = "telronex-support-bundle.json" }, "JSON files (*.json)|*.json");
        if (path == null)
        {
            return;
        }
        RunAction("Support bundle", delegate
        {
            // The bundle is built and written only after a path was chosen; an existing file at
            // that path is overwritten.
            File.WriteAllText(path, JsonWriter.Write(ConnectorConfig.SupportBundle(SetupWizardProgram.LocalConnectorVersion)));
            ShowStatus("Support bundle written to " + path, true);
        });
    }

    /// <summary>
    /// Opens the folder that holds the audit log, policies and idempotency files.
    /// </summary>
    private void OpenLogsClicked(object sender, RoutedEventArgs e)
    {
        RunAction("Open logs", delegate
        {
            string folder = Path.GetDirectoryName(AuditLog.DefaultPath);
            // Creates the folder if it is missing, so there is always a folder to open; an
            // existing folder is left as it is.
            Directory.CreateDirectory(folder);
            Process.Start(folder);
            ShowStatus("Opened " + folder, true);
        });
    }

    private void RestartServiceClicked(object sender, RoutedEventArgs e)
    {
        // Only a message in the warning colour; nothing is restarted.
        ShowStatus("Restart Service: the setup wizard has no service control. Restart the connector service where it runs.", false);
    }

    private void AboutClicked(object sender, RoutedEventArgs e)
    {
        // Modal message box owned by this window, listing the version and both config file paths.
        MessageBox.Show(this, "TelroNex Connector " + SetupWizardProgram.LocalConnectorVersion + Environment.NewLine
            + "Connector config: " + ConnectorConfig.DefaultPath + Environment.NewLine
            + "Cloud config: " + CloudRelayConfig.DefaultPath, "About Connector");
    }

    private void BrowseTelroNexFolderClicked(object sender, RoutedEventArgs e)
    {
        // Uses the Windows Forms folder dialog, starting at the current path. The using block
        // disposes the dialog after it closes.
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = telroNexPathText.Text })
        {
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The field changes only when the user confirms with OK.
                telroNexPathText.Text = dialog.SelectedPath;
            }
        }
    }

    private void CheckLatestVersionClicked(object sender, RoutedEventArgs e)
    {
        // The text shows only the local version; nothing is fetched.
        latestVersionText.Text = "Installed: " + SetupWizardProgram.LocalConnectorVersion + " (no update source to check)";
    }

    /// <summary>
    /// Fills the account and credential cards from the saved profile. The passwords are stored
    /// encrypted, so they are cleared and must be typed again to test or save.
    /// </summary>
    private void CompanyGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when no row is selected, and then no field changes.
        CompanyRow row = companyGrid.SelectedItem as CompanyRow;
        if (row == null)
        {
            return;
        }
        RunAction("Load account book", delegate
        {
            // Reloads the profile from the file by ID, not from the grid row, so fields missing
            // from the grid such as the install path and SQL user are filled too.
            ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, row.CompanyId);
            companyText.Text = config.CompanyId;
            serverText.Text = config.Server;
            databaseText.Text = config.Database;
            telroNexPathText.Text = config.TelroNexInstallPath;
            userText.Text = config.User;
            passwordText.Clear();
            sqlUserText.Text = config.SqlUser;
            sqlPasswordText.Clear();
        });
    }

    /// <summary>
    /// One row of the account book grid. WPF binds to properties, not to CompanySummary's fields.
    /// </summary>
    private sealed class CompanyRow
    {
        /// <summary>
        /// All values are display strings that RefreshCompanies prepares, for example SqlAuth "Yes"
        /// or "No" and Default "Yes" or blank.
        /// </summary>
        public string CompanyId { get; set; }
        public string Database { get; set; }
        public string Server { get; set; }
        public string User { get; set; }
        public string SqlAuth { get; set; }
        public string Active { get; set; }
        public string Default { get; set; }
        public string LastTest { get; set; }
        public string LastResult { get; set; }
        public string LastError { get; set; }
    }
}
