using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using SyvoTia.Windows.Config;

namespace SyvoTia.Windows;

/// <summary>
/// The WinUI application, written in C# because the XAML compiler is not part of the build. It
/// hands the control library's type information to the framework (the XAML compiler's job
/// otherwise), loads the default control styles and opens the main window.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _controlsMetadata = new();
    private MainWindow? _window;

    /// <summary>
    /// The device id is computed once per process; every window and backend call shares it.
    /// </summary>
    internal static DeviceIdentityProvider DeviceIdentity { get; } = DeviceIdentityProvider.Create();

    public App()
    {
        RequestedTheme = ApplicationTheme.Dark;
    }

    [STAThread]
    private static void Main()
    {
        // Unpackaged and self-contained: the Windows App SDK runtime beside the exe is loaded
        // before any WinRT type is touched (the SDK's undocked reg-free WinRT initializer, whose
        // injection the project turns off in favour of its own NativeMethods).
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID",
            Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(parameters =>
        {
            // Continuations of awaits started on the UI thread come back to it.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        _window = new MainWindow();
        _window.Activate();
    }

    public IXamlType GetXamlType(Type type) => _controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _controlsMetadata.GetXmlnsDefinitions();
}
