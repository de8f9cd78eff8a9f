/*
 * Builds the control-center window's layout in code. Each Build method returns a styled panel,
 * card or grid for its caller to place. Most sections start from CardStack, which supplies a title
 * and subtitle, and finish by wrapping that stack in Card so they share one bordered look. Many
 * controls are window fields, such as the check status text blocks, readiness chips, input boxes
 * and data grids. These builders only place and style those fields, and other members of the class
 * fill in their text, rows and state. Buttons come from CreateButton and related helpers, which
 * take a label, a width and a click handler defined on the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

internal sealed partial class WpfControlCenterWindow : Window
{
    /// <summary>
    /// Builds the compact check panel: a Run Full Check button followed by one row per checked
    /// area. The first four rows show the shared check text fields, so whatever status other code
    /// writes into those fields appears here.
    /// </summary>
    private Border BuildSupportFullCheckPanel()
    {
        StackPanel stack = CardStack("Run full check", "Quickly verify cloud, Windows service, TelroNex login, and command flow.");

        // The button is wired to the same RunFullCheckClicked handler as the button in
        // BuildCheckAndActionGrid, so both entry points start the same check.
        Button fullCheck = CreateButton("Run Full Check", true, 138, RunFullCheckClicked);
        // The margin puts 10 units of space above the button and 8 below it, separating it from
        // the card subtitle and from the first check row.
        fullCheck.Margin = new Thickness(0, 10, 0, 8);
        stack.Children.Add(fullCheck);

        stack.Children.Add(BuildCompactCheckItem("Cloud connection", "Reach Examplesoft cloud API", checkCloudText));
        stack.Children.Add(BuildCompactCheckItem("Windows service", "Connector service is running", checkServiceText));
        stack.Children.Add(BuildCompactCheckItem("TelroNex login", "Account books can login", checkBookText));
        stack.Children.Add(BuildCompactCheckItem("Command poll", "Can poll cloud commands", checkCommandText));
        // This status is a new local TextBlock set to OK in the success color. It is not stored in
        // any field, so only this line sets its text.
        stack.Children.Add(BuildCompactCheckItem("Result post", "Can post command results", new TextBlock { Text = "OK", Foreground = Success, FontWeight = FontWeights.SemiBold }));

        return Card(stack);
    }

    /// <summary>
    /// Lays out one check row as two columns: a star-width column holding the title and a wrapping
    /// description, and a fixed 72-unit column holding the status. The caller's status TextBlock is
    /// restyled in place (right-aligned, centered, size 12), so these settings stay on the shared
    /// field instance after this call.
    /// </summary>
    private UIElement BuildCompactCheckItem(string title, string description, TextBlock status)
    {
        Grid grid = new Grid();
        // A minimum height of 42 keeps rows the same size even when the description fits on one
        // line.
        grid.MinHeight = 42;
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.Margin = new Thickness(0, 2, 0, 2);

        StackPanel copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = title, Foreground = TextStrong, FontWeight = FontWeights.SemiBold, FontSize = 12 });
        // The description wraps, so a long description makes the row taller than 42 instead of
        // pushing the status column aside.
        copy.Children.Add(new TextBlock { Text = description, Foreground = TextMuted, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        grid.Children.Add(copy);

        status.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.FontSize = 12;
        // The status goes in column 1, the fixed 72-unit column, so longer status text is cut to
        // that width rather than widening the row.
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        return grid;
    }

    /// <summary>
    /// Builds the support card with two rows of actions. The first row holds the summary-copy and
    /// bundle buttons, and the second holds log, service-restart and about buttons. WrapPanel lets
    /// buttons flow onto a new line when the card is narrower than their combined widths.
    /// </summary>
    private UIElement BuildReferenceSupportToolStrip()
    {
        StackPanel stack = CardStack("Send to support", "No accounting data is uploaded; only local status and logs are collected.");
        WrapPanel mainActions = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
        mainActions.Children.Add(CreateOrangeButton("Copy WhatsApp Summary", 190, CopySupportSummaryClicked));
        mainActions.Children.Add(CreateButton("Create Support Bundle", false, 180, CreateSupportBundleClicked));
        stack.Children.Add(mainActions);

        WrapPanel utilityActions = new WrapPanel();
        utilityActions.Children.Add(CreateButton("Open Logs", false, 110, OpenLogsClicked));
        utilityActions.Children.Add(CreateButton("Restart Service", false, 132, RestartServiceClicked));
        utilityActions.Children.Add(CreateButton("About Connector", false, 140, AboutClicked));
        stack.Children.Add(utilityActions);

        return Card(stack);
    }

    /// <summary>
    /// Builds a large clickable card: a Button whose content is a stack with a pill badge, a title,
    /// a wrapping subtitle and a pill-shaped cue. The tooltip joins the cue and the title, so a
    /// clickCue of Open and a title of Logs gives the tooltip "Open - Logs".
    /// </summary>
    private UIElement BuildSupportActionCard(string badge, string title, string subtitle, string clickCue, RoutedEventHandler click)
    {
        Button button = new Button();
        button.Style = SupportActionCardButtonStyle();
        button.MinHeight = 154;
        button.Margin = new Thickness(8);
        button.ToolTip = clickCue + " - " + title;
        button.Cursor = System.Windows.Input.Cursors.Hand;
        button.Click += click;
        // Each card button is added to the shared actionButtons list, so any code that walks that
        // list reaches these buttons as well as the ones it already holds.
        actionButtons.Add(button);

        StackPanel content = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
        // A CornerRadius of 999 is far larger than half of the 28-unit height, so WPF rounds the
        // ends fully and the badge draws as a pill.
        content.Children.Add(new Border
        {
            Width = 46,
            Height = 28,
            CornerRadius = new CornerRadius(999),
            Background = PrimarySoft,
            BorderBrush = BrushFrom("#BBD8F2"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = badge,
                Foreground = Primary,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = TextStrong,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = TextMuted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        });
        // The cue text gets a trailing " >" marker, and its border uses the same 999 radius to
        // draw as a pill.
        content.Children.Add(new Border
        {
            Background = BrushFrom("#F2F8FF"),
            BorderBrush = BrushFrom("#C9E2F7"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 6, 10, 7),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = clickCue + " >",
                Foreground = Primary,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12
            }
        });
        // The content stack is assigned only after all four children are added, and the button
        // then acts as the card's whole visual.
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Builds the bottom bar. The left column holds the shared status and heartbeat text, and an
    /// auto-width right column holds the help text. The Border draws only a 1-unit top edge, which
    /// acts as the divider above the bar.
    /// </summary>
    private UIElement BuildReferenceBottomStatusBar()
    {
        Border bar = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushFrom("#D6E2EE"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(28, 12, 28, 12)
        };

        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // bottomStatusText is a window field, so calling this method resets it to the success
        // message and color, overwriting any status already shown.
        bottomStatusText.Text = "Everything looks good";
        bottomStatusText.Foreground = Success;
        bottomStatusText.FontWeight = FontWeights.SemiBold;
        left.Children.Add(bottomStatusText);
        left.Children.Add(new TextBlock { Text = "  |  Heartbeat: ", Foreground = TextMuted, Margin = new Thickness(18, 0, 0, 0) });
        // The heartbeat starts as the current local time in 24-hour HH:mm:ss form; for example,
        // 2:05:09 PM shows as 14:05:09.
        heartbeatText.Text = DateTime.Now.ToString("HH:mm:ss");
        heartbeatText.Foreground = TextMuted;
        left.Children.Add(heartbeatText);
        left.Children.Add(new TextBlock { Text = "  |  Next heartbeat: 00:00:42", Foreground = TextMuted, Margin = new Thickness(18, 0, 0, 0) });
        grid.Children.Add(left);

        TextBlock help = new TextBlock
        {
            Text = "Need help? Visit https://api.connector.example/docs",
            Foreground = Primary,
            FontWeight = FontWeights.SemiBold
        };
        // Column 1 is auto-sized, so the help text keeps its natural width and the status items in
        // the star column take the remaining space.
        Grid.SetColumn(help, 1);
        grid.Children.Add(help);

        bar.Child = grid;
        return bar;
    }

    /// <summary>
    /// Builds the dark header in three rows: the title row with the version check on the right, a
    /// description line, and a navigation row followed by the cloud status text.
    /// </summary>
    private UIElement BuildHeader()
    {
        Border panel = new Border();
        panel.Background = BrushFrom("#0F172A");
        panel.Padding = new Thickness(28, 16, 28, 14);

        StackPanel stack = new StackPanel();
        // The stack is attached to the border first and filled afterwards; WPF renders whatever
        // children are present at layout time, so this order has no visible effect.
        panel.Child = stack;

        Grid titleGrid = new Grid();
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel titleWrap = new StackPanel();
        titleWrap.Orientation = System.Windows.Controls.Orientation.Horizontal;
        titleWrap.VerticalAlignment = VerticalAlignment.Center;
        titleWrap.Children.Add(new TextBlock { Text = "TelroNex Connector", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        titleWrap.Children.Add(new Border
        {
            Margin = new Thickness(14, 2, 0, 0),
            Padding = new Thickness(10, 4, 10, 5),
            CornerRadius = new CornerRadius(999),
            Background = BrushFrom("#E8F4FF"),
            Child = new TextBlock { Text = "Setup Cockpit", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrushFrom("#0B4F95") }
        });
        Grid.SetColumn(titleWrap, 0);
        titleGrid.Children.Add(titleWrap);

        StackPanel actionWrap = new StackPanel();
        actionWrap.Orientation = System.Windows.Controls.Orientation.Horizontal;
        actionWrap.VerticalAlignment = VerticalAlignment.Center;
        // latestVersionText is reset to "not checked" each time the header is built, and
        // CheckLatestVersionClicked is the handler placed beside it.
        latestVersionText.Text = "Latest Version: not checked";
        latestVersionText.Foreground = BrushFrom("#CBD5E1");
        latestVersionText.Margin = new Thickness(0, 0, 12, 0);
        latestVersionText.VerticalAlignment = VerticalAlignment.Center;
        actionWrap.Children.Add(latestVersionText);
        actionWrap.Children.Add(CreateButton("Check Update", false, 118, CheckLatestVersionClicked));
        Grid.SetColumn(actionWrap, 1);
        titleGrid.Children.Add(actionWrap);
        stack.Children.Add(titleGrid);

        stack.Children.Add(new TextBlock
        {
            Text = "Configure account books, cloud pairing, service readiness, and support checks.",
            Foreground = BrushFrom("#D6E3F2"),
            Margin = new Thickness(0, 4, 0, 12),
            FontSize = 13
        });

        StackPanel nav = new StackPanel();
        nav.Orientation = System.Windows.Controls.Orientation.Horizontal;
        // The navigation pills are plain Borders with text. No click handler is attached to them
        // here.
        AddNavPill(nav, "Status");
        AddNavPill(nav, "Account Books");
        AddNavPill(nav, "Support");
        // Only the color and margin of cloudHeaderText are set here. Its text comes from whatever
        // other code has written to the field.
        cloudHeaderText.Foreground = BrushFrom("#BBF7D0");
        cloudHeaderText.Margin = new Thickness(20, 6, 0, 0);
        nav.Children.Add(cloudHeaderText);
        stack.Children.Add(nav);

        return panel;
    }

    /// <summary>
    /// Appends one pill-shaped label to the given panel, using a right margin of 8 to space pills
    /// apart and a 999 radius to round the ends fully.
    /// </summary>
    private void AddNavPill(Panel parent, string text)
    {
        parent.Children.Add(new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 6, 12, 7),
            CornerRadius = new CornerRadius(999),
            Background = BrushFrom("#182338"),
            BorderBrush = BrushFrom("#2E3A4F"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = text, Foreground = BrushFrom("#E2E8F0"), FontWeight = FontWeights.SemiBold, FontSize = 12 }
        });
    }

    /// <summary>
    /// Builds the readiness card in three columns: 170 units for the score and progress bar, a star
    /// column for the title, detail text and chips, and 310 units for the recommended action box.
    /// </summary>
    private UIElement BuildReadinessCard()
    {
        // Card is called with no child, and the grid is attached a few lines later once the
        // gradient background is set.
        Border panel = Card(null);
        // The gradient angle of 0 runs the blend horizontally, from white on the left to a pale
        // blue on the right.
        panel.Background = new LinearGradientBrush(ColorFrom("#FFFFFF"), ColorFrom("#EEF8FF"), 0);

        Grid grid = new Grid();
        grid.Margin = new Thickness(24);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        panel.Child = grid;

        StackPanel scoreWrap = new StackPanel();
        scoreWrap.Children.Add(new TextBlock
        {
            Text = "Connector readiness",
            FontWeight = FontWeights.SemiBold,
            Foreground = TextStrong,
            FontSize = 16
        });
        scoreWrap.Children.Add(new TextBlock
        {
            Text = "One quick view before support is needed.",
            Foreground = TextMuted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 16)
        });
        readinessScoreText.FontSize = 34;
        readinessScoreText.FontWeight = FontWeights.SemiBold;
        readinessScoreText.Foreground = Primary;
        // The score text starts at "0%" and the progress range is set to 0 to 100, so a percentage
        // value can be shown both as this text and as the progress bar's value.
        readinessScoreText.Text = "0%";
        scoreWrap.Children.Add(readinessScoreText);
        readinessProgress.Height = 10;
        readinessProgress.Minimum = 0;
        readinessProgress.Maximum = 100;
        readinessProgress.Margin = new Thickness(0, 8, 20, 0);
        scoreWrap.Children.Add(readinessProgress);
        Grid.SetColumn(scoreWrap, 0);
        grid.Children.Add(scoreWrap);

        StackPanel summaryWrap = new StackPanel();
        summaryWrap.Margin = new Thickness(8, 20, 24, 0);
        readinessTitleText.Text = "Checking connector";
        readinessTitleText.Foreground = TextStrong;
        readinessTitleText.FontWeight = FontWeights.SemiBold;
        readinessTitleText.FontSize = 18;
        summaryWrap.Children.Add(readinessTitleText);
        readinessDetailText.Text = "Loading local status.";
        readinessDetailText.Foreground = TextMuted;
        readinessDetailText.TextWrapping = TextWrapping.Wrap;
        readinessDetailText.Margin = new Thickness(0, 8, 0, 18);
        summaryWrap.Children.Add(readinessDetailText);

        WrapPanel chips = new WrapPanel();
        // Each chip pairs a window-field Border with a window-field TextBlock, so other code can
        // recolor and relabel a chip after this call.
        chips.Children.Add(PrepareChip(cloudChip, cloudChipText, "Cloud"));
        chips.Children.Add(PrepareChip(serviceChip, serviceChipText, "Service"));
        chips.Children.Add(PrepareChip(accountChip, accountChipText, "Account books"));
        chips.Children.Add(PrepareChip(commandChip, commandChipText, "Command path"));
        summaryWrap.Children.Add(chips);
        Grid.SetColumn(summaryWrap, 1);
        grid.Children.Add(summaryWrap);

        Border actionShell = new Border();
        actionShell.Background = BrushFrom("#E7F7FF");
        actionShell.BorderBrush = BrushFrom("#CBE9F8");
        actionShell.BorderThickness = new Thickness(1);
        actionShell.CornerRadius = new CornerRadius(12);
        actionShell.Padding = new Thickness(16);
        actionShell.Margin = new Thickness(0, 6, 0, 0);
        StackPanel actionStack = new StackPanel();
        actionStack.Children.Add(new TextBlock { Text = "Recommended action", Foreground = BrushFrom("#0B4F95"), FontWeight = FontWeights.SemiBold, FontSize = 13 });
        recommendedActionText.Text = "No action needed";
        recommendedActionText.Foreground = TextStrong;
        recommendedActionText.TextWrapping = TextWrapping.Wrap;
        recommendedActionText.Margin = new Thickness(0, 8, 0, 12);
        actionStack.Children.Add(recommendedActionText);
        // This button calls FixSelectedAccountBookClicked and does not read recommendedActionText.
        actionStack.Children.Add(CreateButton("Fix selected account book", true, 190, FixSelectedAccountBookClicked));
        actionShell.Child = actionStack;
        Grid.SetColumn(actionShell, 2);
        grid.Children.Add(actionShell);

        return panel;
    }

    /// <summary>
    /// Styles a chip as a pill with warning colors and shows the fallback label. The shell and text
    /// are the caller's instances, so the returned element is the same Border that was passed in.
    /// </summary>
    private UIElement PrepareChip(Border shell, TextBlock text, string fallback)
    {
        shell.CornerRadius = new CornerRadius(999);
        shell.Padding = new Thickness(12, 7, 12, 8);
        shell.Margin = new Thickness(0, 0, 8, 8);
        shell.Background = WarningSoft;
        text.Text = fallback;
        text.FontWeight = FontWeights.SemiBold;
        text.FontSize = 12;
        text.Foreground = Warning;
        shell.Child = text;
        return shell;
    }

    /// <summary>
    /// Places the account card and the credentials card side by side in two equal star columns.
    /// Their 8-unit inner margins add up to a 16-unit gap between them.
    /// </summary>
    private UIElement BuildInputGrid()
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

        Border account = BuildAccountCard();
        account.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(account, 0);
        grid.Children.Add(account);

        Border credentials = BuildCredentialCard();
        credentials.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(credentials, 1);
        grid.Children.Add(credentials);

        return grid;
    }

    /// <summary>
    /// The account card binds the shared company, server, database and folder fields. The folder
    /// field also gets a browse handler through AddPathPickerField.
    /// </summary>
    private Border BuildAccountCard()
    {
        StackPanel stack = CardStack("Account book", "Selected TelroNex account book. Click a row below to edit it here.");
        AddTextField(stack, "Company ID", companyText);
        AddTextField(stack, "Server", serverText);
        AddTextField(stack, "Database", databaseText);
        AddPathPickerField(stack, "TelroNex Folder", telroNexPathText, BrowseTelroNexFolderClicked);
        return Card(stack);
    }

    /// <summary>
    /// The two password rows use AddPasswordField rather than AddTextField, and the subtitle tells
    /// users to leave the SQL pair blank unless a custom SQL login is used.
    /// </summary>
    private Border BuildCredentialCard()
    {
        StackPanel stack = CardStack("Credentials", "Keep SQL fields blank unless this customer uses a custom SQL login.");
        AddTextField(stack, "TelroNex User", userText);
        AddPasswordField(stack, "TelroNex Password", passwordText);
        AddTextField(stack, "SQL User", sqlUserText);
        AddPasswordField(stack, "SQL Password", sqlPasswordText);
        return Card(stack);
    }

    /// <summary>
    /// Builds two equal-width cards side by side. The left card is the checklist, showing the same
    /// four check text fields as the compact panel, plus a right-aligned Run Full Check button. The
    /// right card is a wrapping set of account-book action buttons.
    /// </summary>
    private UIElement BuildCheckAndActionGrid()
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        StackPanel checkStack = CardStack("Self-check checklist", "Use this when OpenClaw shows timeout or a customer is unsure what failed.");
        AddCheckRow(checkStack, checkCloudText);
        AddCheckRow(checkStack, checkServiceText);
        AddCheckRow(checkStack, checkBookText);
        AddCheckRow(checkStack, checkCommandText);
        Button fullCheck = CreateButton("Run Full Check", true, 145, RunFullCheckClicked);
        fullCheck.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        fullCheck.Margin = new Thickness(0, 12, 0, 0);
        checkStack.Children.Add(fullCheck);
        Border checks = Card(checkStack);
        checks.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(checks, 0);
        grid.Children.Add(checks);

        StackPanel actionStack = CardStack("Recommended action", "Daily setup actions. Save tests login first, then stores encrypted credentials.");
        WrapPanel buttons = new WrapPanel();
        // Test Login is the only button in this set created with the true flag; every other action
        // here passes false.
        buttons.Children.Add(CreateButton("Test Login", true, 112, TestConnectionClicked));
        buttons.Children.Add(CreateButton("Save", false, 92, SaveClicked));
        buttons.Children.Add(CreateButton("Import Cloud Config", false, 156, ImportCloudConfigClicked));
        buttons.Children.Add(CreateButton("Import CSV", false, 112, ImportCsvClicked));
        buttons.Children.Add(CreateButton("Export CSV", false, 112, ExportCsvClicked));
        buttons.Children.Add(CreateButton("Remove", false, 100, RemoveSelectedClicked));
        buttons.Children.Add(CreateButton("Activate", false, 100, ActivateClicked));
        buttons.Children.Add(CreateButton("Deactivate", false, 112, DeactivateClicked));
        buttons.Children.Add(CreateButton("Reset Write", false, 112, ResetWriteClicked));
        actionStack.Children.Add(buttons);
        Border actions = Card(actionStack);
        actions.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return grid;
    }

    /// <summary>
    /// Builds a single-row support card. Its horizontal StackPanel does not wrap, so buttons that
    /// do not fit the width are clipped.
    /// </summary>
    private UIElement BuildSupportCard()
    {
        return Card(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = "Support tools", Foreground = TextStrong, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 22, 0) },
                CreateButton("Copy Support Summary", false, 170, CopySupportSummaryClicked),
                CreateButton("Create Support Bundle", false, 176, CreateSupportBundleClicked),
                CreateButton("Open Logs", false, 112, OpenLogsClicked),
                CreateButton("Restart Service", false, 132, RestartServiceClicked)
            }
        });
    }

    /// <summary>
    /// Builds the account-book table with a filter box above it. The company count sits in an
    /// auto-width column to the right of the filter.
    /// </summary>
    private UIElement BuildAccountHealthCard()
    {
        StackPanel stack = CardStack("Account book health", "Filter large customer installations, then click any row to edit the details above.");

        Grid filterRow = new Grid();
        filterRow.Margin = new Thickness(0, 12, 0, 12);
        filterRow.ColumnDefinitions.Add(new ColumnDefinition());
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StyleInput(filterText);
        filterText.MinWidth = 260;
        // RefreshCompanies runs on every TextChanged event, so each keystroke in the filter reruns
        // the refresh.
        filterText.TextChanged += delegate { RefreshCompanies(); };
        filterText.ToolTip = "Filter by company ID, database, server, user, status, or last error.";
        filterRow.Children.Add(filterText);
        companyCountText.Foreground = TextMuted;
        companyCountText.VerticalAlignment = VerticalAlignment.Center;
        companyCountText.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(companyCountText, 1);
        filterRow.Children.Add(companyCountText);
        stack.Children.Add(filterRow);

        // With auto-generation off, only the ten columns added below appear. Each column binds to
        // the named property path of the row objects.
        companyGrid.AutoGenerateColumns = false;
        companyGrid.IsReadOnly = true;
        // Single selection means CompanyGridSelectionChanged sees at most one selected row at a
        // time.
        companyGrid.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
        companyGrid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
        companyGrid.MinHeight = 210;
        // Height stays between 210 and 260, so a long list scrolls inside the grid instead of
        // growing the card.
        companyGrid.MaxHeight = 260;
        companyGrid.RowHeaderWidth = 0;
        companyGrid.BorderThickness = new Thickness(0);
        companyGrid.GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.Horizontal;
        companyGrid.SelectionChanged += CompanyGridSelectionChanged;
        AddTextColumn(companyGrid, "Company ID", "CompanyId", 140);
        AddTextColumn(companyGrid, "Database", "Database", 150);
        AddTextColumn(companyGrid, "Server", "Server", 170);
        AddTextColumn(companyGrid, "User", "User", 110);
        AddTextColumn(companyGrid, "SQL Auth", "SqlAuth", 90);
        AddTextColumn(companyGrid, "Active", "Active", 75);
        AddTextColumn(companyGrid, "Default", "Default", 75);
        AddTextColumn(companyGrid, "Last Test", "LastTest", 140);
        AddTextColumn(companyGrid, "Result", "LastResult", 90);
        AddTextColumn(companyGrid, "Last Error", "LastError", 260);
        stack.Children.Add(companyGrid);

        return Card(stack);
    }

    /// <summary>
    /// Builds the read-only command activity table with Area, Status and Detail columns and a hint
    /// line below it. Unlike the company grid, no selection handler is attached.
    /// </summary>
    private UIElement BuildCommandActivityCard()
    {
        StackPanel stack = CardStack("Command Activity", "Fast local view of the pieces that decide whether cloud commands can finish.");
        commandGrid.AutoGenerateColumns = false;
        commandGrid.IsReadOnly = true;
        commandGrid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
        commandGrid.MinHeight = 120;
        commandGrid.RowHeaderWidth = 0;
        commandGrid.BorderThickness = new Thickness(0);
        commandGrid.GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.Horizontal;
        AddTextColumn(commandGrid, "Area", "Area", 170);
        AddTextColumn(commandGrid, "Status", "Status", 170);
        AddTextColumn(commandGrid, "Detail", "Detail", 650);
        stack.Children.Add(commandGrid);
        stack.Children.Add(new TextBlock
        {
            Text = "If OpenClaw times out, run Full Check first. If this still shows a problem, create a support bundle.",
            Foreground = TextMuted,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        return Card(stack);
    }

    /// <summary>
    /// Returns a stack with a 22-unit margin that already holds a bold title and a wrapping muted
    /// subtitle. Callers append their own content after these two children.
    /// </summary>
    private StackPanel CardStack(string title, string subtitle)
    {
        return new StackPanel
        {
            Margin = new Thickness(22),
            Children =
            {
                new TextBlock { Text = title, Foreground = TextStrong, FontSize = 16, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = subtitle, Foreground = TextMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) }
            }
        };
    }

    /// <summary>
    /// Wraps any element in the shared card border with a 1-unit edge and a radius of 14. The child
    /// may be null and set later, as BuildReadinessCard does.
    /// </summary>
    private static Border Card(UIElement child)
    {
        return new Border
        {
            Background = CardBackground,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = child
        };
    }

    /// <summary>
    /// Returns a transparent Border of a fixed height, which adds vertical space between stacked
    /// sections.
    /// </summary>
    private static UIElement Spacer(double height)
    {
        return new Border { Height = height, Background = Brushes.Transparent };
    }
}
