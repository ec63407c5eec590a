/*
 * Chooses one of three startup modes from the command-line arguments. With --test-child-delay the
 * process waits 30 seconds and exits. With --self-test it runs SelfTests in a folder and exits
 * with code 0 on success or 1 on failure. Otherwise it shows a splash window through two progress
 * stages and then hands over to MainWindow. The unhandled-exception handler is attached only after
 * the child-delay check, so it covers self-test and normal runs.
 */
using System.Windows;
using System.Windows.Media;
using PandaDownloader.Services;

namespace PandaDownloader;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Contains("--test-child-delay"))
        {
            // With explicit shutdown, only the Shutdown call ends this process, no matter which
            // windows open or close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await Task.Delay(30000);
            Shutdown(0);
            return;
        }

        // A failure writing last-error.txt is swallowed so the message box still appears. Setting
        // Handled keeps the application running after the error.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.DefaultFolder);
                File.WriteAllText(Path.Combine(SettingsStore.DefaultFolder, "last-error.txt"), args.Exception.ToString());
            }
            catch
            {
            }

            MessageBox.Show(
                "Panda could not complete this action. Details were saved in the Panda settings folder.\n\n" + args.Exception.Message,
                "Panda Downloader");
            args.Handled = true;
        };

        if (e.Args.Contains("--self-test"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            int index = Array.IndexOf(e.Args, "--self-test");
            // The folder is the argument that follows --self-test, for example "--self-test
            // C:\out" gives C:\out. When --self-test is the last argument, a PandaSelfTest folder
            // under the temp path is used.
            string folder = e.Args.Length > index + 1
                ? e.Args[index + 1]
                : Path.Combine(Path.GetTempPath(), "PandaSelfTest");
            try
            {
                await SelfTests.RunAsync(folder, e.Args.Contains("--network-test"));
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // The full exception goes to failure.txt in the test folder, and the exit code is
                // 1.
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "failure.txt"), ex.ToString());
                Shutdown(1);
            }
            return;
        }

        // The splash is the main window first. The real window is assigned and shown before the
        // splash closes, so a window stays open throughout.
        SplashWindow splash = new();
        MainWindow = splash;
        splash.Show();
        await Task.Delay(350);
        splash.SetStage("Checking download engine…", 0.35);

        SettingsStore store = new(null);
        await Task.Delay(300);
        splash.SetStage("Preparing your workspace…", 0.75);

        MainWindow main = new(store);
        MainWindow = main;
        await Task.Delay(250);
        main.Show();
        splash.Close();
    }
}
