/*
 * Sets the pt-BR culture for threads and WPF bindings and hooks the dispatcher's
 * unhandled-exception event. A short-lived context then applies any pending restore and brings the
 * schema and seed up to date, and is disposed. Sign-in runs in a loop that keeps the live context
 * in a field, asks for a password change when the session demands it, makes at most one automatic
 * backup per process and builds the main window. Logout, restart and update all go through
 * CloseMainWindowAsync, which closes the window, disposes the context and clears the SQLite pools
 * before the next step, so the database file is free when it runs.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Norvato.Gestor.Constants;
using Norvato.Gestor.Data;
using Norvato.Gestor.Services;
using Norvato.Gestor.ViewModels;
using Norvato.Gestor.Views;

namespace Norvato.Gestor;

/// <summary>
/// The program's start: a pending restore first, then the database, then sign-in and the main
/// window with one AppDbContext per signed-in user, shared by every service.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The live context of the signed-in session; null once ReleaseDatabaseAsync has disposed it,
    /// and replaced by a fresh one on each pass of the sign-in loop.
    /// </summary>
    private AppDbContext? context;
    /// <summary>
    /// The window whose closing by the user ends the program; CloseMainWindowAsync clears it before
    /// closing, so that close is not taken for the user's.
    /// </summary>
    private MainWindow? mainWindow;
    /// <summary>
    /// Set before the first automatic backup attempt, so signing out and in again does not try
    /// another one in the same process, even when the first one failed.
    /// </summary>
    private bool automaticBackupDone;

    /// <summary>
    /// OnStartup is async void, so its failures are caught below: each one is logged and shown, and
    /// the program exits with code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The program's text is pt-BR: money and dates are shown the Brazilian way on any machine.
        var culture = CultureInfo.GetCultureInfo("pt-BR");
        // The default cultures cover threads created later; the current ones cover this UI thread,
        // which already exists.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = culture;
        // WPF bindings format with FrameworkElement.Language, which is en-US unless overridden, so
        // without this the numbers and dates in bound text would ignore the culture set above.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        // Hooked before any window opens; the handler marks each exception handled, so an error on
        // the UI thread is reported and the program keeps running.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        try
        {
            string? restoreMessage;
            // Disposed before sign-in, so this connection does not stay open beside the session's
            // own context.
            await using (var startContext = new AppDbContext())
            {
                // The restore goes first: nothing else may have the database open yet.
                restoreMessage = await new BackupService(startContext, new AuditService(startContext)).ApplyPendingRestoreIfNeededAsync();
                // Runs after the restore, so a restored file also gets the current schema and
                // seed.
                await DatabaseInitializer.InitializeAsync(startContext);
            }

            // Shown only after startContext has been disposed.
            if (restoreMessage is not null)
            {
                MessageBox.Show(restoreMessage, "Restauração de backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            await SignInAsync();
        }
        catch (Exception exception)
        {
            ShowError(exception, "Não foi possível iniciar o programa.");
            Shutdown(1);
        }
    }

    private async Task SignInAsync()
    {
        while (true)
        {
            // A fresh context on each pass, so nothing tracked during an earlier session or
            // attempt carries over.
            context = new AppDbContext();
            var audit = new AuditService(context);
            var authenticationService = new AuthenticationService(context, audit);
            var settingsService = new SettingsService(context, audit);
            var login = new LoginWindow(new LoginViewModel(authenticationService, settingsService));
            // Closing the login dialog or getting no session ends the program, after the database
            // is released.
            if (login.ShowDialog() != true || login.ViewModel.Session is not { } session)
            {
                await ReleaseDatabaseAsync();
                Shutdown();
                return;
            }

            // From here on, the audit entries of this context are attributed to the signed-in
            // user.
            audit.SetActor(session.UserId, session.Username);
            if (session.MustChangePassword)
            {
                var change = new ChangePasswordWindow(new ChangePasswordViewModel(authenticationService, session.UserId));
                // Cancelling the forced change discards this context and goes back to the login
                // window instead of ending the program.
                if (change.ShowDialog() != true)
                {
                    await ReleaseDatabaseAsync();
                    continue;
                }

                // The change succeeded, so the session object passed to the main window no longer
                // carries the flag.
                session.MustChangePassword = false;
            }

            var backupService = new BackupService(context, audit);
            if (!automaticBackupDone)
            {
                automaticBackupDone = true;
                // Only file and access errors from the backup are logged and passed over. Any
                // other exception goes up to the caller's catch, which shows it and exits with
                // code 1.
                try
                {
                    await backupService.CreateAutomaticBackupIfDueAsync("Backup automático ao iniciar");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    CrashLog.Write(exception);
                }
            }

            OpenMainWindow(context, audit, authenticationService, settingsService, backupService, session);
            return;
        }
    }

    /// <summary>
    /// Builds every service on the one context, so all of them see the same tracked entities. The
    /// two lookup services take their base URL from environment variables, which may be unset.
    /// </summary>
    private void OpenMainWindow(
        AppDbContext dbContext,
        AuditService audit,
        AuthenticationService authenticationService,
        SettingsService settingsService,
        BackupService backupService,
        Models.UserSession session)
    {
        var financialService = new FinancialService(dbContext, audit);
        var window = new MainWindow(
            session,
            new UserService(dbContext, audit),
            new PermissionService(dbContext, audit),
            settingsService,
            new CatalogService(dbContext, audit),
            new ProductService(dbContext, audit),
            new StockService(dbContext, audit),
            new LabelService(dbContext),
            new CustomerService(dbContext, audit),
            new SupplierService(dbContext, audit),
            new CnpjLookupService(baseUrl: Environment.GetEnvironmentVariable(CnpjLookupService.BaseUrlVariableName)),
            new CepLookupService(baseUrl: Environment.GetEnvironmentVariable(CepLookupService.BaseUrlVariableName)),
            new PurchaseService(dbContext, audit),
            new SaleService(dbContext, audit),
            new CashService(dbContext, audit),
            new PosPaymentMethodService(dbContext, audit),
            new ExchangeService(dbContext, audit),
            new ReceiptService(dbContext),
            financialService,
            new DashboardService(dbContext),
            new ReportService(dbContext, settingsService),
            backupService,
            new UpdateService(dbContext, audit, backupService),
            authenticationService);
        // Logout closes the window, releases the database and shows the login again with a new
        // context.
        window.LogoutRequested += async (_, _) => await CloseMainWindowAsync(SignInAsync);
        window.RestartRequested += async (_, _) => await CloseMainWindowAsync(() =>
        {
            // The new instance is started before this one shuts down; CloseMainWindowAsync has
            // already released the database.
            Process.Start(Environment.ProcessPath!);
            Shutdown();
            return Task.CompletedTask;
        });
        window.UpdateInstallRequested += async (_, _) => await CloseMainWindowAsync(StartUpdaterAsync);
        // ReferenceEquals fails for a window that CloseMainWindowAsync has already detached, and
        // for an old window once a later sign-in has stored a new one.
        window.Closed += (_, _) =>
        {
            // Closed by the user (not by logout, restart or update): the program ends.
            if (ReferenceEquals(mainWindow, window)) Shutdown();
        };
        mainWindow = window;
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// The order is needed. Clearing mainWindow first keeps the Closed handler from shutting down,
    /// and disposing the context and clearing the pools before next() lets the new session, new
    /// process or updater open the file. A failure in next() is logged and shown, and ends the
    /// program with code 1.
    /// </summary>
    private async Task CloseMainWindowAsync(Func<Task> next)
    {
        var window = mainWindow;
        mainWindow = null;
        window?.Close();
        await ReleaseDatabaseAsync();
        try
        {
            await next();
        }
        catch (Exception exception)
        {
            ShowError(exception, "Não foi possível continuar.");
            Shutdown(1);
        }
    }

    /// <summary>
    /// Starts the Updater that sits beside the program; it waits for this process to end, applies
    /// the downloaded package and starts the program again.
    /// </summary>
    private Task StartUpdaterAsync()
    {
        var updaterPath = Path.Combine(AppContext.BaseDirectory, AppConstants.UpdaterFileName);
        // With no updater, the window is already closed and the database released, so the user is
        // sent back to the login.
        if (!File.Exists(updaterPath))
        {
            MessageBox.Show(
                $"O atualizador ({AppConstants.UpdaterFileName}) não foi encontrado na pasta do programa.",
                AppConstants.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return SignInAsync();
        }

        // ArgumentList quotes each entry as needed, so a folder path with spaces stays one
        // argument.
        var start = new ProcessStartInfo(updaterPath) { UseShellExecute = false };
        // Name-value pairs: the data folder, the install folder, the executable to start
        // afterwards and this process's id to wait for.
        foreach (var argument in new[]
        {
            "--data", DatabasePathProvider.GetDatabaseDirectory(),
            "--install", AppContext.BaseDirectory,
            "--launch", Environment.ProcessPath!,
            "--wait", Environment.ProcessId.ToString()
        })
        {
            start.ArgumentList.Add(argument);
        }

        Process.Start(start);
        // Ending this process is what the --wait argument lets the updater detect.
        Shutdown();
        return Task.CompletedTask;
    }

    private async Task ReleaseDatabaseAsync()
    {
        // A second call finds context null and only clears the pools.
        if (context is not null)
        {
            await context.DisposeAsync();
            context = null;
        }

        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file open
        // after its context is disposed; this closes them all.
        SqliteConnection.ClearAllPools();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ShowError(e.Exception, "Ocorreu um erro inesperado.");
        // Without this, the exception would end the process.
        e.Handled = true;
    }

    private static void ShowError(Exception exception, string message)
    {
        // Logged before the message box, so the details are on disk whatever the user does with
        // the dialog.
        CrashLog.Write(exception);
        MessageBox.Show(
            message + Environment.NewLine + Environment.NewLine + exception.Message + Environment.NewLine + Environment.NewLine +
            "Os detalhes foram gravados em " + CrashLog.FileName + " na pasta de dados.",
            AppConstants.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
